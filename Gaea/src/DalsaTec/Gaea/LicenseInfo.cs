// LicenseInfo and Edition: which edition the editor runs as, read from the licence the engine holds (ProjectSession.License).
namespace DalsaTec.Gaea;

internal static class LicenseInfo
{
    /// <summary>Without a licence in force the editor runs as the Community Edition.</summary>
    internal static bool IsCommunityEdition => !ProjectSession.IsLicensed();
}

internal static class Edition
{
    internal static bool IsCommunity() => LicenseInfo.IsCommunityEdition;
}
