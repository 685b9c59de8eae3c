/*
 * Hosts the animation editor control and a view model that exposes one property track's name, node
 * id, mute flag and keyframes for binding.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Animation;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using static DalsaTec.Gaea.WPF;

namespace DalsaTec.Gaea.Controls;

public partial class AnimationEditor : UserControl
{
  public AnimationEditor()
  {
    InitializeComponent();
  }
}

public class TrackViewModel
{
  public PropertyTrack Track { get; }

  // Bindable properties
  public string PropertyName => Track.TargetProperty.Name;
  public int NodeId => Track.TargetNode.Id;
  public bool IsMuted { get => Track.IsMuted; set => Track.IsMuted = value; }

  /// <summary>
  /// Each read builds a new collection from the track's keyframes, so adding or removing items in
  /// it does not change the track.
  /// </summary>
  public ObservableCollection<Keyframe<float>> Keyframes =>
      new(Track.Keyframes);
}
