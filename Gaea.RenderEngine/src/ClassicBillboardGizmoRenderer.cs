/*
 * Draws a ClassicBillboardGizmo25 as a textured billboard placed above its world position and
 * pulled toward the camera, using the gizmo's own size, texture, mode and color.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Gizmos;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal sealed class ClassicBillboardGizmoRenderer : SceneObjectRenderer<ClassicBillboardGizmo25>
{
    public ClassicBillboardGizmoRenderer(RenderDevice device, ClassicBillboardGizmo25 obj) : base(device, obj) { }

    public override void Draw(in DrawContext ctx)
    {
        var baseBottom = sceneObject.WorldPosition + Vector3.UnitZ * (sceneObject.Size.Y * 0.5f);
        // Half of Size.Y is added on world Z, and the point is then moved toward the camera by the
        // world length of half Size.Y pixels at the marker. With Size (10, 10) that is 5 units up
        // plus the meters that 5 pixels span at that depth.
        var p = baseBottom + ctx.DirectionToCamera(sceneObject.WorldPosition) * ctx.PixelsToMeters(sceneObject.WorldPosition, sceneObject.Size.Y * 0.5f);
        ctx.DrawTexturedBillboard(p, sceneObject.Size.X, sceneObject.Size.Y, sceneObject.Texture, sceneObject.BillboardMode, sceneObject.Color);
    }

    public override void Dispose() { }
}
