/*
 * Highlight direction, either Both at 0, Left at 1 or Right at 2.
 */
namespace Gaea.Core.Enums
{
	public enum HighlightDirection
	{
		Both,
		Left,
		Right
	}
}
