// Hidden constant table of the obfuscated tool (Sycollector's line markers): read from an embedded resource that is not shipped.
namespace Weltevel.Diagnostics;

internal static class Il2CppUnity
{
    internal static string INPH => ResourceStringTable.Read(nameof(Il2CppUnity), nameof(INPH));
    internal static string XXRL => ResourceStringTable.Read(nameof(Il2CppUnity), nameof(XXRL));
    internal static string CGMJ => ResourceStringTable.Read(nameof(Il2CppUnity), nameof(CGMJ));
    internal static string NWCS => ResourceStringTable.Read(nameof(Il2CppUnity), nameof(NWCS));
    internal static string MCMG => ResourceStringTable.Read(nameof(Il2CppUnity), nameof(MCMG));
    internal static string QAPW => ResourceStringTable.Read(nameof(Il2CppUnity), nameof(QAPW));
}
