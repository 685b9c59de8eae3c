using System;
using System.IO;

namespace DalsaTec.Gaea.Protocol;

public static class ProtocolConstants
{
    public const string Scheme          = "gaea://";
    public const string PresenceMutex    = @"Local\DalsaTec.Gaea.Presence";
    public const string LaunchMutex      = @"Local\DalsaTec.Gaea.ProtocolLaunch";
    public const int MaxUriLength       = 16384;
    public const int MaxPayloadBytes    = 256 * 1024;
    public const int MaxPendingRequests = 100;
    public const int MaxRetries         = 3;

    /// <summary>
    /// Resolves under the user's local application data to DalsaTec\Gaea\3.0\Protocol.
    /// </summary>
    public static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaTec", "Gaea", "3.0", "Protocol");
}
