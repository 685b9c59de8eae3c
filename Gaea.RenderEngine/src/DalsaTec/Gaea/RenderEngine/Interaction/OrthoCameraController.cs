/*
 * Runs a top-down orthographic camera from a centre point in the XY plane and the camera's
 * OrthoHeight. The pan button moves the centre by the pointer delta in world units, and the wheel
 * scales OrthoHeight within limits. Every Update then places the camera Height units above the
 * centre, looking straight down at Z = 0.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction
{
	public sealed class OrthoCameraController : ICameraController
	{
		public Vector2 CenterXY = Vector2.Zero;

		public float Height = 10000.0f;

		public float MinOrthoHeight = 1.0f;
		public float MaxOrthoHeight = 1_000_000f;

		public float PanSpeed = 1.0f;
		public float ZoomSpeed = 1.2f;

		public PointerButtons PanButton = PointerButtons.Middle;

		public CameraAction CurrentAction
		{
			get;
			private set;
		} = CameraAction.None;

		public void Update(Camera camera, InputState input, float dtSeconds, in RenderContext render)
		{
			if (input.IsButtonDown(PanButton))
			{
				// Pointer deltas are consumed only while the pan button is held.
				Pan(camera, render, input.ConsumePointerDeltaPx());
			}

			float cWheelNotches = input.ConsumeWheelDelta();

			if (cWheelNotches != 0)
			{
				// Example: one notch forward divides OrthoHeight by 1.2, from 10000 to about 8333,
				// showing more detail.
				float cZoomFactor = (float)Math.Pow(ZoomSpeed, -cWheelNotches);

				camera.OrthoHeight *= cZoomFactor;

				camera.OrthoHeight = Clamp(camera.OrthoHeight, MinOrthoHeight, MaxOrthoHeight);
			}

			ApplyCamera(camera);
		}

		private void Pan(Camera camera, in RenderContext render, Vector2 deltaPx)
		{
			// World units per pixel in Y (same as X for square pixels)
			float cWorldPerPixelY = camera.OrthoHeight / Math.Max(1f, render.Viewport.Height);

			// Move the camera center so that the world follows the cursor.
			// (+X right, +Y up on screen)
			Vector2 cCenterDeltaWorld = new Vector2(-deltaPx.X, +deltaPx.Y) * (cWorldPerPixelY * PanSpeed);

			// Example: with OrthoHeight 10000 on a 1000 px viewport, one pixel is 10 world units,
			// so a 5 px drag right moves the centre 50 units in -X. Using Max(1, ...) keeps a
			// zero-height viewport from dividing by zero.
			CenterXY += cCenterDeltaWorld;
		}

		private void ApplyCamera(Camera camera)
		{
			// Keep the camera centered over CenterXY, but higher in Z than the terrain.
			// For a pure top-down orthographic camera, Z doesn't affect the image size, only clipping.

			Vector3 cLookAt = new Vector3(CenterXY.X, CenterXY.Y, 0);

			// Height changes only the camera position. The image scale comes from OrthoHeight.
			camera.Position = cLookAt + (Vector3.UnitZ * Height);

			// Lock to world-up so we get a stable "north up" top-down view (no roll).
			camera.LookAt(cLookAt);
		}

		private static float Clamp(float cValue, float cMin, float cMax)
		{
			if (cValue < cMin)
			{
				return cMin;
			}

			if (cValue > cMax)
			{
				return cMax;
			}

			return cValue;
		}
	}
}
