/*
 * Stores position, rotation and scale and builds a world matrix from them on every read.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Core
{
    public sealed class Transform
    {
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;

        /// <summary>
        /// Applies scale, then rotation, then translation: with Scale 2 and Position (10,0,0),
        /// local (1,0,0) maps to (12,0,0).
        /// </summary>
        public Matrix4x4 WorldMatrix =>
            Matrix4x4.CreateScale(Scale) *
            Matrix4x4.CreateFromQuaternion(Rotation) *
            Matrix4x4.CreateTranslation(Position);
    }
}
