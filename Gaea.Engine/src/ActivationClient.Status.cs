using System.Security.Cryptography;
using System.Text;
using Serilog;

internal partial class ActivationClient
{
    /// <summary>The message of the last failed exchange with the licence server.</summary>
    internal static string LastError { get => _lastError; private set => _lastError = value; }

    /// <summary>Raised with each status line of the activation exchange.</summary>
    internal event StatusHandler StatusChanged { add => _statusChanged += value; remove => _statusChanged -= value; }

    private void SetStatus(string status)
    {
        Log.Information(status);
        _statusChanged?.Invoke(status);
    }

    /// <summary>HMAC-SHA256 of the payload keyed with the product code, as lower-case hex.</summary>
    private static string SignPayload(string payload, string key) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
}
