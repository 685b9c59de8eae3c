/*
 * Picker modes from None at 0 to Other at 3; None is the default.
 */
namespace Gaea.Core.Enums
{
	public enum PickerMode
	{
		None,
		Height,
		Placement,
		Other
	}
}
