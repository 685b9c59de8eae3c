/*
 * Derives a 64-bit token from a SHA-256 hash of the local date plus a fixed suffix, and recomputes
 * it on a 24-hour timer. Reads and refreshes take the same lock, so a caller never sees a
 * half-written value.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalsaTec.Gaea.Engine;

public static class NativeToken
{
    private static readonly object TokenLock = new();
    private static readonly Timer TokenTimer;
    private static ulong _currentToken = GenerateToken();

    static NativeToken()
    {
        // The first refresh comes 24 hours after the class is initialized, not at midnight:
        // started at 15:00, the token keeps the previous date's value from midnight until 15:00
        // the next day.
        TokenTimer = new Timer(_ =>
        {
            lock (TokenLock)
            {
                _currentToken = GenerateToken();
            }
        }, null, TimeSpan.FromHours(24), TimeSpan.FromHours(24));
    }

    private static ulong GenerateToken()
    {
        var componentPiece = DateTime.Now.ToString("yyyyMMdd") + "dalsatec3";
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(componentPiece));
        // Eight hash bytes, picked by indices read from ResourceArrays, are packed into one ulong,
        // the first in the top byte and the last in the lowest.
        return ((ulong)hash[ResourceArrays.GetInt32(0)] << 56 |
                (ulong)hash[ResourceArrays.GetInt32(2)] << 48 |
                (ulong)hash[ResourceArrays.GetInt32(27)] << 40 |
                (ulong)hash[ResourceArrays.GetInt32(48)] << 32 |
                (ulong)hash[ResourceArrays.GetInt32(18)] << 24 |
                (ulong)hash[ResourceArrays.GetInt32(56)] << 16 |
                (ulong)hash[ResourceArrays.GetInt32(45)] << 8 |
                hash[ResourceArrays.GetInt32(82)]);
    }

    public static ulong Token
    {
        get
        {
            lock (TokenLock)
            {
                return _currentToken;
            }
        }
    }
}
