/// <summary>
/// How a licence was obtained.
/// </summary>
internal enum LicenseKind
{
    Activated,
    Offline,
    Floating,
    FloatingEngine,
}
