/*
 * Declares the static class HmacClientHelper, which has no members.
 */
namespace DalsaTec.Gaea.Engine.Utilities
{
	public static class HmacClientHelper
	{
	}
}
