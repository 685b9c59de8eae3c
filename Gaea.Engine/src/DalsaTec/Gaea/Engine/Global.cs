using System;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Global random source.
/// </summary>
public static class Global
{
	/// <summary>
	/// Returns a random seed.
	/// </summary>
	public static int GetRandomSeed() => Random.NextInt(0, 10000);

	/// <summary>
	/// Shared random generator, seeded from the tick count.
	/// </summary>
	public static XorShift64Star Random = new XorShift64Star(Environment.TickCount / 1000);

	/// <summary>
	/// The current terrain's nodes by id.
	/// </summary>
	public static Dictionary<int, DalsaTec.Gaea.Engine.Fx.Node> GlobalNodes => NodeQueries.NodeMap;

	/// <summary>
	/// Steps of the running stratification (the node sets them right before the run) and the steps done so far.
	/// </summary>
	public static int PassTweaks, NodeID;
}
