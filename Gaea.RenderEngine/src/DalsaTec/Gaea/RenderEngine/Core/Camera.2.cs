using System;
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Core
{
    /// <summary>
    /// Revision rises on every real change of a setting, so consumers can rebuild cached matrices
    /// only when it differs from the value they last saw.
    /// </summary>
    public sealed class Camera
    {
        // --- Defaults ---
        private Quaternion _orientation =
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI)
            ;

        private float _fovDeg = 60f;
        private float _nearClip = 1f;
        private float _farClip = 100000f;
        private float _orthoHeight = 5000f;

        private Vector3 _position;
        public int Revision { get; private set; }

        public Vector3 Position
        {
            get => _position;
            set
            {
                // Assigning an equal value leaves Revision unchanged.
                if (_position != value) Revision++;
                _position = value;
            }
        }

        /// <summary>Full 3D orientation (world transform rotation).</summary>
        public Quaternion Orientation
        {
            get => _orientation;
            set
            {
                if (_orientation != value) Revision++;
                _orientation = value;
            }
        }

        public float FieldOfView
        {
            get => _fovDeg;
            set { if (_fovDeg != value) Revision++; _fovDeg = value; }
        }

        public float NearClip
        {
            get => _nearClip;
            set { if (_nearClip != value) Revision++; _nearClip = value; }
        }

        public float FarClip
        {
            get => _farClip;
            set { if (_farClip != value) Revision++; _farClip = value; }
        }

        public float OrthoHeight
        {
            get => _orthoHeight;
            set { if (_orthoHeight != value) Revision++; _orthoHeight = value; }
        }

        // --- Convenience: derived angles (radians) ---

        /// <summary>Yaw around world Z, where 0 yaw faces -Y (so heading 0 looks "north").</summary>
        public float Yaw
        {
            get
            {
                var f = Forward; // normalized
                // Atan2(x, -y) makes -Y yaw 0 and +X yaw +pi/2, matching YawPitchToForward.
                return MathF.Atan2(f.X, -f.Y);
            }
        }

        /// <summary>Pitch relative to horizontal plane; + looks up.</summary>
        public float Pitch
        {
            get
            {
                var f = Forward;
                // Measured against the length in the XY plane, so the result stays in [-pi/2,
                // pi/2] and looking straight up gives pi/2.
                return MathF.Atan2(f.Z, MathF.Sqrt(f.X * f.X + f.Y * f.Y));
            }
        }

        public void SetYawPitch(float yaw, float pitch)
        {
            var forward = YawPitchToForward(yaw, pitch);
            Orientation = CreateOrientationFromForward(forward, WorldUp);
        }

        public void LookAt(Vector3 target)
        {
            var dir = target - Position;
            // A target at or next to the camera gives no direction, so the orientation is kept as
            // it is.
            if (dir.LengthSquared() < 1e-12f) return;
            dir = Vector3.Normalize(dir);

            Orientation = CreateOrientationFromForward(dir, WorldUp);
        }

        // --- Direction vectors ---

        // Forward is +Y, right is +X and up is +Z, rotated by the camera's world orientation.
        public Vector3 Forward => Vector3.Normalize(Vector3.Transform(new Vector3(0, 1, 0), Orientation));
        public Vector3 Right => Vector3.Normalize(Vector3.Transform(new Vector3(1, 0, 0), Orientation));
        public Vector3 Up => Vector3.Normalize(Vector3.Transform(new Vector3(0, 0, 1), Orientation));

        public Matrix4x4 GetViewMatrix()
        {
            Vector3 right = Right;

            Vector3 forward = Forward;

            Vector3 up = Up;

            Vector3 pos = Position;

            // Rows of the inverse rotation, with position terms that move the camera to the
            // origin; view-space Y is depth, not -Z.
            return new Matrix4x4(
                right.X, forward.X, up.X, 0,
                right.Y, forward.Y, up.Y, 0,
                right.Z, forward.Z, up.Z, 0,
                -Vector3.Dot(right, pos), -Vector3.Dot(forward, pos), -Vector3.Dot(up, pos), 1
            );
        }

        // --- Helpers ---

        /// <summary>
        /// Builds an orientation quaternion from a forward direction (world-space).
        /// Keeps "worldUp" as a hint for roll (good for map-like navigation).
        /// </summary>
        public static Quaternion CreateOrientationFromForward(Vector3 forwardWorld, Vector3 worldUp)
        {
            // A zero-length forward falls back to the identity orientation rather than producing
            // NaN values.
            if (forwardWorld.LengthSquared() < 1e-12f) return Quaternion.Identity;
            forwardWorld = Vector3.Normalize(forwardWorld);

            // Build a basis with forward, right, up
            // If forward is nearly parallel to worldUp, choose a different hint.
            const float parallelThreshold = 0.99995f;
            // Crossing near-parallel vectors gives a near-zero right vector, so another up hint is
            // chosen. Straight up or down along Z falls back to X as the hint.
            if (MathF.Abs(Vector3.Dot(forwardWorld, worldUp)) > parallelThreshold)
                worldUp = MathF.Abs(forwardWorld.Z) < 0.9999999f ? Vector3.UnitZ : Vector3.UnitX;

            var right = Vector3.Normalize(Vector3.Cross(forwardWorld, worldUp));
            var up = Vector3.Normalize(Vector3.Cross(right, forwardWorld));

            // Rows map local X to right, local Y to forward and local Z to up, matching the
            // Forward, Right and Up properties.
            var m = new Matrix4x4(
                right.X, right.Y, right.Z, 0,
                forwardWorld.X, forwardWorld.Y, forwardWorld.Z, 0,
                up.X, up.Y, up.Z, 0,
                0, 0, 0, 1
            );

            return Quaternion.CreateFromRotationMatrix(m);
        }

        private static Vector3 YawPitchToForward(float yawRad, float pitchRad)
        {
            // Same convention as Yaw/Pitch getters above:
            // Yaw: 0 => -Y, pitch: + => up toward +Z
            float cp = (float)Math.Cos(pitchRad);
            float sp = (float)Math.Sin(pitchRad);
            float cy = (float)Math.Cos(yawRad);
            float sy = (float)Math.Sin(yawRad);

            // Forward vector where:
            // z = sin(pitch)
            // xy-plane component = [sin(yaw), -cos(yaw)] * cos(pitch)
            return Vector3.Normalize(new Vector3(sy * cp, -cy * cp, sp));
        }

        public static readonly Vector3 WorldUp = Vector3.UnitZ;
    }
}
