/*
 * Progress callback taking a Stroke sender and a double; the namespace sets it apart from other
 * delegates named NotifyProgress.
 */
namespace Gaea.Engine.Core.Painter;

public delegate void NotifyProgress(Stroke sender, double progress);
