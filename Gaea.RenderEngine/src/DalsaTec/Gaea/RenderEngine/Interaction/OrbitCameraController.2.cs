using System.Numerics;
using System.Windows.Input;
using DalsaTec.Gaea.Helpers;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

// Orbit around a focus point.
// - Orbit: LMB drag
// - Pan:   MMB drag
// - Dolly: RMB drag up/down or mouse wheel
// - Move:  W/A/S/D in the ground plane, Q/E up/down

public sealed class OrbitCameraController : ICameraController
{
    internal const float DefaultRotateSpeed = 0.003f;
    internal const float DefaultSmoothingTau = 0.05f;
    internal const float DefaultZoomSpeed = 1.2f;
    internal const float DefaultPanSpeed = 0.004f;
    internal const float DefaultMoveSpeed = 0.005f;

    private CameraAction _lastAction = CameraAction.None;

    public Vector3 Target = Vector3.Zero;
    public float Distance = 10f;

    // Optional: exponential dampening for smoother navigation.
    // Set to 0 to disable.
    public float TargetTauSeconds = 0.05f;
    public float ZoomTauSeconds = 0.05f;

    private readonly ExpSmoother3f _targetSmoother = new ExpSmoother3f();
    private readonly ExpSmoother1f _zoomLogSmoother = new ExpSmoother1f();

    // Orientation (matches Camera's internal yaw/pitch convention)
    public float Yaw;
    public float Pitch;

    public float MinDistance = 0.1f;
    public float MaxDistance = 100000f;

    // Keep a bit of numerical headroom from the poles.
    public float MinPitch = -1.57f; // almost -pi/2
    public float MaxPitch = -0.00f;  // 0

    public float RotateSpeed = 0.003f;      // rad/pixel
    public float ZoomDragSpeed = 0.05f;     // 1/pixel  (drag based)
    public float ZoomSpeed = 1.2f;     // multiplier per wheel tick (120 steps, -1 back & 1 forw direction (subject to change))
    public float PanSpeed = 0.004f;     // world-units per pixel scaled by distance

    public float MoveSpeed = 0.005f;     // world - units per pixel scaled by distance

    // Button mapping (recommended).
    public PointerButtons RotateButton { get; set; } = PointerButtons.Left;
    public PointerButtons PanButton { get; set; } = PointerButtons.Middle;
    public PointerButtons ZoomButton { get; set; } = PointerButtons.Right;

    // Alt modifier requirements (leave false to re-use buttons without Alt)
    public bool RotateRequiresAlt { get; set; } = false;
    public bool PanRequiresAlt { get; set; } = false;
    public bool ZoomRequiresAlt { get; set; } = false;

    public bool InvertRotateY { get; set; } = false;
    public bool InvertZoom { get; set; } = false;

    // Camera motion keys (editing in editor mode)
    public Key MoveUp { get; set; } = Key.Q;
    public Key MoveDown { get; set; } = Key.E;
    public Key MoveForward { get; set; } = Key.W;
    public Key MoveBackward { get; set; } = Key.S;
    public Key MoveLeft { get; set; } = Key.A;
    public Key MoveRight { get; set; } = Key.D;
    public float FastMultiplier { get; set; } = 4f;   // Shift
    public float SlowMultiplier { get; set; } = 0.25f;   // Ctrl

    public bool IsPanning { get; private set; }

    public bool IsActive { get; set; } = true;
    public SceneModel? Scene { get; set; }

    public CameraAction CurrentAction { get; private set; } = CameraAction.None;

    /// <summary>
    /// Returns the camera's own position and angles rather than the orbit target and distance.
    /// </summary>
    public CameraPose GetPose(Core.Camera camera)
    {
        // camera.Position already equals Target - Forward * Distance for our orbit model.
        return new CameraPose(camera.Position, camera.Yaw, camera.Pitch);
    }

    /// <summary>
    /// Keeps the given position fixed and moves the target in front of it by the current distance.
    /// </summary>
    public void SetPose(CameraPose pose, Core.Camera camera)
    {
        Yaw = pose.Yaw;
        Pitch = Math.Clamp(pose.Pitch, MinPitch, MaxPitch);

        // Keep current distance but clamp to our zoom limits.
        Distance = Math.Clamp(Distance, MinDistance, MaxDistance);

        // Recompute target so that camera.Position remains consistent with our orbit parameterization.
        var forward = GetForwardVector();
        // Position is Target minus Forward times Distance, so the target is the position plus
        // Forward times Distance.
        Target = pose.Position + forward * Distance;

        // Discrete: we're jumping/resetting the pose.
        _lastAction = CameraAction.None;
        // Smoothers are snapped to the new values so the camera jumps instead of easing in from
        // the old pose.
        ResetSmoothing();
        ApplyToCamera(camera, Target, Distance);
    }

    public void SyncFromCamera(Core.Camera camera)
    {
        Yaw = camera.Yaw;
        Pitch = Math.Clamp(camera.Pitch, MinPitch, MaxPitch);

        // Distance stays as our orbit distance; target is derived from where we are looking.
        Distance = Math.Clamp(Distance, MinDistance, MaxDistance);

        var forward = GetForwardVector();
        Target = camera.Position + forward * Distance;

        _lastAction = CameraAction.None;
        ResetSmoothing();
    }

    public void SetOrbit(Vector3 target, float distance, float yaw, float pitch, Core.Camera? camera = null)
    {
        Target = target;
        Distance = Math.Clamp(distance, MinDistance, MaxDistance);
        Yaw = yaw;
        Pitch = Math.Clamp(pitch, MinPitch, MaxPitch);

        _lastAction = CameraAction.None;
        ResetSmoothing();

        if (camera is not null)
            ApplyToCamera(camera, Target, Distance);
    }

    public void ResetSmoothing()
    {
        _targetSmoother.Reset(Target);
        // Zoom is smoothed in log space; the 1e-6 floor keeps the log finite when the distance is
        // zero.
        _zoomLogSmoother.Reset(MathF.Log(MathF.Max(Distance, 1e-6f)));
    }

    public void Reset()
    {
        // Pitch -0.65 rad tilts the view about 37 degrees below the horizon.
        SetOrbit(Vector3.Zero, 10f, 0f, -0.65f, null);
    }

    public void Update(Core.Camera camera, InputState input, float dtSeconds, in RenderContext render)
    {
        CurrentAction = CameraAction.None;

        // While paused, smoothing keeps advancing toward the stored target so resuming causes no
        // jump.
        if (!IsActive || (Scene?.IsInteracting ?? false))
        {
            // Reset camera controls when Scene is interacting or equal null
            _lastAction = CameraAction.None;
            IsPanning = false;

            // Keep smoothing state in sync while paused to avoid a jump on resume.
            ApplyToCamera(camera, dtSeconds);

            return;
        }

        bool altDown = Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt);

        // Priority is rotate, then pan, then zoom, so only one drag action runs per frame.
        bool rotateHeld = input.IsButtonDown(RotateButton) && (altDown == RotateRequiresAlt);
        bool panHeld = !rotateHeld && input.IsButtonDown(PanButton) && (altDown == PanRequiresAlt);
        bool zoomHeld = !rotateHeld && !panHeld && input.IsButtonDown(ZoomButton) && (altDown == ZoomRequiresAlt);

        IsPanning = panHeld;

        var requestedAction = rotateHeld ? CameraAction.Rotate
                              : panHeld ? CameraAction.Pan
                              : zoomHeld ? CameraAction.Zoom
                              : CameraAction.None;

        // If something else was previously active, avoid turning the accumulated pointer delta into a huge
        // jump on the first frame of the newly-active action (common when switching from move -> zoom).
        Vector2 deltaPx = input.ConsumePointerDeltaPx();
        if (requestedAction != _lastAction)
            deltaPx = Vector2.Zero;
        _lastAction = requestedAction;

        if (rotateHeld)
        {
            CurrentAction = CameraAction.Rotate;

            // Industry-standard orbit: horizontal mouse controls yaw, vertical controls pitch.
            Yaw += deltaPx.X * RotateSpeed;

            float pitchDelta = InvertRotateY ? deltaPx.Y : -deltaPx.Y;
            // MaxPitch 0 stops the camera looking above the horizon; MinPitch stays short of
            // straight down.
            Pitch = Clamp(Pitch + pitchDelta * RotateSpeed, MinPitch, MaxPitch);

            // Don't dolly while rotating.
        }
        else if (panHeld)
        {
            CurrentAction = CameraAction.Pan;

            // Pan the focus point in the camera plane.
            Pan(deltaPx);

            // Reset target smoothing while panning.
            _targetSmoother.Reset(Target);
        }
        else if (zoomHeld)
        {
            CurrentAction = CameraAction.Zoom;

            // Drag up/down to dolly.
            float zoomDeltaPx = deltaPx.Y * ZoomDragSpeed;
            // Example: a 10 px drag gives exponent 0.5, so the distance scales by 1.2^0.5, about
            // 1.095.
            float zoomFactor = MathF.Pow(ZoomSpeed, zoomDeltaPx);
            Distance = Clamp(Distance * zoomFactor, MinDistance, MaxDistance);
        }

        // Mouse wheel dolly is independent of whichever custom right-click behavior you use.
        float wheel = input.ConsumeWheelDelta();
        if (wheel != 0f)
        {
            CurrentAction = CameraAction.Zoom;

            // Wheel up/down convention (scroll delta is positive when scrolling up):
            // Standard: Wheel *Back* should increase distance (move away).
            // Inverted: Wheel *Forward* should increase distance (move away).
            float wheelDirection = InvertZoom ? wheel : -wheel;

            // One positive tick with InvertZoom off gives factor 1/1.2, moving the camera closer.
            float wheelZoomFactor = MathF.Pow(ZoomSpeed, wheelDirection);
            Distance = Clamp(Distance * wheelZoomFactor, MinDistance, MaxDistance);
        }

        float frameSpeed = 1;
        if ((input.Modifiers & Modifiers.Shift) != 0) frameSpeed *= FastMultiplier;
        if ((input.Modifiers & Modifiers.Ctrl) != 0) frameSpeed *= SlowMultiplier;

        // Step scales with distance and frame time. At 120 fps with distance 10 it is
        // 0.005*10*(1/120)*120 = 0.05 per frame. The 120 cancels the frame time at 120 fps, so
        // speed is stated per frame at that rate.
        float moveStep = MoveSpeed * Distance * MathF.Max(0f, dtSeconds) * 120f * frameSpeed;
        if (input.IsKeyDown(MoveForward))
        {
            Target += GetForwardPlaneVector() * moveStep;
        }
        if (input.IsKeyDown(MoveBackward))
        {
            Target -= GetForwardPlaneVector() * moveStep;
        }
        
        if (input.IsKeyDown(MoveLeft))
        {
            Target -= GetRightVector() * moveStep;
        }
        if (input.IsKeyDown(MoveRight))
        {
            Target += GetRightVector() * moveStep;
        }
        
        if (input.IsKeyDown(MoveUp))
        {
            Target += Vector3.UnitZ * moveStep;
        }
        // Downward movement is blocked once Z is exactly 0, and the result is floored at 0, so the
        // target never goes below the ground plane.
        if (input.IsKeyDown(MoveDown) && Target.Z != 0)
        {
            Target -= Vector3.UnitZ * moveStep;
            Target.Z = Math.Max(0f, Target.Z);
        }
        
        bool isMovingPlane = input.IsKeyDown(MoveForward) || input.IsKeyDown(MoveBackward) || input.IsKeyDown(MoveLeft) || input.IsKeyDown(MoveRight);
        bool isMovingVertical = input.IsKeyDown(MoveUp) || input.IsKeyDown(MoveDown);
        // Key movement only becomes the reported action when no drag or wheel action already
        // claimed the frame.
        if (CurrentAction == CameraAction.None)
        {
            if (isMovingVertical)
                CurrentAction = CameraAction.MoveVertical;
            else if (isMovingPlane)
                CurrentAction = CameraAction.Move;
        }

        ApplyToCamera(camera, dtSeconds);
    }


    private void ApplyToCamera(Core.Camera camera, float dtSeconds)
    {
        // Tau is copied each frame so changes to the public settings take effect immediately.
        _targetSmoother.TauSeconds = TargetTauSeconds;
        var target = _targetSmoother.Update(Target, dtSeconds);

        float logDist = MathF.Log(MathF.Max(Distance, 1e-6f));
        _zoomLogSmoother.TauSeconds = ZoomTauSeconds;
        float smoothedLogDist = _zoomLogSmoother.Update(logDist, dtSeconds);
        float distance = MathF.Exp(smoothedLogDist);
        // Smoothed distance is clamped again so an eased value cannot leave the zoom limits.
        distance = Clamp(distance, MinDistance, MaxDistance);

        ApplyToCamera(camera, target, distance);
    }

    private void Pan(Vector2 deltaPx)
    {
        var forward = GetForwardPlaneVector();
        var right = GetRightVector();
 
        float distance = Distance;
        float panScale = PanSpeed * distance;

        // Scale by distance so panning feels consistent.
        Target += (-right * deltaPx.X + forward * deltaPx.Y) * panScale;
    }

    private void ApplyToCamera(Core.Camera camera, Vector3 target, float distance)
    {
        var forward = GetForwardVector(); // points from camera to target

        camera.Position = target - forward * distance;
        camera.LookAt(target);
    }

    private Vector3 GetForwardVector()
    {
        float cy = MathF.Cos(Yaw), sy = MathF.Sin(Yaw);
        float cp = MathF.Cos(Pitch), sp = MathF.Sin(Pitch);
        // Z-up convention: yaw 0 faces -Y, and a negative pitch tilts the view downward.
        var forward = new Vector3(sy * cp, -cy * cp, sp);
        return Vector3.Normalize(forward);
    }


    private Vector3 GetForwardPlaneVector() 
    {
        float cy = MathF.Cos(Yaw), sy = MathF.Sin(Yaw);
        // Yaw-only direction with unit length, so ground movement ignores pitch and never changes
        // height.
        return new Vector3(sy, -cy, 0f);
    }

    private Vector3 GetRightVector()
    {
        var forwardPlane = GetForwardPlaneVector();
        return Vector3.Normalize(Vector3.Cross(forwardPlane, Camera.WorldUp));
    }

    private static float Clamp(float v, float min, float max)
    {
        if (v < min)
            return min;

        if (v > max)
            return max;

        return v;
    }

    void ICameraController.Update2(Core.Camera camera, InputState input, float dtSeconds, in RenderContext render)
    {
        Update(camera, input, dtSeconds, render);
    }
}
