/*
 * Per-draw view of a RenderContext handed to every object renderer. It forwards the device,
 * settings, camera and matrices, and it holds the pick state that RenderScene sets around each
 * picked object. It wraps device calls so that renderers don't pass the context themselves. It
 * also converts a pixel size into meters at a world point.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

// context in a bag
public class DrawContext(RenderContext ctx)
{
    private readonly RenderContext _ctx = ctx;

    // core
    public RenderDevice Device => _ctx.Device;

    public ViewportType ViewportType => _ctx.ViewportType;

    public ViewportState Viewport => _ctx.Viewport;

    public LightingSettings LightingSettings => _ctx.LightingSettings;

    public ContourSettings ContourSettings => _ctx.ContourSettings;

    public RenderContext Ctx => _ctx;

    // matrics
    public Matrix4x4 View => _ctx.View;

    public Matrix4x4 Proj => _ctx.Proj;

    public Matrix4x4 ViewProj => _ctx.ViewProj;

    public Matrix4x4 WorldToClipMatrix => _ctx.WorldToClipMatrix;

    public Matrix4x4 ClipToWorldMatrix => _ctx.ClipToWorldMatrix;

    // scene
    public Camera Camera => _ctx.Camera;

    /// <summary>
    /// True between BeginPicking and EndPicking; meanwhile PickId holds the object's id, and it is
    /// 0 otherwise.
    /// </summary>
    public bool IsPicking { get; private set; }

    public uint PickId { get; private set; }

    // current world set by SetWorld calls
    public Matrix4x4 CurrentWorld { get; private set; } = Matrix4x4.Identity;

    // matrix helpers forward to RenderContext
    public Matrix4x4 WorldViewProj(in Matrix4x4 world) => _ctx.WorldViewProj(in world);

    public Matrix4x4 WorldToClip() => _ctx.WorldToClip();

    // layer state
    public void ApplyLayer(RenderLayer layer)
    {
    }

    /// <summary>
    /// RenderScene calls this before its draw loop, while IsPicking is still false.
    /// </summary>
    public void ApplyWorldStage(WorldStage stage)
    {
        Device.ApplyWorldStage(stage, IsPicking);
    }

    public void BeginPicking(uint pickId)
    {
        IsPicking = true;
        PickId = pickId;
    }

    public void EndPicking()
    {
        IsPicking = false;
        PickId = 0;
    }

    public void SetWorld(in Matrix4x4 world)
    {
        CurrentWorld = world;
    }

    // draw helpers

    public void DrawMesh(ShaderProgram program, Mesh mesh)
    {
        // Binding here makes the draw use program even if the caller bound another program after
        // setting uniforms.
        program.Bind();
        Device.Draw(mesh);
    }

    public void SetCullMode(CullMode mode)
    {
        Device.SetCullMode(mode);
    }

    public void DrawTexturedBillboard(in Vector3 centerWorld, float widthMeters, float heightMeters, Texture2D texture, BillboardMode mode, in Vector4 color)
    {
        Device.DrawTexturedBillboard(this, in centerWorld, widthMeters, heightMeters, texture, mode, in color);
    }

    public void DrawLine(in Matrix4x4 world, Vector3 a, Vector3 b, float thicknessPx, in Vector4 color)
    {
        // A two-point span on the stack avoids a heap allocation per line, and the line is drawn
        // as an open polyline.
        Span<Vector3> pts = stackalloc Vector3[2];
        pts[0] = a;
        pts[1] = b;
        Device.DrawPolyline(this, in world, pts, thicknessPx, in color, closed: false);
    }

    public void DrawPolyline(
        in Matrix4x4 world,
        ReadOnlySpan<Vector3> points,
        float thicknessPx,
        in Vector4 color,
        bool closed = false)
    {
        Device.DrawPolyline(this, in world, points, thicknessPx, in color, closed);
    }

    public void FillPolygon(
        in Vector3 centerWorld,
        ReadOnlySpan<Vector2> polygonLocal,
        float radiusPx,
        in Vector4 color,
        PolygonFillMode mode = PolygonFillMode.Fan)
    {
        Device.FillPolygon(this, in centerWorld, polygonLocal, radiusPx, in color, mode);
    }

    // px -> meters

    /// <summary>
    /// Convert a pixel size at a world position into world meters, using the current camera/projection.
    /// </summary>
    public float PixelsToMeters(in Vector3 worldPosition, float pixels)
    {
        float metersPerPixel;

        // For example, an OrthoHeight of 100 over a 500-pixel viewport gives 0.2 m per pixel, so
        // 10 px is 2 m. Max(1, ...) avoids dividing by zero when the height is 0.
        if (ViewportType == ViewportType.View2DTopDown)
        {
            // orthographic top-down: pixel size is constant across the viewport
            metersPerPixel = _ctx.Camera.OrthoHeight / Math.Max(1, Viewport.Height);
        }
        else
        {
            float fovRad = _ctx.Camera.FieldOfView * MathF.PI / 180f;

            // perspective: depends on distance to camera plane
            float depth = Vector3.Dot(worldPosition - _ctx.Camera.Position, _ctx.Camera.Forward);
            // Depth is measured along Camera.Forward rather than as straight distance. It is
            // clamped to 0.01 so that points on or behind the camera plane still get a small
            // positive size.
            depth = MathF.Max(depth, 0.01f);
            // For example, FieldOfView 60, depth 10 and height 600 give 2 × 10 × tan 30° ≈ 11.55 m
            // over 600 px ≈ 0.0192 m per pixel, so 10 px ≈ 0.19 m.
            metersPerPixel = 2f * depth * MathF.Tan(fovRad * 0.5f) / Math.Max(1, Viewport.Height);
        }

        return metersPerPixel * pixels;
    }

    public Vector3 DirectionToCamera(in Vector3 worldPosition)
    {
        Vector3 dir = _ctx.Camera.Position - worldPosition;
        // A squared length of 1e-12 means a distance of 1e-6. Closer than that, Normalize would
        // divide by nearly zero, so the reversed camera forward is used instead.
        if (dir.LengthSquared() > 1e-12f)
            return Vector3.Normalize(dir);

        // fallback: avoid NaN if sitting exactly on the position 
        return -_ctx.Camera.Forward;
    }
}
