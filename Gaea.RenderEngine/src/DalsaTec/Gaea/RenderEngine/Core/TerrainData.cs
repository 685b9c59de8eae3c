/*
 * Maps world XY onto a terrain rectangle centered at Center with the definition's width and
 * length. It samples a normalized heightmap bilinearly through UV and scales the result to meters
 * with HeightMeters. Every Set method bumps Version so dependents can notice heightmap, albedo or
 * size changes. ProjectToTerrain is what the gizmos use to stay on the ground, and
 * ConstrainToTerrain also keeps a point inside the footprint and above the surface.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.RenderEngine.Core;

public sealed class TerrainDefinition
{
    public float WidthMeters;
    public float HeightMeters;
    public float LengthMeters;

    /// <summary>
    /// This form makes a square footprint: length takes the width value.
    /// </summary>
    public TerrainDefinition(float width, float height)
    {
        WidthMeters = width;
        LengthMeters = width;
        HeightMeters = height;
    }

    public TerrainDefinition(float width, float length, float height)
    {
        WidthMeters = width;
        LengthMeters = length;
        HeightMeters = height;
    }
}

public sealed class RgbTextureData
{
    public Resolution Resolution;
    /// <summary>
    /// A disposing SetAlbedo call disposes only this pool array of the old albedo.
    /// </summary>
    public PoolArray<byte> Rgb;

    public RgbTextureData(PoolArray<byte> rgb, Resolution resolution)
    {
        this.Rgb = rgb;
        this.Resolution = resolution;
    }
}

public sealed class TerrainData
{
    /// <summary>
    /// Center is the world XY that maps to UV (0.5, 0.5).
    /// </summary>
    public Vector2 Center;

    public TerrainDefinition Definition
    {
        get => definition;
        private set => definition = value;
    }

    public Map? Heightmap
    {
        get => heightmap;
        private set => heightmap = value;
    }

    public RgbTextureData? Albedo
    {
        get => albedo;
        private set => albedo = value;
    }

    /// <summary>
    /// Only the Set methods bump Version; changing Center or ClipFloor does not.
    /// </summary>
    public int Version
    {
        get => version;
        private set => version = value;
    }

    public float ClipFloor
    {
        get => clipFloor;
        set => clipFloor = value;
    }

    public TerrainData(TerrainDefinition definition)
    {
        Definition = definition;
    }

    /// <summary>
    /// With disposeOld the previous map is disposed before being replaced. Otherwise the caller
    /// keeps ownership of it.
    /// </summary>
    public void SetHeightmap(Map heightmap, bool disposeOld = false)
    {
        if (disposeOld && Heightmap is not null)
        {
            Heightmap.Dispose();
        }
        Heightmap = heightmap;
        Version++;
    }

    public void SetAlbedo(RgbTextureData albedo, bool disposeOld = false)
    {
        if (disposeOld && Albedo != null)
        {
            Albedo.Rgb.Dispose();
        }
        Albedo = albedo;
        Version++;
    }

    public void SetDefinition(TerrainDefinition definition)
    {
        Definition = definition;
        Version++;
    }

    public Vector2 WorldToUV(Vector2 worldPos)
    {
        // For example, with Center (0, 0) and width 1000, x = 250 gives u = 0.75 and x = -500
        // gives u = 0. Points outside the footprint fall outside 0 to 1.
        float u = (worldPos.X - Center.X) / Definition.WidthMeters + 0.5f;
        float v = (worldPos.Y - Center.Y) / Definition.LengthMeters + 0.5f;
        return new Vector2(u, v);
    }

    public Vector2 UVToWorld(Vector2 uv)
    {
        float x = (uv.X - 0.5f) * Definition.WidthMeters + Center.X;
        float y = (uv.Y - 0.5f) * Definition.LengthMeters + Center.Y;
        return new Vector2(x, y);
    }

    public Vector2 ClampUV(Vector2 uv)
    {
        float u = Math.Clamp(uv.X, 0f, 1f);
        float v = Math.Clamp(uv.Y, 0f, 1f);
        return new Vector2(u, v);
    }

    /// <summary>
    /// The result is a clamped UV in 0 to 1, not a world coordinate.
    /// </summary>
    public Vector2 ClampWorldPosition(Vector2 worldPos)
    {
        var uv = WorldToUV(worldPos);
        return ClampUV(uv);
    }

    public float SampleBilinear01(Vector2 uv)
    {
        if (Heightmap is null)
            return 0f;

        var uvClamped = ClampUV(uv);
        // UV is scaled by the heightmap resolution into pixel coordinates. For example, (0.5, 0.5)
        // on a 1024 map becomes (512, 512).
        var pxPos = uvClamped * (Vector2)Heightmap.Resolution;
        return Heightmap.InterpolateBilinear(pxPos);
    }

    public float SampleBilinearMeters(Vector2 uv)
    {
        // For example, a sample of 0.25 with HeightMeters 800 gives 200.
        return SampleBilinear01(uv) * Definition.HeightMeters;
    }

    public Vector3 ProjectToTerrain(Vector2 worldPos)
    {
        // Without a heightmap the ground is taken as Z = 0.
        if (Heightmap is null)
            return new Vector3(worldPos, 0f);

        var uv = WorldToUV(worldPos);
        // Only the sampling UV is clamped, so outside points take the height of the nearest edge
        // while the returned XY stays unclamped.
        var uvClamped = ClampUV(uv);
        var pxPos = uvClamped * (Vector2)Heightmap.Resolution;
        float z01 = Heightmap.InterpolateBilinear(pxPos);
        float z = z01 * Definition.HeightMeters;
        return new Vector3(worldPos, z);
    }

    public Vector3 ProjectToTerrain(Vector3 worldPos)
    {
        return ProjectToTerrain(new Vector2(worldPos.X, worldPos.Y));
    }

    public Vector3 ConstrainToTerrain(Vector3 position, float margin = 10.0f, float eyeHeight = 1.7f)
    {
        float halfWidth = Definition.WidthMeters * 0.5f;
        float halfLength = Definition.LengthMeters * 0.5f;

        // The margin is capped at the half extent so the clamp range never inverts. For example,
        // width 15 with margin 10 gives marginX 7.5, which pins X to Center.X.
        float marginX = MathF.Min(margin, halfWidth);
        float marginY = MathF.Min(margin, halfLength);

        position.X = Math.Clamp(position.X, Center.X - halfWidth + marginX, Center.X + halfWidth - marginX);
        position.Y = Math.Clamp(position.Y, Center.Y - halfLength + marginY, Center.Y + halfLength - marginY);

        var ground = ProjectToTerrain(position);

        // This only raises Z, so a point already above ground plus eyeHeight keeps its height.
        position.Z = MathF.Max(position.Z, ground.Z + eyeHeight);

        return position;
    }

    private TerrainDefinition definition;
    private Map? heightmap;
    private RgbTextureData? albedo;
    private int version;
    private float clipFloor;
}
