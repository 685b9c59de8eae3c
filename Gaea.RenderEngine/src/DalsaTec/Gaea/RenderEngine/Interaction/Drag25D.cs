/*
 * Keeps a dragged marker under the cursor as it moves across the terrain. Begin stores the screen
 * offset from the cursor to the marker's projected center. TryMove adds that offset to each new
 * cursor position and picks the terrain point there. End clears the stored state.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction
{
	public sealed class Drag25D
	{
		private bool Active;
		private Vector2 StartOffsetPx;

		public bool Begin(in InteractionContext ctx, in Vector2 cursor_screen_px, Vector3 gizmo_center_world)
		{
			var cScreenPx = Geometry.WorldToScreen(ctx.Render, gizmo_center_world);

			if (float.IsNaN(cScreenPx.X) || float.IsNaN(cScreenPx.Y))
			{
				return false; // gizmo center is off-camera or behind camera
			}

			// Example: a center at (400,300) and a cursor at (405,310) give an offset of (-5,-10).
			// A later cursor at (505,310) then aims at (500,300), so the marker does not jump to
			// put its center under the cursor.
			StartOffsetPx = cScreenPx - cursor_screen_px;
			Active = true;

			return true;
		}

		public void End()
		{
			Active = false;
			StartOffsetPx = default;
		}

		public bool TryMove(in RenderContext rc, in Vector2 cursor_screen_px, out Vector3 new_center_world)
		{
			new_center_world = default;
			if (!Active)
			{
				return false;
			}

			var p_screen = cursor_screen_px + StartOffsetPx;

			// Returns false when no drag is active or when no terrain point is found. In both
			// cases the out value is left at default.
			return Geometry.TryGetTerrainPoint(rc, p_screen, out new_center_world);
		}
	}
}
