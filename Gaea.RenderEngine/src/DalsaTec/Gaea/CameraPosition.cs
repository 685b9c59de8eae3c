/*
 * Mutable value type holding a distance, yaw, pitch and target point. As a struct it is copied on
 * every assignment, so changing a copy leaves the original as it was. The getters are readonly, so
 * reading them from readonly or in instances makes no defensive copy.
 */
using System.Numerics;

namespace DalsaTec.Gaea;

public struct CameraPosition
{
    private float _Distance;

    private float _Yaw;

    private float _Pitch;

    private Vector3 _Target;

    public float Distance
    {
        readonly get => _Distance;
        set => _Distance = value;
    }

    public float Yaw
    {
        readonly get => _Yaw;
        set => _Yaw = value;
    }

    public float Pitch
    {
        readonly get => _Pitch;
        set => _Pitch = value;
    }

    public Vector3 Target
    {
        readonly get => _Target;
        set => _Target = value;
    }

    public CameraPosition(float distance = 0, float yaw = 0, float pitch = 0, Vector3 target = default)
    {
        _Distance = distance;
        _Yaw = yaw;
        _Pitch = pitch;
        _Target = target;
    }
}
