/*
 * Nine tiles numbered row by row, so value / 3 gives the row and value % 3 the column; MiddleRight
 * 5 gives row 1, column 2.
 */
namespace Gaea
{
	public enum TileType
	{
		TopLeft = 0,
		TopMiddle = 1,
		TopRight = 2,
		MiddleLeft = 3,
		Middle = 4,
		MiddleRight = 5,
		BottomLeft = 6,
		BottomMiddle = 7,
		BottomRight = 8
	}
}
