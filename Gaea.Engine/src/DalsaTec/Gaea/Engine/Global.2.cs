/*
 * Process-wide random source seeded from Environment.TickCount, so each run gets a different
 * sequence; GetRandomSeed draws new seeds from that shared generator.
 */
using System;

namespace DalsaTec.Gaea.Engine;

public static class Global
{
    public static int GetRandomSeed() => Random.NextInt(ResourceArrays.GetInt32(1), ResourceArrays.GetInt32(19));
    public static XorShift64Star Random = new(Environment.TickCount / ResourceArrays.GetInt32(3));
}
