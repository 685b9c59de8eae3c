/*
 * Per-build values read by OutputPathResolver for tokens and the builds folder, set once through
 * init accessors.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

internal sealed class ExportContext
{
    public string OutputName { get; init; }

    public string BuildsDirectory { get; init; }

    public string SourceFilePath { get; init; }

    public int Seed { get; init; }

    public DalsaTec.Gaea.Engine.Resolution TargetResolution { get; init; }

    public WorldPortion Portion { get; init; }

    /// <summary>
    /// Defaults to when the context is created.
    /// </summary>
    public DateTime StartTime { get; init; } = DateTime.Now;
}
