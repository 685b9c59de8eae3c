/*
 * Per-frame bundle of device, camera, viewport, lighting and contour settings, plus the view,
 * projection and clip/world matrices that draws read through DrawContext.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public sealed partial class RenderContext
{
    // core
    public RenderDevice Device { get; }

    // scene
    public Camera Camera { get; }

    public ViewportType ViewportType { get; }

    public ViewportState Viewport;

    public LightingSettings LightingSettings { get; }

    public ContourSettings ContourSettings { get; }

    // matrics
    public Matrix4x4 View { get; }

    public Matrix4x4 Proj { get; }

    public Matrix4x4 ViewProj { get; }

    public Matrix4x4 WorldToClipMatrix { get; }

    public Matrix4x4 ClipToWorldMatrix { get; }

    /// <summary>
    /// Each call returns a new DrawContext, so pick state and CurrentWorld never carry over between
    /// Render and RenderPick.
    /// </summary>
    public DrawContext CreateDrawContext()
    {
        return new DrawContext(this);
    }
}
