using System;
using Newtonsoft.Json;


namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Different Port Types
/// </summary>
[Flags]
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum PortType : long
{
    /// <summary>
    /// This node accepts input.
    /// </summary>
    In = 1,

    /// <summary>
    /// This node gives output.
    /// </summary>
    Out = 2,

    /// <summary>
    /// This is the first node the user must connect to.
    /// </summary>
    Primary = 4,

    /// <summary>
    /// This is required to build.
    /// </summary>
    Required = 8,

    /// <summary>
    /// This indicates a node does not require full data to generate valid results.
    /// </summary>
    Agnostic = 16, // 0x00000010

    /// <summary>
    /// This node has child/parent dependencies.
    /// </summary>
    Collapsed = 32, // 0x00000020

    /// <summary>
    /// This node can only be used after build is complete.
    /// </summary>
    PostProcess = 64, // 0x00000040
    /// <summary>
    /// 2 | 32 = 34 (0x22).
    /// </summary>
    CollapsedOut = Out | Collapsed, // 0x00000022
    /// <summary>
    /// 1 | 32 = 33 (0x21).
    /// </summary>
    CollapsedIN = In | Collapsed, // 0x00000021
    /// <summary>
    /// 4 | 1 = 5.
    /// </summary>
    PrimaryIn = Primary | In, // 0x00000005
    /// <summary>
    /// 64 | 4 | 2 = 70 (0x46), so unlike PrimaryIn this also sets PostProcess.
    /// </summary>
    PrimaryOut = PostProcess | Primary | Out, // 0x00000046,
    Default = 0,
    External = 128,
    Hide = 256,
    Underlay = 512,
    Mask = 1024,
    // Port roles the nodes name (single bits)
    Fixed = 0x800,
    Optional = 0x1000,
    BitMask = 0x2000,
    Source = 0x4000,
    Low = 0x8000,
    Single = 0x10000,
    Secondary = 0x20000,
    Any = 0x40000,
    Readonly = 0x80000,
    Macro = 0x100000,
    Special = 0x200000,
    Multi = 0x400000,
    Extra = 0x800000,
    ColorInputs = 0x1000000,
    // Port data kinds the nodes name (a number in bits 25-28)
    Map = 1 << 25,
    Image = 2 << 25,
    Terrain = 3 << 25,
    Surface = 4 << 25,
    Heightfield = 5 << 25,
    Fragment = 6 << 25,
    Float3 = 7 << 25,
    Data = 8 << 25,
    Name = 9 << 25,
    Float1 = 10 << 25,
    Array = 11 << 25,
    StoneMap = 12 << 25,
    LayeredMap = 13 << 25,
    Hashmap = 14 << 25,
    Color = 15 << 25,
    // Port roles the editor names (single bits above the 32 bits of the rest)
    Additional = 1L << 32,
    Either = 1L << 33,
    Flow = 1L << 34,
    Material = 1L << 35,
    Normals = 1L << 36,
    Pool = 1L << 37,
    Portal = 1L << 38,
    Promoted = 1L << 39,
    Transport = 1L << 40,
}
