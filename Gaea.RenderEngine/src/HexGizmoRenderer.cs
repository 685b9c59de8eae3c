/*
 * Draws a HexGizmo25 as two concentric filled hexagons, an outer one in OuterColor and a smaller
 * inner one in InnerColor. Both are centered at a point pushed toward the camera.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Gizmos;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal sealed class HexGizmoRenderer : SceneObjectRenderer<HexGizmo25>
{
    public HexGizmoRenderer(RenderDevice device, HexGizmo25 obj) : base(device, obj) { }
    /// <summary>
    /// The unit-radius vertices are built once and shared by every renderer, and FillPolygon scales
    /// them by the radius given.
    /// </summary>
    private static readonly Vector2[] Hexagon = MakeHexagon();

    public override void Draw(in DrawContext ctx)
    {
        // The center is pushed toward the camera by the world length of 1.5 × RadiusPx pixels.
        // With the default of 16 that is 24 pixels' worth.
        var baseInner = sceneObject.WorldPosition + ctx.DirectionToCamera(sceneObject.WorldPosition) * ctx.PixelsToMeters(sceneObject.WorldPosition, sceneObject.RadiusPx * 1.5f);
        ctx.FillPolygon(baseInner, Hexagon, sceneObject.RadiusPx, sceneObject.OuterColor, PolygonFillMode.Fan);
        // The inner fill is drawn second at RadiusPx / 1.2. For 16 that gives about 13.33, a band
        // of about 2.67 pixels inside the outer radius.
        ctx.FillPolygon(baseInner, Hexagon, sceneObject.RadiusPx / 1.2f, sceneObject.InnerColor, PolygonFillMode.Fan);
    }

    public override void Dispose() { }

    private static Vector2[] MakeHexagon()
    {
        var pts = new Vector2[6];
        for (int i = 0; i < 6; i++)
        {
            float a = (float)(Math.PI / 3.0 * i);
            // Angles step by 60 degrees from 0, and Y is negated. For example, i = 1 gives (0.5,
            // -0.866), so the vertices run clockwise in ordinary math axes.
            pts[i] = new Vector2((float)Math.Cos(a), -(float)Math.Sin(a));
        }
        return pts;
    }
}
