/*
 * Reads this assembly's version once, at type initialization, and exposes it whole and as strings
 * of its first 2, 3 or 4 components, such as "a.b" or "a.b.c.d".
 */
namespace DalsaTec.Gaea;

internal static class VersionInfo
{
    internal static Version Full => FullVersionInfo;
    internal static string Common => CommonVersion;
    internal static string File => FileVersion;
    internal static string Native => NativeVersion;

    private static readonly Version FullVersionInfo = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
    private static readonly string CommonVersion = FullVersionInfo.ToString(2);
    private static readonly string FileVersion = FullVersionInfo.ToString(3);
    private static readonly string NativeVersion = FullVersionInfo.ToString(4);
}
