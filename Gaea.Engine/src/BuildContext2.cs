/*
 * Holds one build's settings, which OutputPathResolver reads to expand path tokens; the properties
 * can be set only at initialization, and StartTime defaults to the local time at creation.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

internal sealed class BuildContext2
{
    public string Label { get; init; }
    public string OutputDirectory { get; init; }
    public string ProjectPath { get; init; }
    public int BuildIndex { get; init; }
    public Resolution TargetResolution { get; init; }
    public WorldPortion Portion { get; init; }
    public DateTime StartTime { get; init; } = DateTime.Now;
}
