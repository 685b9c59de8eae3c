/*
 * Draws the marker as a textured billboard that keeps a fixed size in pixels. Its pixel size is
 * turned into metres at the marker's position, the quad is raised so its bottom edge sits at that
 * position, and then it is pushed toward the camera before drawing.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Gizmos;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal sealed class BillboardGizmoRenderer : SceneObjectRenderer<BillboardGizmo25>
{
	public BillboardGizmoRenderer(RenderDevice device, BillboardGizmo25 owner) : base(device, owner)
	{
	}

	public override void Draw(in DrawContext dc)
	{
		var p = sceneObject.WorldPosition;
		// Metres are converted at p, so on screen the quad stays Size pixels wide and high (10x10
		// by default) at any distance.
		float cWidthMeters = dc.PixelsToMeters(p, sceneObject.Size.X);
		float cHeightMeters = dc.PixelsToMeters(p, sceneObject.Size.Y);

		// Anchor at bottom: bottom should be at terrain height (p).
		Vector3 cCenter = p + Vector3.UnitZ * (cHeightMeters * 0.5f);

		{
			Vector3 cDir = dc.DirectionToCamera(p);
			float cDistHeightMeters = dc.PixelsToMeters(p, sceneObject.Size.Y * 0.5f);
			// Pushing the quad toward the camera by half its height moves it off the terrain point
			// toward the viewer. A 10 px marker moves 5 px' worth of metres.
			cCenter += cDir * cDistHeightMeters;
		}

		dc.DrawTexturedBillboard(cCenter, cWidthMeters, cHeightMeters, sceneObject.Texture, sceneObject.BillboardMode, sceneObject.Color);
	}

	public override void Dispose()
	{
	}
}
