/*
 * The four sides: Top 0, Bottom 1, Left 2 and Right 3.
 */
namespace DalsaTec.Gaea.Engine;

public enum Side
{
	Top,
	Bottom,
	Left,
	Right
}
