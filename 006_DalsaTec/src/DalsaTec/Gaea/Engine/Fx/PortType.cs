using System;
using Newtonsoft.Json;


namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Different Port Types
/// </summary>
[Flags]
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum PortType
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
    PrimaryOut = PostProcess | Primary | Out, // 0x00000046
}
