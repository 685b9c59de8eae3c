/*
 * Holds a named session-local mutex open from Start until Stop; repeated Start calls reuse one
 * handle.
 */
using System.Threading;

namespace DalsaTec.Gaea.Protocol;

internal static class GaeaPresence
{
    private static Mutex? mutex;

    public static void Start()
    {
        mutex ??= new Mutex(false, ProtocolConstants.PresenceMutex);
    }

    public static void Stop()
    {
        mutex?.Dispose();
        mutex = null;
    }
}
