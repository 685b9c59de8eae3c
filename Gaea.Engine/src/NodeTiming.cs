/*
 * One scheduled node with the cost and memory figures ScheduleNodes records.
 */
using DalsaTec.Gaea.Engine.Fx;

internal readonly record struct NodeTiming(Node Target, long Cost, long Delay, long Total, long Finish);
