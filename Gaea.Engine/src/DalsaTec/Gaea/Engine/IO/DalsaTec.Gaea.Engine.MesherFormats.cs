using System;

namespace DalsaTec.Gaea.Engine.IO;

/// <summary>
/// Mesh formats.
/// </summary>
public enum MesherFormats : Int32
{
    /// <summary>
    /// Wavefront OBJ mesh
    /// </summary>
    OBJ = 0,
    /// <summary>
    /// Autodesk FBX mesh
    /// </summary>
    FBX = 1,
    /// <summary>
    /// COLLADA DAE mesh
    /// </summary>
    DAE = 2,
    /// <summary>
    /// gltf embedded mesh
    /// </summary>
    GLTF = 3,
    /// <summary>
    /// gltf one-file mesh
    /// </summary>
    GLB = 4,
}
