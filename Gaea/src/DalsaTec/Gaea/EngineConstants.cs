// EngineConstants: the editor's state of a recovery load (opening the last session's recovery file).
using System.IO;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea;

internal static class EngineConstants
{
    /// <summary>True while a recovery file is being opened: the load keeps its stored resolution and name.</summary>
    internal static bool IsRecovering { get; set; }

    /// <summary>The recovery load is done: the recovery file (kept with its time stamp by RecoverOldFile) goes.</summary>
    internal static void EndRecovery()
    {
        var recoverFile = $@"{Paths.Autosaves}\Recovery.terrain";
        if (File.Exists(recoverFile))
        {
            File.Delete(recoverFile);
        }
    }
}
