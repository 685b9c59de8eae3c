/*
 * Result of a pick. RenderScene.RenderPick returns Id 0 on a miss, and depth 1 when the pixel
 * couldn't be read. Only the second constructor sets HasWorld; otherwise World is left at default.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public readonly struct PickHit
{
    public readonly uint Id;
    public readonly float Depth01;

    // Optional 3D world hit (only valid when HasWorld == true)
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
