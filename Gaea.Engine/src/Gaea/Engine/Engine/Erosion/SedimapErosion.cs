/*
 * Declares a progress callback; it is a different type from the same-named delegate in the Eroders
 * namespace.
 */
namespace Gaea.Engine.Engine.Erosion {
	public delegate void NotifyProgress(double progress);
}
