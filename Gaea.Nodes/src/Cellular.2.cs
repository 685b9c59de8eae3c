/*
 * Builds a cellular noise heightfield from the node's parameters, optionally scales it by the
 * connected input, and commits the result. Each parameter is a plain backing field behind an
 * attributed property, and Build reads them all in one call, so edits take effect on the next
 * build.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Cellular")]
[Family("Extended")]
[Toolbox(NodeCategory.Primitives)]
[ShortCode("ll")]
[Classification(Classification.Default)]
[RequiresBaking]
public class Cellular : Node
{
	private float m_Anisotropy;

	private float m_Size = 0.25f;

	/// <summary>
	/// Density is an int, but its Parameter attribute states its default and range as floats (1, 0
	/// to 10).
	/// </summary>
	private int m_Density = 1;

	private float m_Jitter = 1f;

	private float m_MetricMorph = 1f;

	private DistanceMetric m_DistanceMetric = DistanceMetric.Euclidian_Chebyshev;

	private float m_CoordinateAxesJitter = 1f;

	private float m_CAJClustering = 1f;

	private DistanceFunction m_DistanceFunction;

	/// <summary>
	/// A random seed is drawn when the node is constructed, so each new node starts with its own
	/// pattern until Seed is set.
	/// </summary>
	private int m_Seed = Global.GetRandomSeed();

	[Parameter(0.25f, 0f, 1f)]
	public float Size
	{
		get
		{
			return m_Size;
		}
		set
		{
			m_Size = value;
		}
	}

	[Parameter(1f, 0f, 10f)]
	public int Density
	{
		get
		{
			return m_Density;
		}
		set
		{
			m_Density = value;
		}
	}

	[Parameter(1f, 0f, 1f)]
	public float Jitter
	{
		get
		{
			return m_Jitter;
		}
		set
		{
			m_Jitter = value;
		}
	}

	[Parameter(1f, 0f, 1f)]
	public float MetricMorph
	{
		get
		{
			return m_MetricMorph;
		}
		set
		{
			m_MetricMorph = value;
		}
	}

	[Parameter(Parameters.Dropdown, DistanceMetric.Euclidian_Chebyshev, 0f, 1f)]
	public DistanceMetric DistanceMetric
	{
		get
		{
			return m_DistanceMetric;
		}
		set
		{
			m_DistanceMetric = value;
		}
	}

	[Parameter(1f, 0f, 1f)]
	public float CoordinateAxesJitter
	{
		get
		{
			return m_CoordinateAxesJitter;
		}
		set
		{
			m_CoordinateAxesJitter = value;
		}
	}

	[Parameter(1f, 1f, 5f)]
	public float CAJClustering
	{
		get
		{
			return m_CAJClustering;
		}
		set
		{
			m_CAJClustering = value;
		}
	}

	[Parameter(0f, 0f, 1f)]
	public float Anisotropy
	{
		get
		{
			return m_Anisotropy;
		}
		set
		{
			m_Anisotropy = value;
		}
	}

	[Parameter(Parameters.Dropdown, DistanceFunction.Hash, 0f, 1f)]
	public DistanceFunction DistanceFunction
	{
		get
		{
			return m_DistanceFunction;
		}
		set
		{
			m_DistanceFunction = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return m_Seed;
		}
		set
		{
			m_Seed = value;
		}
	}

	public Cellular()
	{
		base.Name = StringTable.Get(9345);
	}

	internal override void Build()
	{
		// Only the X size of the context resolution is passed to the generator. The two enums are
		// passed as their underlying int values, so reordering their members changes which option
		// the generator receives.
		Map map = CellularNoise.Generate(base.context.Resolution.X, Size, Density, Jitter, (int)DistanceMetric, MetricMorph, CoordinateAxesJitter, CAJClustering, Anisotropy, (int)DistanceFunction, Seed);
		// The input is applied only when connected, which leaves the raw noise as the output
		// otherwise. For example, a noise value of 0.5 under an input value of 0.4 becomes 0.2.
		if (base.In.IsConnected)
		{
			map *= base.In;
		}
		Commit(map, true, true);
	}
}
