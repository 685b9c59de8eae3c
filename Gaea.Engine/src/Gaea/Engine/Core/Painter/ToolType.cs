/*
 * Internal tool types: Eroder at 0, Static, Effect and Other at 3.
 */
namespace Gaea.Engine.Core.Painter
{
	internal enum ToolType
	{
		Eroder,
		Static,
		Effect,
		Other
	}
}
