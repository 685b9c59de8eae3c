/*
 * OCIO output bit depths with Default at 0; Float16 and Float32 are aliases equal to Half (3) and
 * Float (4).
 */
using System;
using System.Numerics;
using Serilog.Sinks.File;

namespace DalsaTec.Gaea.Engine.Processing.OCIO;

public enum OcioOutputBitDepth
{
    Default,
    UInt8,
    UInt16,
    Half,
    Float,
    // Names the export nodes use
    Float16 = Half,
    Float32 = Float
}
