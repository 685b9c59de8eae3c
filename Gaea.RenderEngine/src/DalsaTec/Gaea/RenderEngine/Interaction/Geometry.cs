/*
 * Converts between screen pixels and world space through the render device. World points go
 * through the world-to-clip matrix and ClipToScreen to reach pixels. Screen pixels go back to
 * world space using depth read from the scene depth buffer.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// 3D ↔ 2D coordinate conversions for interaction (screen ↔ world, screen ↔ terrain, etc.).
/// </summary>
public static class Geometry
{
    /// <summary>
    /// Projects a world point to screen space (pixels).
    /// </summary>
    public static Vector2 WorldToScreen(in RenderContext rc, in Vector3 world)
    {
        // The clip-space vector is handed to the device as is, and ClipToScreen turns it into
        // pixels.
        Matrix4x4 m = rc.Device.GetWorldToClip(in rc);
        Vector4  clip = Vector4.Transform(new Vector4(world, 1f), m);
        return rc.Device.ClipToScreen(in rc, in clip);
    }

    /// <summary>
    /// Returns the world-space point on terrain under the cursor, read from the scene depth buffer (requires RenderScene.RenderPick first).
    /// </summary>
    /// <returns>True if a terrain point was resolved.</returns>
    public static bool TryGetTerrainPoint(in RenderContext rc, in Vector2 screenPx, out Vector3 world)
    {
        world = default;

        // Use pixel-center coordinates for depth sampling.
        int x = (int)MathF.Round(screenPx.X);
        // Both coordinates use MathF.Round, which rounds halves to even, so 10.5 reads pixel 10
        // while 11.5 reads pixel 12.
        int y = (int)MathF.Round(screenPx.Y);

        // Prefer true terrain depth from pick depth.
        if (!rc.Device.TryReadSceneDepth01(rc, new Vector2(x, y), out float depth01))
        {
            return false;
        }

        // Background / empty pixels.
        if (depth01 >= 0.999999f)
        {
            return false;
        }

        // Unprojection uses the unrounded screen position together with the depth sampled at the
        // rounded pixel, so the world point is not snapped to a pixel center.
        if (!rc.Device.TryUnprojectFromDepth01(rc, screenPx, depth01, out world))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns both world-space point and raw NDC depth (0..1) from terrain pick depth.
    /// </summary>
    /// <returns>True if a terrain point was resolved.</returns>
    public static bool TryGetTerrainPoint(in RenderContext rc, in Vector2 screenPx, out Vector3 world, out float depth01)
    {
        world = default;
        depth01 = 1f;

        int x = (int)MathF.Round(screenPx.X);
        int y = (int)MathF.Round(screenPx.Y);

        if (!rc.Device.TryReadSceneDepth01(rc, new Vector2(x, y), out depth01))
        {
            return false;
        }

        // This is the same far-plane cutoff as in the other overload; on this path depth01 still
        // holds the sampled value even though false is returned.
        if (depth01 >= 0.999999f)
        {
            return false;
        }

        return rc.Device.TryUnprojectFromDepth01(rc, screenPx, depth01, out world);
    }

    private static bool RayPlaneZ0(in RenderContext rc, in Vector2 screenPos, out Vector3 world)
    {
        world = default;

        // Unproject near (-1) and far (+1) clip positions to world space rays.
        if (!rc.Device.TryUnproject(in rc, in screenPos, -1f, out var near))
        {
            return false;
        }

        if (!rc.Device.TryUnproject(in rc, in screenPos, +1f, out var far))
        {
            return false;
        }

        var dir = Vector3.Normalize(far - near);

        // Z = 0 plane
        if (MathF.Abs(dir.Z) < 1e-6f)
        {
            return false;
        }

        float t = -near.Z / dir.Z;
        if (t < 0)
        {
            return false;
        }

        world = near + dir * t;
        return true;
    }
}
