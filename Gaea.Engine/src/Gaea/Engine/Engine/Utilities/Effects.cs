/*
 * Holds no state or behaviour and has only a parameterless constructor.
 */
namespace Gaea.Engine.Engine.Utilities
{
	public class Effects
	{
		public Effects() { }
	}
}
