/*
 * The four sides of a rectangle, Top through Right, valued 0 to 3.
 */
namespace DalsaTec.Gaea;

public enum Side : int
{
    Top = 0,
    Bottom = 1,
    Left = 2,
    Right = 3,
}
