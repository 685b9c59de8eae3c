using System;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine.IO;

/// <summary>
/// File formats that we can export Point Cloud to
/// </summary>
public enum PointCloudFormats : Int32
{
    /// <summary>
    /// PLY and PLY_BINARY share .ply, so only the Description distinguishes them.
    /// </summary>
    [Description(@"PLY (.ply)")]
    PLY = 0,
    [Description(@"PLY Binary (.ply)")]
    PLY_BINARY = 1,
    [Description(@"XYZ (.xyz)")]
    XYZ = 2,
    [Description(@"Unreal CSV (.csv)")]
    CSV = 3,
}
