/*
 * Corners where TextAdorner can place its text.
 */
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
