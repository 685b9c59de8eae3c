namespace DalsaTec.Gaea.Share.Contract;

public static class ResourceLicenses
{
    public const string MIT = "MIT";
    public const string Apache20 = "Apache-2.0";
    public const string Gpl30Only = "GPL-3.0-only";
    public const string Gpl30OrLater = "GPL-3.0-or-later";
    public const string Lgpl30Only = "LGPL-3.0-only";
    public const string Agpl30Only = "AGPL-3.0-only";
    public const string Mpl20 = "MPL-2.0";
    public const string Bsd2Clause = "BSD-2-Clause";
    public const string Bsd3Clause = "BSD-3-Clause";
    public const string ISC = "ISC";
    public const string Unlicense = "Unlicense";
    /// <summary>
    /// Cc0's value carries the version, "CC0-1.0", which the name leaves out.
    /// </summary>
    public const string Cc0 = "CC0-1.0";
    public const string CcBy40 = "CC-BY-4.0";
    public const string CcBySa40 = "CC-BY-SA-4.0";
    public const string CcByNc40 = "CC-BY-NC-4.0";
    public const string CcByNcSa40 = "CC-BY-NC-SA-4.0";
    public const string CcByNd40 = "CC-BY-ND-4.0";
    public const string CcByNcNd40 = "CC-BY-NC-ND-4.0";
}
