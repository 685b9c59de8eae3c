#region

using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

#endregion

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Apply transformations in 3D.
/// </summary>
[Name("Transform3D")]
[Family("Transform")]
[Toolbox(NodeCategory.Modifier)]
[ShortCode("t3d")]
[Classification(Classification.Preview)]
[Gizmo(GizmoType.Position)]
public partial class Transform3D : Node
{
    // The mesh of the last build, disposed when the next replaces it.
    private NativeBindings.MeshPort.MeshHandle mesh;

    #region Parameters

    /// <summary>
    /// Enable to put the bottom of the model on the zero plane.
    /// </summary>
    [Group("Position")]
    [Parameter(false, 0, 1.0f)]
    [Name("Drop to Floor")]
    public bool DropToFloor { get; set; }

    /// <summary>
    /// X axis displacement.
    /// </summary>
    [Parameter(0, -1.0f, 1.0f)]
    public float OffsetX { get; set; }

    /// <summary>
    /// Y axis displacement.
    /// </summary>
    [Parameter(0, -1.0f, 1.0f)]
    public float OffsetY { get; set; }

    /// <summary>
    /// Z axis displacement.
    /// </summary>
    [Parameter(0, -1.0f, 1.0f)]
    public float OffsetZ { get; set; }

    /// <summary>
    /// Uniform scale factor.
    /// </summary>
    [Group("Scale")]
    [Parameter(1.0f, 0.001f, 2.0f)]
    [Curve(3)]
    public float Scale { get; set; } = 1.0f;

    /// <summary>
    /// Pitch in degrees.
    /// </summary>
    [Group("Rotation")]
    [Parameter( 0, -180.0f, 180.0f)]
    [Name("Pitch")]
    public float Pitch
    {
        get;
        set;
    }

    /// <summary>
    /// Yaw in degrees.
    /// </summary>
    [Parameter(0, -180.0f, 180.0f)]
    [Name("Yaw")]
    public float Yaw
    {
        get;
        set;
    }

    /// <summary>
    /// Roll in degrees.
    /// </summary>
    [Parameter(0, -180.0f, 180.0f)]
    [Name("Roll")]
    public float Roll
    {
        get;
        set;
    }

    #endregion

    #region Construction

    /// <summary>
    /// Initializes a new instance of the <see cref="Transform3D"/> class.
    /// </summary>
    public Transform3D()
    {
        Name = "Transform3D";
    }

    #endregion

    #region Gizmos

    internal override void GizmoHit(Vector3 hit)
    {
        // Offsets are kept relative to the centre, so a hit at 0.5 gives an offset of zero.
        OffsetX = hit.X - 0.5f;
        OffsetY = hit.Y - 0.5f;
    }

    internal override Vector3 GetGizmoPosition()
    {
        // Adds back the half subtracted in GizmoHit, so the gizmo sits on the stored offset.
        return new Vector3(OffsetX + 0.5f, OffsetY + 0.5f, 0);
    }

    #endregion

    #region Build

    /// <summary>
    /// Build the node.
    /// </summary>
    internal override void Build()
    {
        var source = In.Copy();

        // HeightMultiplier turns height into the same units as width, so the mesh keeps the
        // project's aspect. A terrain 1000 high and 4000 wide gives 0.25.
        var parameters = new MeshRasterizer.Parameters
        {
            Resolution = context.Resolution,
            HeightMultiplier = ProjectSession.Terrain.Height / ProjectSession.Terrain.Width,
            Pitch = Pitch,
            Roll = Roll,
            Yaw = Yaw,
            Scale = Scale,
            OffsetX = OffsetX,
            OffsetY = OffsetY,
            OffsetZ = OffsetZ,
            DropToFloor = DropToFloor
        };

        // The mesh from the last build is disposed before a new one replaces it, so repeated
        // builds do not hold earlier meshes.
        mesh?.Dispose();
        // The mesh is exported without readback, so no vertex data is copied back to the host.
        mesh = source.ExportMesh(readback: false);

        // Rasterization turns the rotated, scaled and offset mesh back into a heightmap at the
        // context resolution.
        MeshRasterizer.Rasterize(parameters, mesh, out var result);

        Commit(result);
    }

    #endregion
}
