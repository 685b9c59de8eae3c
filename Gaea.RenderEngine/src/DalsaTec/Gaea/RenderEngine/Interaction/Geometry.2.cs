using System;
using System.Numerics;

using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction
{
	public static class Geometry
	{
		/// <summary>
		/// Converts world coordinates to screen-pixel space (origin top-left).
		/// </summary>
		public static Vector2 WorldToScreen(in RenderContext rc, in Vector3 world)
		{
			// Built from the current render context, so the result matches the view and projection
			// being drawn.
			Matrix4x4 worldToClip = rc.Device.GetWorldToClip(in rc);

			var clip = Vector4.Transform(new Vector4(world, 1.0f), worldToClip);
			return rc.Device.ClipToScreen(in rc, in clip);
		}

		/// <summary>
		/// Attempts to read the terrain world position under a screen pixel.
		/// Returns false if the pixel is sky/background or unprojection fails.
		/// </summary>
		public static bool TryGetTerrainPoint(
			in RenderContext rc,
			in Vector2 screenPx,
			out Vector3 world)
		{
			world = default;

			// Depth is read at the nearest whole pixel, but unprojection below uses the unrounded
			// position.
			int x = (int)MathF.Round(screenPx.X);
			int y = (int)MathF.Round(screenPx.Y);

			// Pixel Y is top-origin; the renderer's copy-resolve uses top-origin, so no flip here.
			if (!rc.Device.TryReadSceneDepth01(rc, new Vector2(x, y), out float depth01))
				return false;

			// Depth buffer cleared to 1.0 -> background/sky.
			if (depth01 >= 0.999999f)
				return false;

			return rc.Device.TryUnprojectFromDepth01(rc, screenPx, depth01, out world);
		}

		/// <summary>
		/// Attempts to read the terrain world position and depth under a screen pixel.
		/// Returns false if the pixel is sky/background or unprojection fails.
		/// </summary>
		public static bool TryGetTerrainPoint(
			in RenderContext rc,
			in Vector2 screenPx,
			out Vector3 world,
			out float depth01)
		{
			world = default;
			// Depth starts at 1.0 so callers see a background value when the read fails before
			// anything is assigned.
			depth01 = 1.0f;

			int x = (int)MathF.Round(screenPx.X);
			int y = (int)MathF.Round(screenPx.Y);

			if (!rc.Device.TryReadSceneDepth01(rc, new Vector2(x, y), out depth01))
				return false;

			if (depth01 >= 0.999999f)
				return false;

			return rc.Device.TryUnprojectFromDepth01(rc, screenPx, depth01, out world);
		}
	}
}
