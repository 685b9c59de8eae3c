/*
 * An abstract graphics backend that the renderer draws through. It covers frame begin and end, a
 * pick pass with single-pixel readback, viewport and clear, creation of textures, meshes and
 * shader programs, projection and clip or screen conversions, and a scene-depth cache. It also
 * covers immediate drawing of polylines, filled polygons and billboards, each of which receives
 * the calling DrawContext.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public abstract class RenderDevice
{
    public abstract void BeginFrame();
    public abstract void EndFrame();
    
    /// <summary>
    /// RenderScene.RenderPick calls BeginPickPass with the viewport size, draws the pickable
    /// objects, reads one pixel, and only then calls EndPickPass.
    /// </summary>
    public abstract void BeginPickPass(int viewportWidth, int viewportHeight);
    public abstract void EndPickPass();
    
    /// <summary>
    /// RenderPick passes a pixel already clamped to the viewport. It treats a false return as a
    /// miss at depth 1.
    /// </summary>
    public abstract bool TryReadPickPixel(int x, int yTopLeft, out uint id, out float depth01);
    public abstract bool TryUnprojectFromDepth01(RenderContext rc, Vector2 screenPx, float depth01, out Vector3 world);

    public abstract void SetViewport(int x, int y, int width, int height);
    public abstract void Clear(float r, float g, float b, float a);

    public abstract Texture2D CreateTextureRgb(Resolution resolution, PoolArray<byte> data);
    public abstract Texture2D CreateTextureRgba(Resolution resolution, PoolArray<byte> data);
    public abstract Texture2D CreateHeightmapTexture(Map heightmap);
    public abstract Mesh CreateGridMesh(Resolution resolution);

    public abstract Matrix4x4 CreateProjectionMatrix(Camera camera, ViewportType viewportType, int viewportWidth, int viewportHeight);

    public abstract void InvalidateSceneDepth();
    /// <summary>
    /// RenderScene.Render calls this between the depth prepass and the opaque pass, so the cache
    /// holds depth only from objects in the prepass stage.
    /// </summary>
    public abstract void UpdateSceneDepthCache(RenderContext rc);
    public abstract bool TryReadSceneDepth01(RenderContext rc, Vector2 screenPx, out float depth01);
    
    public abstract Matrix4x4 GetWorldToClip(in RenderContext rc);
    public abstract Vector2 ClipToScreen(in RenderContext rc, in Vector4 clip);
    public abstract bool TryUnproject(in RenderContext rc, in Vector2 screenPx, float ndcZ, out Vector3 world);
    public abstract bool TryProjectToDepth01(in RenderContext rc, in Vector3 world, out float depth01);

    /// <summary>
    /// isPicking is the DrawContext's IsPicking value at the moment the stage is applied.
    /// </summary>
    public abstract void ApplyWorldStage(WorldStage stage, bool isPicking);
    
    public abstract ShaderProgram CreateProgram(string vertexSource, string fragmentSource);
    public abstract void Draw(Mesh mesh);
    public abstract void SetCullMode(CullMode mode);
    
    public abstract void BeginSceneTarget(RenderContext rc);
    public abstract void EndSceneTarget(RenderContext rc);
    
    public abstract void DrawPolyline(
        DrawContext dc,
        in Matrix4x4 world,
        ReadOnlySpan<Vector3> points,
        float thicknessPx,
        in Vector4 color,
        bool closed);
    
    public abstract void FillPolygon(
        DrawContext dc,
        in Vector3 centerWorld,
        ReadOnlySpan<Vector2> points,
        float radiusPx,
        in Vector4 color, 
        PolygonFillMode mode);
    
    public abstract void DrawTexturedBillboard(
        DrawContext dc,
        in Vector3 centerWorld,
        float widthMeters,
        float heightMeters,
        Texture2D texture,
        BillboardMode mode,
        in Vector4 color);
}
