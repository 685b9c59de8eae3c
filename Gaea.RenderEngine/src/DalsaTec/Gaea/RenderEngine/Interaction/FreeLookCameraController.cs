/*
 * Turns per-frame keyboard and pointer state into a flying camera over the terrain, with Z as
 * world up. Update rotates yaw and pitch while the look button is held, scales movement speed by
 * height above the terrain, and moves Position in the camera's level frame. When terrain following
 * is on, it pins Position.Z to ground height plus EyeHeight. Position is the target, and the
 * Camera receives it through an exponential smoother, so SnapToTerrain, SetPose and Reset reset
 * the smoother. Scene supplies the terrain and the interacting flag that suspends look and
 * movement.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;
using DalsaTec.Gaea.Helpers;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Free-look camera with yaw/pitch, WASD/QE movement.
/// Contract: "Yaw=Z, Pitch=X" — world Z is up.
/// </summary>
public sealed class FreeLookCameraController : ICameraController
{
    internal const float DefaultLookSpeed = 0.0015f;

    internal const float DefaultMoveSpeed = 3.45f;

    /// <summary>Minimum pitch angle in radians.</summary>
    public float MinPitch = -1.55f;

    /// <summary>Maximum pitch angle in radians.</summary>
    public float MaxPitch = 1.55f;
    
    /// <summary>Speed of rotation/look in radians per pixel.</summary>
    public float LookSpeed = 0.0015f;

    /// <summary>Movement speed in meters per second.</summary>
    public float MoveSpeed = 3.45f; 

    /// <summary>Speed multiplier when holding Shift for fast movement.</summary>
    public float FastMultiplier = 4.0f;

    /// <summary>Speed multiplier when holding Ctrl for slow movement.</summary>
    public float SlowMultiplier = 0.25f;

    /// <summary>Minimum clamp for the movement speed.</summary>
    public float MinMoveSpeed = 1f;

    /// <summary>Maximum clamp for the movement speed.</summary>
    public float MaxMoveSpeed = 5000f;

    /// <summary>Exponent used for altitude-proportional movement speed. Recommended: 0.65</summary>
    public float AltitudeSpeedExponent = 0.65f;

    /// <summary>Lowpass smoothness for camera position. Time constant (tau) in seconds; 0 = no smoothing.</summary>
    public float PositionTauSeconds = 0.05f;

    /// <summary>Pointer button that initiates look.</summary>
    public PointerButtons LookButton = PointerButtons.Right;

    /// <summary>If true, look requires holding Alt.</summary>
    public bool LookRequiresAlt { get; set; }

    /// <summary>If true, pitch is inverted.</summary>
    public bool InvertLookY { get; set; }
    
    /// <summary>Current yaw angle in radians.</summary>
    public float Yaw;

    /// <summary>Current pitch angle in radians.</summary>
    public float Pitch;

    /// <summary>Scene the camera navigates; supplies the terrain to follow.</summary>
    public SceneModel Scene;

    /// <summary>Whether the controller responds to input.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Key to move up relative to camera.</summary>
    public Key MoveUp { get; set; } = Key.E;

    /// <summary>Key to move down relative to camera.</summary>
    public Key MoveDown { get; set; } = Key.Q;

    /// <summary>Key to move forward relative to camera.</summary>
    public Key MoveForward { get; set; } = Key.W;

    /// <summary>Key to move backward relative to camera.</summary>
    public Key MoveBackward { get; set; } = Key.S;

    /// <summary>Key to move left relative to camera.</summary>
    public Key MoveLeft { get; set; } = Key.A;

    /// <summary>Key to move right relative to camera.</summary> 
    public Key MoveRight { get; set; } = Key.D;

    /// <summary>Position stored in world (ENU) coordinates; Z is up.</summary>
    public Vector3 Position;

    /// <summary>Eye height above terrain.</summary>
    public float altitude = 1.7f;
    private bool _followTerrain = true;
    private bool _terrainSnapApplied;

    /// <summary>
    /// Holds the smoothed camera position; it must be reset whenever Position jumps, otherwise the
    /// camera eases over from its previous place.
    /// </summary>
    private readonly ExpSmoother3f _positionSmoother = new();

    public bool FollowTerrain
    {
        get => _followTerrain;
        set => _followTerrain = value;
    }

    public CameraAction CurrentAction { get; private set; } = CameraAction.None;

    /// <summary>
    /// Eye height above terrain (meters).
    /// </summary>
    public float EyeHeight
    {
        get => altitude;
        // Negative values are clamped to zero, so the eye can sit on the surface but not below it.
        set => altitude = MathF.Max(0.0f, value);
    }

    /// <summary>
    /// Snaps camera Z to terrain + eye height at current XY position.
    /// </summary>
    public void SnapToTerrain()
    {
        if (Scene?.Terrain is null)
        {
            return;
        }

        // Only the returned Z is used; X and Y are taken from the camera's own position.
        Vector3 world = Scene.Terrain.ProjectToTerrain(Position);
        
        // X and Y are kept as they are, so only the height is set.
        Position = new Vector3(Position.X, Position.Y, world.Z + EyeHeight);
        _positionSmoother.Reset(Position);
    }

    /// <summary>
    /// Enables terrain following mode, keeping altitude relative to terrain.
    /// </summary>
    /// <param name="snap">If true, immediately snap to terrain height.</param>
    public void EnableTerrainFollowing(bool snap = true)
    {
        _followTerrain = true;
        if (snap)
        {
            SnapToTerrain();
        }
    }

    /// <summary>
    /// Disables terrain following mode, allowing free altitude control.
    /// </summary>
    public void DisableTerrainFollowing()
    {
        _followTerrain = false;
    }

    /// <summary>
    /// If camera is below terrain, moves it up so it's above terrain by EyeHeight.
    /// </summary>
    public void SnapToTerrainIfBelow()
    {
        if (Scene?.Terrain is null)
        {
            return;
        }

        // Unlike SnapToTerrain, this leaves X and Y untouched and only ever raises Z, never lowers
        // it.
        float terrainZ = Scene.Terrain.ProjectToTerrain(Position).Z + EyeHeight;
        if (Position.Z < terrainZ)
        {
            Position.Z = terrainZ;
            _positionSmoother.Reset(Position);
        }
    }
    
    /// <summary>
    /// Reads the pose from the camera, which holds the smoothed position, so the result can lag
    /// behind Position while the smoother is catching up.
    /// </summary>
    public CameraPose GetPose(Camera camera)
        => new CameraPose(camera.Position, camera.Yaw, camera.Pitch);
    
    public void SetPose(CameraPose pose, Camera camera)
    {
        Position = pose.Position;
        Yaw = pose.Yaw;
        // Pitch is clamped to the limits, while yaw is stored as given, without wrapping.
        Pitch = Math.Clamp(pose.Pitch, MinPitch, MaxPitch);
        _terrainSnapApplied = false;
        // Smoothing is reset and the camera is written directly so the new pose shows at once
        // instead of easing in.
        ResetSmoothing();
        
        camera.Position = Position;
        camera.SetYawPitch(Yaw, Pitch);
    }

    public void ResetSmoothing()
    {
        _positionSmoother.Reset(Position);
    }

    public void Reset()
    {
        Position = Vector3.Zero;
        Yaw = 0;
        // The Camera object is not touched here; it picks up these values on the next Update.
        Pitch = -0.65f;
        _terrainSnapApplied = false;

        ResetSmoothing();        
    }

    /// <summary>
    /// Updates camera state from input events. Should be called once per frame.
    /// </summary>
    /// <param name="camera">Camera to update.</param>
    /// <param name="input">Current input state.</param>
    /// <param name="dtSeconds">Delta time in seconds.</param>
    public void Update(Camera camera, InputState input, float dtSeconds, in RenderContext render)
    {
        // Each frame reports only its own action, so an idle frame reads None (as the orbit
        // controller does).
        CurrentAction = CameraAction.None;

        // Rotate when LookButton is held, optionally with Alt modifier
        if (IsActive && !(Scene?.IsInteracting ?? false) && input.IsButtonDown(LookButton) && (!LookRequiresAlt || input.IsKeyDown(Key.Alt)))
        {
            // Reached only while the controller is active, with no scene interaction in progress
            // (a null Scene counts as none), and with Alt held if LookRequiresAlt is set.
            CurrentAction = CameraAction.Rotate;
            // The delta is consumed so the same motion is not applied again if no new pointer
            // event arrives before the next frame.
            Vector2 delta = input.ConsumePointerDeltaPx();
            Yaw += delta.X * LookSpeed;
            // Example: a delta of (100, 20) px at LookSpeed 0.0015 adds 0.15 rad to yaw and,
            // without InvertLookY, subtracts 0.03 rad from pitch.
            Pitch += (InvertLookY ? delta.Y : -delta.Y) * LookSpeed;
            // The limits of ±1.55 rad stay just short of ±π/2, which is about 1.571.
            Pitch = Clamp(Pitch, MinPitch, MaxPitch);
        }

        // Sync camera orientation with current Yaw/Pitch (always — needed for nav panel drag too)
        camera.SetYawPitch(Yaw, Pitch);

        if (IsActive && !(Scene?.IsInteracting ?? false))
        {
            // Calculate terrain-relative MOVEMENT speed (altitude) before smoothing
            float terrainH = Scene?.Terrain?.ProjectToTerrain(Position).Z ?? 0f;
            // Without terrain the ground is taken as Z = 0, so speed then scales with absolute
            // height.
            float altAboveTerrain = Position.Z - terrainH;

            float eps = MathF.Max(EyeHeight, 0.01f);
            // ratio is the height above ground relative to eye height and is never below 1. eps
            // keeps the divisor above zero when EyeHeight is 0, and a camera below the terrain
            // moves at base speed.
            float ratio = MathF.Max(altAboveTerrain, eps) / eps;

            float exp = MathF.Max(0.0f, AltitudeSpeedExponent);
            // Example with EyeHeight 1.7 and exponent 0.65: at 170 m above ground the ratio is 100
            // and 100^0.65 ≈ 19.95, so speed ≈ 3.45 × 19.95 ≈ 68.8 m/s; on the ground the ratio is
            // 1 and speed stays at 3.45 m/s.
            float altScale = MathF.Pow(ratio, exp);

            // The clamp comes before the Shift and Ctrl multipliers, so Shift can raise the speed
            // to 4 × 5000 = 20000 and Ctrl can lower it to 0.25, while holding both multiplies by
            // 1.
            float speed = Math.Clamp(MoveSpeed * altScale, MinMoveSpeed, MaxMoveSpeed);

            if (input.Modifiers.HasFlag(Modifiers.Shift))
            {
                speed *= FastMultiplier;
            }

            if (input.Modifiers.HasFlag(Modifiers.Ctrl))
            {
                speed *= SlowMultiplier;
            }

            Vector3 moveResult = Vector3.Zero;
            // Cleared below while Q or E is held, so the Z pinning further down leaves the
            // vertical move in place for that frame.
            bool followTerrainNow = FollowTerrain;

            if (input.IsKeyDown(MoveForward))
            {
                // Key directions are collected in a local frame, with Y forward, X sideways and Z
                // up, and opposite keys cancel to zero.
                moveResult += Vector3.UnitY;
            }
            
            if (input.IsKeyDown(MoveBackward))
            {
                moveResult -= Vector3.UnitY;
            }
            
            if (input.IsKeyDown(MoveRight))
            {
                moveResult += Vector3.UnitX;
            }
            
            if (input.IsKeyDown(MoveLeft))
            {
                moveResult -= Vector3.UnitX;
            }
            
            if (input.IsKeyDown(MoveUp))
            {
                moveResult += Vector3.UnitZ;
                followTerrainNow = false;
            }
            
            if (input.IsKeyDown(MoveDown))
            {
                moveResult -= Vector3.UnitZ;
                followTerrainNow = false;
            }

            bool moveXY = moveResult.X != 0 || moveResult.Y != 0;
            bool moveZ = moveResult.Z != 0;

            // An action is recorded only when none is set yet, and vertical movement wins over
            // horizontal movement when both are pressed.
            if (CurrentAction == CameraAction.None)
            {
                if (moveZ)
                {
                    CurrentAction = CameraAction.MoveVertical;
                }
                else if (moveXY)
                {
                    CurrentAction = CameraAction.Move;
                }
            }

            if (!FollowTerrain || !followTerrainNow)
            {
                _terrainSnapApplied = false;
            }
            else
            {
                // Near ground means within eps plus 0.1 of the terrain height; for an EyeHeight of
                // 1.7 that is up to 1.8 above it.
                bool nearGround = altAboveTerrain <= eps + 0.1f;
                if (!_terrainSnapApplied && nearGround)
                {
                    _terrainSnapApplied = true;
                }       
            }

            if (moveResult.LengthSquared() > 1e-12f)
            {
                // Normalizing makes diagonal input, such as W plus D, travel at the same speed as
                // a single key instead of √2 times faster.
                moveResult = Vector3.Normalize(moveResult);

                // Derive horizontal movement directions from camera orientation
                Vector3 forwardHorizontal = camera.Forward;
                // Dropping Z keeps forward and sideways motion level whatever the pitch, and the
                // guard skips normalizing a near-zero vector.
                forwardHorizontal.Z = 0;
                if (forwardHorizontal.LengthSquared() > 1e-8f)
                {
                    forwardHorizontal = Vector3.Normalize(forwardHorizontal);
                }

                // Construct world-space move vector
                Vector3 move = (
                    Vector3.Normalize(Vector3.Cross(forwardHorizontal, Camera.WorldUp)) * moveResult.X +
                    forwardHorizontal * moveResult.Y +
                    Camera.WorldUp * moveResult.Z
                ) * (speed * dtSeconds);

                // The step length is speed times dt; for example, 68.8 m/s over a 16 ms frame
                // moves about 1.1 m, and the sideways axis is the cross product of the level
                // forward direction with world up.
                Position += move;
            }

            if (followTerrainNow && Scene?.Terrain is not null)
            {
                Vector3 world = Scene.Terrain.ProjectToTerrain(Position);
                // Z is recomputed from the terrain after the move, so the camera keeps EyeHeight
                // above the ground at its new XY position.
                Position.Z = world.Z + EyeHeight;
            }
            
            camera.SetYawPitch(Yaw, Pitch);
        }

        // Always smooth position so nav panel drags stay fluid
        _positionSmoother.TauSeconds = PositionTauSeconds;
        // This runs even when the controller is inactive or the scene is interacting, so the
        // camera keeps converging on Position. The tau above is copied every frame, so edits to
        // PositionTauSeconds take effect at once, and dt is floored at zero.
        camera.Position = _positionSmoother.Update(Position, MathF.Max(0f, dtSeconds));
    }

    private static float Clamp(float val, float min, float max)
    {
        return Math.Clamp(val, min, max);
    }
}
