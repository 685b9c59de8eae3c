using System.Security.Cryptography;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Random identifiers written in base 36 (digits and lower-case letters), as projects are stamped with.
/// </summary>
internal static class Id36
{
    private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";

    internal static string New(int length = 10) => RandomNumberGenerator.GetString(Digits, length);
}
