/*
 * Sculpt mode, either Normal at 0, Max at 1 or Min at 2.
 */
namespace Gaea
{
	public enum SculptMode
	{
		Normal,
		Max,
		Min
	}
}
