using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.ViewModels;
using Variables = DalsaTec.Gaea.UI.ViewModels.Variables;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Button carrying a Modifier.
/// </summary>
internal class ModifierMenu : Button
{
  public Modifier Modifier { get; set; }
}
