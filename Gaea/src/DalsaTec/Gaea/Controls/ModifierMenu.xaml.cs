/*
 * A button that carries a Modifier reference and nothing more.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

internal class ModifierMenu : Button
{
  public Modifier Modifier { get; set; }
}
