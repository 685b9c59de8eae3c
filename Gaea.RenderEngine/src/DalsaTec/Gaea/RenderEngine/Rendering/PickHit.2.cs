/*
 * An immutable pick result: an object id and a depth value, plus a world position. The
 * two-argument constructor leaves World at its default, so World is meaningful only when HasWorld
 * is true.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public readonly struct PickHit
{
    public readonly uint Id;
    public readonly float Depth01;

    public readonly Vector3 World;
    public readonly bool HasWorld;

    public PickHit(uint id, float depth01)
    {
        Id = id;
        Depth01 = depth01;
        World = default;
        HasWorld = false;
    }

    public PickHit(uint id, float depth01, Vector3 world)
    {
        Id = id;
        Depth01 = depth01;
        World = world;
        HasWorld = true;
    }
}
