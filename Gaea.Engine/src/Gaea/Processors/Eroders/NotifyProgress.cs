/*
 * Progress callback that passes only a double, with no sender.
 */
namespace Gaea.Processors.Eroders;

public delegate void NotifyProgress(double progress);
