/*
 * Rest of RenderContext: the constructor takes the frame's device, camera, viewport and settings
 * and derives its matrices once; the world-to-clip matrix is the device's, so drawing, picking and
 * unprojection share it.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public sealed partial class RenderContext
{
    public RenderContext(RenderDevice device, Camera camera, ViewportType viewportType, ViewportState viewport,
        LightingSettings lightingSettings, ContourSettings contourSettings)
    {
        Device = device;
        Camera = camera;
        ViewportType = viewportType;
        Viewport = viewport;
        LightingSettings = lightingSettings;
        ContourSettings = contourSettings;
        View = camera.GetViewMatrix();
        Proj = device.CreateProjectionMatrix(camera, viewportType, viewport.Width, viewport.Height);
        ViewProj = View * Proj;
        WorldToClipMatrix = device.GetWorldToClip(this);
        Matrix4x4.Invert(WorldToClipMatrix, out Matrix4x4 clipToWorld);
        ClipToWorldMatrix = clipToWorld;
    }

    public Matrix4x4 WorldToClip() => WorldToClipMatrix;

    public Matrix4x4 WorldViewProj(in Matrix4x4 world) => world * WorldToClipMatrix;
}
