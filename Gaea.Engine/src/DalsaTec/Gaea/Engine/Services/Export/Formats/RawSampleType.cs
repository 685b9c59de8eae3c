using System;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Sample data types for raw heightmap formats.
/// </summary>
public enum RawSampleType
{
    /// <summary>
    /// Float32 is 0, so an unset sample type reads as a 32-bit float.
    /// </summary>
    Float32,
    UInt16,
    Float16,
    UInt16LittleEndian,
}
