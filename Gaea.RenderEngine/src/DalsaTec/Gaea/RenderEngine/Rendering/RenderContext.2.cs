/*
 * Captures one view's device, camera, viewport type, lighting settings, contour settings and
 * matrices behind read-only properties. Viewport is the only public mutable field. DrawContext
 * wraps one RenderContext and adds per-draw state for renderers: a picking flag and id, and a
 * current world matrix. It also provides helpers that forward polylines, polygons, billboards and
 * mesh draws to the RenderDevice, passing itself along. It converts pixel sizes to world meters at
 * a point and gives the direction toward the camera.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public sealed class RenderContext
{
    private readonly RenderDevice _device;
    private readonly Camera _camera;
    private readonly ViewportType _viewportType;
    private readonly LightingSettings _lightingSettings;
    private readonly ContourSettings _contourSettings;
    private readonly Matrix4x4 _view;
    private readonly Matrix4x4 _proj;
    private readonly Matrix4x4 _viewProj;
    private readonly Matrix4x4 _worldToClipMatrix;
    private readonly Matrix4x4 _clipToWorldMatrix;
    
    public RenderDevice Device => _device;
    public Camera Camera => _camera;
    public ViewportType ViewportType => _viewportType;
    /// <summary>
    /// Viewport is a public field, so callers can change it after construction. DrawContext reads
    /// it through the context on every access, and PixelsToMeters divides by its Height.
    /// </summary>
    public ViewportState Viewport;
    public LightingSettings LightingSettings => _lightingSettings;
    public ContourSettings ContourSettings => _contourSettings;

    public Matrix4x4 View => _view;
    public Matrix4x4 Proj => _proj;
    public Matrix4x4 ViewProj => _viewProj;
    public Matrix4x4 WorldToClipMatrix => _worldToClipMatrix;
    public Matrix4x4 ClipToWorldMatrix => _clipToWorldMatrix;

    /// <summary>
    /// Each call yields a fresh DrawContext with picking off, PickId 0 and an identity world
    /// matrix, so per-draw state never carries over between calls.
    /// </summary>
    public DrawContext CreateDrawContext()
        => new DrawContext(this);
}

public class DrawContext
{
    private readonly RenderContext _ctx;
    
    public RenderDevice Device => _ctx.Device;
    public ViewportType ViewportType => _ctx.ViewportType;
    public ViewportState Viewport => _ctx.Viewport;

    public LightingSettings LightingSettings => _ctx.LightingSettings;
    public ContourSettings ContourSettings => _ctx.ContourSettings;
    
    public RenderContext Ctx => _ctx;

    public Matrix4x4 View => _ctx.View;
    public Matrix4x4 Proj => _ctx.Proj;
    public Matrix4x4 ViewProj => _ctx.ViewProj;
    public Matrix4x4 WorldToClipMatrix => _ctx.WorldToClipMatrix;
    public Matrix4x4 ClipToWorldMatrix => _ctx.ClipToWorldMatrix;
    public Camera Camera => _ctx.Camera;
    
    /// <summary>
    /// Set only by BeginPicking and cleared by EndPicking. ApplyWorldStage hands this flag to the
    /// device.
    /// </summary>
    public bool IsPicking { get; private set; }
    public uint PickId { get; private set; }
    
    public Matrix4x4 CurrentWorld { get; private set; } = Matrix4x4.Identity;

    public DrawContext(RenderContext ctx) => _ctx = ctx;
    
    public Matrix4x4 WorldViewProj(in Matrix4x4 world) => _ctx.WorldViewProj(in world);
    public Matrix4x4 WorldToClip() => _ctx.WorldToClip();
    
    public void ApplyLayer(RenderLayer layer) { }
    
    public void ApplyWorldStage(WorldStage stage)
        => Device.ApplyWorldStage(stage, IsPicking);

    /// <summary>
    /// RenderScene.RenderPick brackets each pickable object's draw with BeginPicking(obj.Id) and
    /// EndPicking, so renderers can read PickId while drawing. EndPicking resets PickId to 0, the
    /// id a pick read reports when no object was hit.
    /// </summary>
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
        => CurrentWorld = world;

    /// <summary>
    /// Binds the program itself before handing the mesh to the device, so the mesh draws with this
    /// program whatever was bound before.
    /// </summary>
    public void DrawMesh(ShaderProgram program, Mesh mesh)
    {
        program.Bind();
        Device.Draw(mesh);
    }

    public void SetCullMode(CullMode mode) => Device.SetCullMode(mode);
    
    public void DrawTexturedBillboard(
        in Vector3 centerWorld,
        float widthMeters,
        float heightMeters,
        Texture2D texture,
        BillboardMode mode,
        in Vector4 color)
            => Device.DrawTexturedBillboard(this, centerWorld, widthMeters, heightMeters, texture, mode, color);
    
    /// <summary>
    /// Puts the two endpoints in a stack-allocated span, so one segment goes through the same
    /// open-polyline device path as DrawPolyline without a heap allocation.
    /// </summary>
    public void DrawLine(in Matrix4x4 world, Vector3 a, Vector3 b, float thicknessPx, in Vector4 color)
    {
        Span<Vector3> pts = stackalloc Vector3[2] { a, b };
        Device.DrawPolyline(this, in world, pts, thicknessPx, in color, closed:false);
    }

    public void DrawPolyline(in Matrix4x4 world, ReadOnlySpan<Vector3> points, float thicknessPx, in Vector4 color, bool closed = false)
        => Device.DrawPolyline(this, in world, points, thicknessPx, in color, closed);
    
    public void FillPolygon(
        in Vector3 centerWorld,
        ReadOnlySpan<Vector2> polygonLocal,
        float radiusPx,
        in Vector4 color,        PolygonFillMode mode = PolygonFillMode.Fan)
        => Device.FillPolygon(this, in centerWorld, polygonLocal, radiusPx, in color, mode);

    /// <summary>
    /// In a top-down 2D view, meters per pixel is OrthoHeight over the viewport height; for
    /// example, 100 m over 500 px gives 0.2 m per pixel. In perspective, the visible height at that
    /// depth is 2·depth·tan(fov/2); with a 60° field of view, depth 10 and a 1000 px viewport, that
    /// is about 11.55 m, or about 0.01155 m per pixel.
    /// </summary>
    public float PixelsToMeters(in Vector3 worldPosition, float pixels)
    {
        float metersPerPixel;

        if (ViewportType == ViewportType.View2DTopDown)
        {
            // Ortho size is the full vertical world height visible in viewport
            float heightMeters = _ctx.Camera.OrthoHeight;
            // Math.Max(1, Height) keeps a zero-height viewport from dividing by zero.
            metersPerPixel = heightMeters / Math.Max(1, Viewport.Height);
        }
        else
        {
            // FieldOfView is treated as degrees. Because it is paired with the viewport height, it
            // acts as the vertical angle.
            float fovRad = _ctx.Camera.FieldOfView * MathF.PI / 180.0f;

            // Camera-space depth: distance along forward axis (NOT Length!)
            float depth = Vector3.Dot(worldPosition - _ctx.Camera.Position, _ctx.Camera.Forward);

            // Avoid division-by-zero and negative values.
            depth = MathF.Max(depth, 0.01f);

            metersPerPixel =
                (2.0f * depth * MathF.Tan(fovRad * 0.5f)) /
                Math.Max(1, Viewport.Height);
        }

        // The result is linear in pixels, so doubling the pixel count doubles the meters.
        return metersPerPixel * pixels;
    }
    
    /// <summary>
    /// The 1e-12 squared-length threshold means any point within 1e-6 units of the camera takes the
    /// fallback instead of normalizing a near-zero vector.
    /// </summary>
    public Vector3 DirectionToCamera(in Vector3 worldPosition)
    {
        Vector3 toCamera = _ctx.Camera.Position - worldPosition;
        if (toCamera.LengthSquared() > 1e-12f)
            return Vector3.Normalize(toCamera);

        // Fallback: if the position is exactly at camera position,
        // use camera forward as a stable direction.
        return -_ctx.Camera.Forward;
    }
}
