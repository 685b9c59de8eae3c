/*
 * Declares callback signatures for reporting progress, refreshing a viewport by an nguid string,
 * and handing over a finished iteration's HeightStack.
 */
using Gaea.Engine.Core.Painter;

namespace Gaea.Engine.Engine.Eroders {
	public delegate void NotifyProgress(double progress);

	public delegate void UpdateViewport(object sender, string nguid);

	public delegate void IterationCompleted(object sender, HeightStack stack);
}
