/*
 * Derives a 64-bit value that changes with the local calendar day: a SHA-256 digest of the date as
 * yyyyMMdd plus a fixed suffix, cut down to eight of its bytes. The value is computed at type load
 * and recomputed lazily by Token once the day rolls over; InteropBridge hands it to native code.
 */
using System;

namespace DalsaTec.DetectDevices.SYCL;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

public static class NativeToken
{
    private static DateOnly _date;

    private static ulong _token;

    private static readonly object _lock;

    static NativeToken()
    {
        _lock = new object();
        _date = DateOnly.FromDateTime(DateTime.Now);
        _token = GenerateToken(_date);
    }

    private static ulong GenerateToken(DateOnly today)
    {
        var tokenString = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "<TOKEN_SALT>";

        using var sha = SHA256.Create();

        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(tokenString));

        // Bytes 1, 4, 10, 12, 16, 18, 22 and 28 of the 32-byte digest fill the ulong from most to
        // least significant byte.
        return
            ((ulong)hash[1] << 56) |
            ((ulong)hash[4] << 48) |
            ((ulong)hash[10] << 40) |
            ((ulong)hash[12] << 32) |
            ((ulong)hash[16] << 24) |
            ((ulong)hash[18] << 16) |
            ((ulong)hash[22] << 8) |
            hash[28];
    }

    public static ulong Token
    {
        get
        {
            var today = DateOnly.FromDateTime(DateTime.Now);

            if (today != _date)
            {
                lock (_lock)
                {
                    // Checked again under the lock so only one thread regenerates on a day change.
                    if (today != _date)
                    {
                        _token = GenerateToken(today);
                        _date = today;
                    }
                }
            }

            return _token;
        }
    }
}
