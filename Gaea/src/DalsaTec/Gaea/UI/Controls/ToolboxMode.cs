/*
 * Lists three toolbox modes with fixed integer values zero to two.
 */
namespace DalsaTec.Gaea.UI.Controls;

public enum ToolboxMode
{
  Single = 0,
  Double = 1,
  Expanded = 2,
}
