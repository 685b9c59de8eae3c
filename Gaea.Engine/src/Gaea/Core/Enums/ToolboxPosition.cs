/*
 * Toolbox position, with Full at 0, Top at 1 and Bottom at 2.
 */
namespace Gaea.Core.Enums
{
	public enum ToolboxPosition
	{
		Full,
		Top,
		Bottom
	}
}
