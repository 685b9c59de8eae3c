/*
 * Two-member preset type, with User at 0 and the other member at 1.
 */
namespace Gaea
{
	public enum PresetType
	{
		User,
		DalsaTec,
	}
}
