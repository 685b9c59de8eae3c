namespace Gaea.Services.IO;

/// <summary>
/// Specify the type of SRTM formats.
/// Source: https://lpdaac.usgs.gov/documents/179/SRTM_User_Guide_V3.pdf
/// </summary>
public enum SRTMFormat
{
    /// <summary>
    /// SRTM3. The original resolution.
    /// </summary>
    SRTM3,
    /// <summary>
    /// SRTM1. One arc-second sampling.
    /// </summary>
    SRTM1,
    /// <summary>
    /// SRTM format unknown.
    /// </summary>
    Unknown
}
