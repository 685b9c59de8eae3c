// Logger: the editor's hand on the engine's session log (Logging) for crash handling and diagnostics.
using System.IO;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea;

internal static class Logger
{
    /// <summary>Writes out everything the log holds: the session's log is closed (flushing its file) and opened again.</summary>
    internal static void ForceFlush()
    {
        Logging.Shutdown();
        Logging.Initialize(O.Verbose);
    }

    /// <summary>Writes the session's log text (every event since the start) to the file.</summary>
    internal static void CopyLog(string path) => File.WriteAllText(path, Logging.Messages);
}
