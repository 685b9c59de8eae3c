using System.Numerics;

using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Top-down camera that always looks straight down at a point on Z = 0. Zoom changes the camera's
/// OrthoHeight, never Height.
/// </summary>
public sealed class OrthoCameraController : ICameraController
{
    // XY center point on the ground plane (Z = 0)
    public Vector2 CenterXY = Vector2.Zero;

    // Camera height above Z = 0 (used to place the camera and define the view direction)
    public float Height = 10000f;

    // Zoom limits (World height if passing Ortho Height and used with Z-Up)
    public float MinOrthoHeight = 1f;
    public float MaxOrthoHeight = 1_000_000f;

    // Speeds
    public float PanSpeed = 1f;
    public float ZoomSpeed = 1.2f; // multiplier per wheel tick

    public PointerButtons PanButton = PointerButtons.Middle;

    public CameraAction CurrentAction { get; private set; } = CameraAction.None;

    public void Update(Core.Camera camera, InputState input, float dtSeconds, in RenderContext render)
    {
        // Pan (hold action)
        if (input.IsButtonDown(PanButton))
        {
            // Pan in screen space relative to current ortho scale (independent of Camera yaw).
            Pan(camera, in render, input.ConsumePointerDeltaPx());
        }

        // Zoom
        float wheel = input.ConsumeWheelDelta();
        if (wheel != 0f)
        {
            // Scroll up => zoom in (reduce ortho height)
            float factor = (float)Math.Pow(ZoomSpeed, -wheel);
            camera.OrthoHeight *= factor;
            camera.OrthoHeight = Clamp(camera.OrthoHeight, MinOrthoHeight, MaxOrthoHeight);
        }

        ApplyToCamera(camera);
    }

    private void Pan(Core.Camera camera, in RenderContext rc, Vector2 deltaPx)
    {
        // Convert pixels -> world units using current ortho height and viewport height.
        // Drag left/right pans the center left/right; drag up/down pans center forward/back.
        float worldPerPixel = camera.OrthoHeight / Math.Max(1f, rc.Viewport.Height);


        // X is negated so the ground follows the cursor, and screen Y down maps to world +Y.
        Vector2 deltaWorld = new Vector2(-deltaPx.X, deltaPx.Y) * (worldPerPixel * PanSpeed);
        CenterXY += deltaWorld;
    }

    private void ApplyToCamera(Core.Camera camera)
    {
        var target = new Vector3(CenterXY.X, CenterXY.Y, 0f);

        // Keep camera above the center.
        camera.Position = target + Vector3.UnitZ * Height;

        camera.LookAt(target);
    }

    private static float Clamp(float v, float min, float max)
    {
        return v < min ? min : (v > max ? max : v);
    }

    void ICameraController.Update2(Core.Camera camera, InputState input, float dtSeconds, in RenderContext render)
    {
        Update(camera, input, dtSeconds, render);
    }
}
