/*
 * Positions in a 3×3 grid numbered row by row as row × 3 + column (MiddleRight = 1 × 3 + 2 = 5).
 * Later members continue from 9.
 */
namespace DalsaTec.Gaea
{
    public enum BucketPosition : int
    {
        TopLeft = 0,
        TopMiddle = 1,
        TopRight = 2,
        MiddleLeft = 3,
        Middle = 4,
        MiddleRight = 5,
        BottomLeft = 6,
        BottomMiddle = 7,
        BottomRight = 8,
        Bottom,
        BottomBorder,
        Center,
        Interior,
        Left,
        LeftBorder,
        None,
        Right,
        RightBorder,
        Top,
        TopBorder,
    }
}
