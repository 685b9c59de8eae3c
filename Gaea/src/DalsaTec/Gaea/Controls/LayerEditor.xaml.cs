/*
 * Edits one BlendLayer: OnApplyTemplate fills the blend-mode list and wires seven sliders to
 * Target properties found by name through reflection. Every slider or list change goes through
 * RaiseChanged, which writes the selected blend mode back to the layer, updates which sliders are
 * shown, and raises Changed. Target must be a BlendLayer by the time the template is applied.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Humanizer;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea.Controls;

/// <summary>
///   Interaction logic for LayerEditor.xaml
/// </summary>
public partial class LayerEditor : IEditorControl
{
  public LayerEditor()
  {
    InitializeComponent();
  }

  public override void OnApplyTemplate()
  {
    base.OnApplyTemplate();

    var blendLayer = Target as BlendLayer;
    lstBlendMode.ItemsSource = Enum.GetValues(typeof(BlendMode)).Cast<Enum>()
      .Select(enumValue => enumValue.ToString().Humanize()).ToArray();
    // The list index doubles as the enum value, which relies on BlendMode values running 0, 1, 2…
    // in declaration order.
    lstBlendMode.SelectedIndex = (int)blendLayer.BlendMode;

    AssignSlider(sliFalloff, "Falloff");
    AssignSlider(sliFalloff2, "Falloff2");
    AssignSlider(sliRange, "Range");
    AssignSlider(sliRange2, "Range2");
    AssignSlider(sliWarp, "Warp");
    AssignSlider(sliWarpSize, "Size");
    AssignSlider(sliBlend, "Blending");

    // These handlers are attached after the initial SelectedIndex is set, so that assignment does
    // not raise Changed.
    lstSource.SelectionChanged += (_, _) => RaiseChanged();
    lstBlendMode.SelectionChanged += (_, _) => RaiseChanged();

    Layer = blendLayer;
    Label.Text = LayerName;
    Label.Foreground = BorderBrush;
    // Queued at Render priority instead of run at once, so it reads lstSource after
    // higher-priority dispatcher work has run.
    Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(SliderVisibility));
  }

  private void AssignSlider(SliderEditor s, string prop)
  {
    s.Target = Target;
    s.Property = GetPropertyInfo(prop);
    s.Changed += _ => RaiseChanged();
    // A slider keeps its own BorderBrush and takes the editor's only when it has none.
    s.BorderBrush ??= BorderBrush;
  }

  private void AssignSlider(SliderY s, string prop)
  {
    s.Target = Target;
    s.Property = GetPropertyInfo(prop);
    s.Changed += _ => RaiseChanged();
    s.BorderBrush ??= BorderBrush;
  }

  /// <summary>
  /// With source index 1, 2 or 3, range, falloff and warp are shown. Index 3 also shows the second
  /// range and falloff and relabels the pair Height and Slope. At index 0 all five are hidden.
  /// </summary>
  private void SliderVisibility()
  {
    var isHeightOrSlope = lstSource.SelectedIndex is 1 or 2 or 3;
    sliRange.Visibility = isHeightOrSlope.ToVisibility();
    sliFalloff.Visibility = isHeightOrSlope.ToVisibility();
    sliWarp.Visibility = isHeightOrSlope.ToVisibility();
    var isHeightAndSlope = lstSource.SelectedIndex == 3;
    sliFalloff2.Visibility = isHeightAndSlope.ToVisibility();
    sliRange2.Visibility = isHeightAndSlope.ToVisibility();
    if (isHeightAndSlope)
    {
      sliRange.DisplayName = "Height";
      sliRange2.DisplayName = "Slope";
      sliFalloff.DisplayName = "Falloff";
      sliFalloff2.DisplayName = "Falloff";
    }
    else
    {
      sliRange.DisplayName = "Range";
      sliFalloff.DisplayName = "Falloff";
    }
  }

  #region Fields

  private BlendLayer Layer;

  #endregion

  #region Properties

  public string LayerName { get; set; }
  public IPropable Target { get; set; }
  public IPropable Node { get; set; }
  public PropertyInfo Property { get; set; }

  public EditorBase Editor { get; set; }

  #endregion

  #region IEditorControl Members

  public void SetDefault()
  {
  }

  public void RefreshFromTarget()
  {
  }

  public event IEditorControl.ChangedHandler Changed;

  #endregion

  #region Layer Members

  public void RaiseChanged()
  {
    Layer.BlendMode = (BlendMode)lstBlendMode.SelectedIndex;
    SliderVisibility();
    Changed?.Invoke(this);
  }

  #endregion

  internal PropertyInfo GetPropertyInfo(string name)
  {
    // Returns the first public property with exactly this name, or null when none matches.
    foreach (var p in Target.GetType().GetProperties())
      if (p.Name == name)
        return p;
    return null;
  }

  #region Events

  public delegate void OrderChangedHandler(object sender, int currentOrder, bool up);

  public event OrderChangedHandler OrderChanged;

  /// <summary>
  /// OrderChanged is raised first, then the usual Changed path runs.
  /// </summary>
  protected virtual void RaiseOrderChanged(int currentOrder, bool up)
  {
    OrderChanged?.Invoke(this, currentOrder, up);
    RaiseChanged();
  }

  #endregion
}
