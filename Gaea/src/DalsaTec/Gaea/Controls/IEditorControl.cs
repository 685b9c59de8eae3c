using System.Reflection;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Contract shared by every property editor the factory builds; Target and Property tie the control
/// to one reflected property.
/// </summary>
public interface IEditorControl {
  public IPropable Target { get; set; }
  public PropertyInfo? Property { get; set; }
  public EditorBase Editor { get; set; }

  void SetDefault();

  /// <summary>
  /// Syncs the control's UI to the current Target state without losing reference state.
  /// </summary>
  void RefreshFromTarget();

  public delegate void ChangedHandler(object sender);

  event ChangedHandler? Changed;

  void RaiseChanged();

  /// <summary>
  /// Default implementations do nothing, so editors override these only when they hold
  /// subscriptions or react to node changes.
  /// </summary>
  public void Detach() { }

  /// <summary>
  /// Notification that will be sent when the node's property is updated.
  /// property is an empty string by default, indicating "all"
  /// </summary>
  public void NodeUpdated(string property = "") { }
}
