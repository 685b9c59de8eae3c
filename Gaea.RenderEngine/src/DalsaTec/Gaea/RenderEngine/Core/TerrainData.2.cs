using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.RenderEngine.Core;

/// <summary>
/// Holds one terrain's definition, heightmap and albedo; Version increments on every setter call so
/// consumers can detect any change, including re-setting the same instance.
/// </summary>
public sealed class TerrainData {
    public TerrainData(TerrainDefinition definition) {
        Definition = definition;
    }

    public TerrainDefinition Definition { get; private set; }

    public Map? Heightmap { get; private set; }

    public RgbTextureData? Albedo { get; private set; }

    public int Version { get; private set; }


    /// <summary>
    /// World XY of the terrain's middle; UV 0.5,0.5 maps here.
    /// </summary>
    public Vector2 Center;


    public float ClipFloor { get; set; }

    #region Data operations

    /// <summary>
    /// Ownership of the old heightmap passes to this call only when disposeOld is true; otherwise
    /// the caller must still dispose it.
    /// </summary>
    public void SetHeightmap(Map heightmap, bool disposeOld = false) {
        if (disposeOld && Heightmap != null) {
            Heightmap.Dispose();
        }
        Heightmap = heightmap;
        Version++;
    }

    public void SetAlbedo(RgbTextureData albedo, bool disposeOld = false) {
        if (disposeOld && Albedo != null) {
            // Only the Rgb payload is disposed, not the RgbTextureData wrapper.
            Albedo.Rgb.Dispose();
        }
        Albedo = albedo;
        Version++;
    }

    public void SetDefinition(TerrainDefinition definition) {
        Definition = definition;
        Version++;
    }

    #endregion

    #region World/UV conversion

    /// <summary>Converts world XY position to normalized UV [0..1] (UV = 0.5 + (Pos - Center) / Size).</summary>
    public Vector2 WorldToUV(Vector2 worldPos) {
        // Example: width 1000, center X 200, world X 450 gives u = 250/1000 + 0.5 = 0.75. A zero
        // width yields infinity or NaN.
        var u = (worldPos.X - Center.X) / Definition.WidthMeters + 0.5f;
        var v = (worldPos.Y - Center.Y) / Definition.LengthMeters + 0.5f;
        return new Vector2(u, v);
    }

    /// <summary>Converts normalized UV [0..1] to world XY position (Pos = (UV - 0.5) * Size + Center).</summary>
    public Vector2 UVToWorld(Vector2 uv) {
        var x = (uv.X - 0.5f) * Definition.WidthMeters + Center.X;
        var y = (uv.Y - 0.5f) * Definition.LengthMeters + Center.Y;
        return new Vector2(x, y);
    }

    /// <summary>Clamps UV to valid range [0..1].</summary>
    public Vector2 ClampUV(Vector2 uv) {
        var u = Math.Clamp(uv.X, 0f, 1f);
        var v = Math.Clamp(uv.Y, 0f, 1f);
        return new Vector2(u, v);
    }

    /// <summary>Clamps world position to valid terrain bounds, returned as UV.</summary>
    public Vector2 ClampWorldPosition(Vector2 worldPos) {
        var uv = WorldToUV(worldPos);
        var clampedUV = ClampUV(uv);
        return clampedUV;
    }

    #endregion

    #region Terrain operations

    /// <summary>
    /// Samples the heightmap using bilinear interpolation.
    /// </summary>
    public float SampleBilinear01(Vector2 uv) {
        if (Heightmap == null)
            return 0f;

        var clampedUV = ClampUV(uv);
        // UV 1.0 maps to pixel Resolution, one past the last index, so InterpolateBilinear must
        // accept that edge.
        var pixelPos = clampedUV * (Vector2)Heightmap.Resolution;
        return Heightmap.InterpolateBilinear(pixelPos);
    }

    /// <summary>
    /// Samples the heightmap using bilinear interpolation.
    /// </summary>
    public float SampleBilinearMeters(Vector2 uv) {
        if (Heightmap == null)
            return 0f;

        var clampedUV = ClampUV(uv);
        var pixelPos = clampedUV * (Vector2)Heightmap.Resolution;
        var rawHeight = Heightmap.InterpolateBilinear(pixelPos);
        // The heightmap holds normalized values; scaling by HeightMeters gives meters, e.g. 0.25 *
        // 800 = 200.
        return rawHeight * Definition.HeightMeters;
    }

    /// <summary>
    /// Projects a 2D world position onto the terrain surface, returning 3D world position.
    /// </summary>
    public Vector3 ProjectToTerrain(Vector2 worldPos) {
        // Without a heightmap the surface is treated as flat at Z = 0.
        if (Heightmap == null)
            return new Vector3(worldPos, 0f);

        var uv = WorldToUV(worldPos);
        var clampedUV = ClampUV(uv);
        var pixelPos = clampedUV * (Vector2)Heightmap.Resolution;
        var rawHeight = Heightmap.InterpolateBilinear(pixelPos);
        var height = rawHeight * Definition.HeightMeters;

        // Keeps the unclamped XY, so a point off the terrain gets the height of the nearest edge.
        return new Vector3(worldPos, height);
    }

    /// <summary>
    /// Projects a 3D world position onto the terrain surface.
    /// </summary>
    public Vector3 ProjectToTerrain(Vector3 worldPos) {
        // The input Z is discarded and replaced by the surface height.
        return ProjectToTerrain(new Vector2(worldPos.X, worldPos.Y));
    }

    /// <summary>
    /// Constrains a 3D position to be within terrain bounds and above terrain.
    /// </summary>
    public Vector3 ConstrainToTerrain(Vector3 position, float margin = 10f, float eyeHeight = 1.7f) {
        var halfWidth = Definition.WidthMeters * 0.5f;
        var halfLength = Definition.LengthMeters * 0.5f;
        // Capping the margin at half the size keeps the clamp's min at or below its max; a 10 m
        // margin on a 12 m wide terrain pins X to the center.
        var effectiveMarginX = MathF.Min(margin, halfWidth);
        var effectiveMarginY = MathF.Min(margin, halfLength);
        position.X = Math.Clamp(position.X, Center.X - halfWidth + effectiveMarginX, Center.X + halfWidth - effectiveMarginX);
        position.Y = Math.Clamp(position.Y, Center.Y - halfLength + effectiveMarginY, Center.Y + halfLength - effectiveMarginY);

        var terrainPos = ProjectToTerrain(position);
        // Only lifts the position; a point already above surface plus eyeHeight keeps its Z.
        position.Z = MathF.Max(position.Z, terrainPos.Z + eyeHeight);

        return position;
    }

    #endregion
}
