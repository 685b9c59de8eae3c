/*
 * Renders a 3D cellular pattern from an input map and an optional gap map, producing a primary map
 * and a second named map. Build reads the node's properties and ports, while the static Cell3D
 * takes the same settings as arguments and returns both maps as a two-element array. Both pack an
 * identical parameter struct and call the same renderer. With NormalizeInput set, the input maps
 * are remapped by (x - 0.5) * 2, so 0 becomes -1, 0.5 becomes 0 and 1 becomes 1, before rendering.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System;

namespace DalsaTec.Gaea.Nodes;

[Name("Cellular3D")]
[Family("Extended")]
[Toolbox(NodeCategory.Primitives)]
[ShortCode("c3d")]
[Classification(Classification.Default)]
[RequiresBaking]
public class Cellular3D : Node
{
	/// <summary>
	/// These port name constants are not read anywhere in this class; the ports are looked up
	/// through StringTable entries and by index instead.
	/// </summary>
	private const string PORT_Hashmap = "Hashmap";

	private const string PORT_Gap = "Gap";

	private float m_Gap;

	private float m_Size = 0.1f;

	private float m_JitterX = 1f;

	private float m_JitterY = 1f;

	private float m_JitterZ = 1f;

	private float m_ScaleX = 1f;

	private float m_ScaleY = 1f;

	private float m_ScaleZ = 1f;

	private int m_Seed = Global.GetRandomSeed();

	private bool m_NormalizeInput;

	[Parameter(0.1f, 0.0001f, 0.5f)]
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

	[Parameter(0f, 0f, 0.5f)]
	[Curve(3f)]
	public float Gap
	{
		get
		{
			return m_Gap;
		}
		set
		{
			m_Gap = value;
		}
	}

	[Parameter(1f, 0f, 1f)]
	public float JitterX
	{
		get
		{
			return m_JitterX;
		}
		set
		{
			m_JitterX = value;
		}
	}

	[Parameter(1f, 0f, 1f)]
	public float JitterY
	{
		get
		{
			return m_JitterY;
		}
		set
		{
			m_JitterY = value;
		}
	}

	[Parameter(1f, 0f, 1f)]
	public float JitterZ
	{
		get
		{
			return m_JitterZ;
		}
		set
		{
			m_JitterZ = value;
		}
	}

	[Parameter(1f, 0.1f, 10f)]
	public float ScaleX
	{
		get
		{
			return m_ScaleX;
		}
		set
		{
			m_ScaleX = value;
		}
	}

	[Parameter(1f, 0.1f, 10f)]
	public float ScaleY
	{
		get
		{
			return m_ScaleY;
		}
		set
		{
			m_ScaleY = value;
		}
	}

	[Parameter(1f, 0.1f, 10f)]
	public float ScaleZ
	{
		get
		{
			return m_ScaleZ;
		}
		set
		{
			m_ScaleZ = value;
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

	[Parameter(false, 0f, 1f)]
	public bool NormalizeInput
	{
		get
		{
			return m_NormalizeInput;
		}
		set
		{
			m_NormalizeInput = value;
		}
	}

	/// <summary>
	/// Adds one extra output port and one extra input port, both with Mask intent, and sets Version
	/// to 3.
	/// </summary>
	public Cellular3D()
	{
		base.Name = StringTable.Get(9386);
		base.Ports.Add(new Port(StringTable.Get(9812), PortType.Out)
		{
			RenderIntent = RenderIntent.Mask
		});
		base.Ports.Add(new Port(StringTable.Get(9099), PortType.In)
		{
			RenderIntent = RenderIntent.Mask
		});
		base.Version = 3;
	}

	internal override void Build()
	{
		Map map;
		Map map2;
		if (NormalizeInput)
		{
			// Every lane of d holds 2 and every lane of h holds 0.5, so each lane of the lambda
			// below computes (x - 0.5) * 2.
			System.Numerics.Vector<float> d = new System.Numerics.Vector<float>(2f);
			System.Numerics.Vector<float> h = new System.Numerics.Vector<float>(0.5f);
			(map = ((Map)base.In)?.Copy())?.Process((System.Numerics.Vector<float> x) => (x - h) * d);
			if (map == null)
			{
				// With no input, a constant map from Constant.Run(false) is used. The
				// non-normalized branch passes an extra true argument instead.
				map = Engine.SyclFunctions.Constant.Run(false);
			}
			// The gap map is read from the second input port. A missing port or an unconnected
			// port both leave map2 null, and the renderer then receives null as the second map.
			Port gapPort = base.Ins[1];
			map2 = gapPort is null ? null : ((Map)gapPort)?.Copy();
			map2?.Process((System.Numerics.Vector<float> x) => (x - h) * d);
		}
		else
		{
			map = ((Map)base.In) ?? Engine.SyclFunctions.Constant.Run(false, true);
			Port gapPort = base.Ins[1];
			map2 = gapPort is null ? null : (Map)gapPort;
		}
		Engine.SyclFunctions.Cellular3D.Parameters input = default(Engine.SyclFunctions.Cellular3D.Parameters);
		input.Resolution = base.context.Resolution;
		// Size is turned into a frequency. For example, Size 0.1 gives 10, and the parameter range
		// 0.0001 to 0.5 maps to frequencies from 10000 down to 2.
		input.Frequency = 1f / Size;
		input.Gap = Gap;
		input.ScaleX = ScaleX;
		input.ScaleY = ScaleY;
		input.ScaleZ = ScaleZ;
		input.JitterX = JitterX;
		input.JitterY = JitterY;
		input.JitterZ = JitterZ;
		// The int seed is reinterpreted as unsigned, so a seed of -1 becomes 4294967295.
		input.Seed = (uint)Seed;
		// The renderer's offsets come from the session terrain's width and height, not from the
		// node's resolution.
		input.OffsetX = Session.Terrain.Width;
		input.OffsetY = Session.Terrain.Height;
		input.Export = 1;
		(Map, Map) maps = (map, map2);
		(Map, Map) result = default;
		Engine.SyclFunctions.Cellular3D.Render(input, ref maps, ref result);
		// The first rendered map is committed as the node's main output, and the second is
		// committed under a named output.
		var (element, element2) = result;
		Commit(element, true, true);
		Commit(StringTable.Get(12128), element2);
	}

	/// <summary>
	/// Unlike Build, Cell3D calls Process directly on the map and gapMap it receives, with no copy.
	/// The caller's maps therefore go through the remap when normalizeInput is true.
	/// </summary>
	internal static Map[] Cell3D(Resolution resolution, Map map, Map gapMap, float size = 0.1f, float gap = 0f, float jitterX = 1f, float jitterY = 1f, float jitterZ = 1f, float scaleX = 1f, float scaleY = 1f, float scaleZ = 1f, int seed = 0, bool normalizeInput = false)
	{
		if (normalizeInput)
		{
			System.Numerics.Vector<float> d = new System.Numerics.Vector<float>(2f);
			System.Numerics.Vector<float> h = new System.Numerics.Vector<float>(0.5f);
			map?.Process((System.Numerics.Vector<float> x) => (x - h) * d);
			if (map == null)
			{
				map = Engine.SyclFunctions.Constant.Run(false);
			}
			gapMap?.Process((System.Numerics.Vector<float> x) => (x - h) * d);
		}
		else if (map == null)
		{
			map = Engine.SyclFunctions.Constant.Run(false, true);
		}
		Engine.SyclFunctions.Cellular3D.Parameters input = default(Engine.SyclFunctions.Cellular3D.Parameters);
		input.Resolution = resolution;
		input.Frequency = 1f / size;
		input.Gap = gap;
		input.ScaleX = scaleX;
		input.ScaleY = scaleY;
		input.ScaleZ = scaleZ;
		input.JitterX = jitterX;
		input.JitterY = jitterY;
		input.JitterZ = jitterZ;
		input.Seed = (uint)seed;
		input.OffsetX = Session.Terrain.Width;
		input.OffsetY = Session.Terrain.Height;
		input.Export = 1;
		(Map, Map) maps = (map, gapMap);
		(Map, Map) result = default;
		Engine.SyclFunctions.Cellular3D.Render(input, ref maps, ref result);
		var (element, element2) = result;
		return new Map[2] { element, element2 };
	}
}
