/*
 * Names the four corners where a text adorner can be placed.
 */
using System.Windows.Controls;


namespace DalsaTec.Gaea.UI.Controls.Adorners
{
	public enum TextAdornerPosition
	{
		TopLeft,
		TopRight,
		BottomLeft,
		BottomRight
	}
}
