using System.Reflection;
using System.Windows;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// One materialized property editor inside the panel stack. Wraps the editor control,
/// its companion Reset button, the bound property, and the container element.
/// </summary>
public sealed class EditorEntry {
  /// <summary>
  /// Init-only members are fixed once the entry is built; only Container may be replaced
  /// afterwards.
  /// </summary>
  public required IEditorControl   Editor      { get; init; }
  public required FrameworkElement Control     { get; init; }
  public required QButton          ResetButton { get; init; }
  public required PropertyInfo     Property    { get; init; }
  /// <summary>
  /// Element that hosts the editor. Settable so the host can swap it.
  /// </summary>
  public FrameworkElement Container { get; set; } = null!;
}
