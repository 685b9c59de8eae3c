/*
 * Holds the eye position, orientation and projection parameters. Every setter bumps Revision only
 * when the value actually changes, so consumers can compare revisions to spot edits. Pitch and Yaw
 * are always recomputed from Forward rather than stored. SetYawPitch and LookAt both rebuild the
 * orientation through CreateOrientationFromForward, which keeps the right axis horizontal, with no
 * roll. GetViewMatrix reads the same derived axes.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Core;

/// <summary>
/// Engine camera:
/// - Position: eye position in world space (Z-up).
/// - Orientation: quaternion that transforms local camera axes into world space.
/// - Local axes convention (default identity orientation):
///     Right   = +X
///     Up      = +Z
///     Forward = +Y
///
/// Derived angles:
/// - Pitch = asin(dot(F, up)) where F is unit forward.
/// - Yaw   = atan2(dot(F, right), -dot(F, forward)) to keep yaw=0 mapping to -Y (south), not +Y.
/// </summary>
public sealed class Camera
{
    public static readonly Vector3 WorldUp = Vector3.UnitZ;

    private Vector3 position;
    /// <summary>
    /// Rotating local +Y by pi about Z yields -Y, so a fresh camera faces south with Yaw 0.
    /// </summary>
    private Quaternion orientation = Quaternion.CreateFromAxisAngle(WorldUp, MathF.PI);
    private float fov = 60f;
    private float nearClip = 1f;
    private float farClip = 100000f;
    private float orthoHeight = 5000f;

    public int Revision { get; private set; }

    public Vector3 Position
    {
        get => position;
        set { if (position != value) Revision++; position = value; }
    }

    public Quaternion Orientation
    {
        get => orientation;
        set { if (orientation != value) Revision++; orientation = value; }
    }

    public float FieldOfView
    {
        get => fov;
        set { if (fov != value) Revision++; fov = value; }
    }

    public float NearClip
    {
        get => nearClip;
        set { if (nearClip != value) Revision++; nearClip = value; }
    }

    public float FarClip
    {
        get => farClip;
        set { if (farClip != value) Revision++; farClip = value; }
    }

    public float OrthoHeight
    {
        get => orthoHeight;
        set { if (orthoHeight != value) Revision++; orthoHeight = value; }
    }

    public float Pitch
    {
        get
        {
            var f = Forward;
            // sin(pitch) = dot(F, up)
            return MathF.Atan2(f.Z, MathF.Sqrt(f.X * f.X + f.Y * f.Y));
        }
    }

    public float Yaw
    {
        get
        {
            var f = Forward;
            // Zero yaw = facing south (-Y).
            return MathF.Atan2(f.X, -f.Y);
        }
    }

    public void SetYawPitch(float yaw, float pitch)
    {
        // Round-trip: build a forward vector then an orientation from it.
        var forward = YawPitchToForward(yaw, pitch);
        Orientation = CreateOrientationFromForward(forward, WorldUp);
    }

    public void LookAt(Vector3 target)
    {
        var d = target - Position;
        // If the target coincides with the eye, the orientation is left unchanged instead of
        // normalizing a zero vector.
        if (d.LengthSquared() < 1e-12f) return;
        d = Vector3.Normalize(d);

        Orientation = CreateOrientationFromForward(d, WorldUp);
    }

    public Vector3 Forward => Vector3.Normalize(Vector3.Transform(Vector3.UnitY, Orientation));
    public Vector3 Right => Vector3.Normalize(Vector3.Transform(Vector3.UnitX, Orientation));
    public Vector3 Up => Vector3.Normalize(Vector3.Transform(Vector3.UnitZ, Orientation));

    public Matrix4x4 GetViewMatrix()
    {
        // View basis uses camera's own axes (inverse transform convention).
        var r = Right;
        var f = Forward;
        var u = Up;
        var p = Position;

        // The columns are right, forward and up. A world point multiplied as a row vector
        // therefore comes out with X along right, Y as distance along forward and Z along up, all
        // relative to the eye.
        return new Matrix4x4(
            r.X, f.X, u.X, 0,
            r.Y, f.Y, u.Y, 0,
            r.Z, f.Z, u.Z, 0,
            -Vector3.Dot(r, p), -Vector3.Dot(f, p), -Vector3.Dot(u, p), 1);
    }

    private static Vector3 YawPitchToForward(float yaw, float pitch)
    {
        // cp and sp hold the cosine and sine of yaw, and ct and st those of pitch. With yaw 0 and
        // pitch 0 this gives (0, -1, 0), and yaw pi/2 gives (1, 0, 0), matching the Yaw getter.
        float cp = (float)Math.Cos(yaw);
        float sp = (float)Math.Sin(yaw);
        float ct = (float)Math.Cos(pitch);
        float st = (float)Math.Sin(pitch);

        return Vector3.Normalize(new Vector3(sp * ct, -cp * ct, st));
    }

    // Builds a quaternion whose local +Y (forward) maps to world 'forwardWorld'.
    public static Quaternion CreateOrientationFromForward(Vector3 forwardWorld, Vector3 worldUp)
    {
        if (forwardWorld.LengthSquared() < 1e-12f)
            return Quaternion.Identity;

        forwardWorld = Vector3.Normalize(forwardWorld);

        // When forward is nearly parallel to the up vector, the cross product would collapse, so
        // another up vector is chosen. It is UnitX only when forward is essentially straight up or
        // down, and UnitZ otherwise.
        if (MathF.Abs(Vector3.Dot(forwardWorld, worldUp)) > 0.99995f)
            worldUp = MathF.Abs(forwardWorld.Z) < 0.9999999f ? Vector3.UnitZ : Vector3.UnitX;

        // For forward (0, -1, 0) and up Z this gives right (-1, 0, 0) and up (0, 0, 1), the same
        // axes as the default orientation.
        var right = Vector3.Normalize(Vector3.Cross(forwardWorld, worldUp));
        var up = Vector3.Normalize(Vector3.Cross(right, forwardWorld));

        // Rows are where each local axis lands in world space: local X->Right, Y->Forward, Z->Up.
        var m = new Matrix4x4(
            right.X, right.Y, right.Z, 0,
            forwardWorld.X, forwardWorld.Y, forwardWorld.Z, 0,
            up.X, up.Y, up.Z, 0,
            0, 0, 0, 1);

        return Quaternion.CreateFromRotationMatrix(m);
    }
}
