/*
 * Holds an object's position, rotation and scale. WorldMatrix applies scale, then rotation, then
 * translation, in row-vector order.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Core;

public sealed class Transform
{
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Scale = Vector3.One;

    public Matrix4x4 WorldMatrix
        => Matrix4x4.CreateScale(Scale)
         * Matrix4x4.CreateFromQuaternion(Rotation)
         * Matrix4x4.CreateTranslation(Position);
}
