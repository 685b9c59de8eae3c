/*
 * Builds a layered ice-floe pattern on top of a base height map. The second input is normalized,
 * optionally reversed and profiled, and both variants are fed as a pair into a 3D cellular render.
 * Its first output is recurved, modulated by that input, scaled by Thickness and added to the
 * base. Side outputs carry the floe layer itself and a second mask.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Snow")]
[Name("IceFloe")]
[Toolbox(NodeCategory.Waters)]
[Classification(Classification.Advanced)]
[ShortCode("if")]
public class IceFloe : Node
{
	private float shaper1 = 0.0f;

	private float shaper2 = 0.0f;

	private float size = 0.3f;

	private float density = 0.5f;

	private bool reverse = false;

	private bool reverse2 = false;

	private float layers = 0.5f;

	private float thickness = 0.5f;

	private int seed = Global.GetRandomSeed();
	[Parameter(0.3f, 0f, 1f)]
	public float Size
	{
		get
		{
			return size;
		}
		set
		{
			size = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Density
	{
		get
		{
			return density;
		}
		set
		{
			density = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Layers
	{
		get
		{
			return layers;
		}
		set
		{
			layers = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Thickness
	{
		get
		{
			return thickness;
		}
		set
		{
			thickness = value;
		}
	}

	[Parameter(0.0f, -1f, 1f)]
	public float Shaper1
	{
		get
		{
			return shaper1;
		}
		set
		{
			shaper1 = value;
		}
	}

	[Parameter(0.0f, -1f, 1f)]
	public float Shaper2
	{
		get
		{
			return shaper2;
		}
		set
		{
			shaper2 = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Reverse
	{
		get
		{
			return reverse;
		}
		set
		{
			reverse = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Reverse2
	{
		get
		{
			return reverse2;
		}
		set
		{
			reverse2 = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return seed;
		}
		set
		{
			seed = value;
		}
	}

	public IceFloe()
	{
		base.Name = "IceFloe";
		Ports.Add(new Port("Height", PortType.Any));
		Ports.Add(new Port("Height2", PortType.Float1));
		Ports.Add(new Port("Noise", PortType.Mask));
		Ports.Add(new Port("Noise2", PortType.Mask));
	}

	internal override void Build()
	{
		RenderAsMask(false);
		// The inputs are copied so that the normalizing, reversing and arithmetic below never
		// change the upstream maps.
		Map map = In.GetMap()?.Copy();
		Map noise2 = Ins[1].GetMap()?.Copy();
		Map mask2 = Ins[3].GetMap()?.Copy();
		if (map == null)
		{
			throw ExHelper.RequiredNotConnected("Noise");
		}
		if (noise2 == null)
		{
			throw ExHelper.RequiredNotConnected("Noise2");
		}
		Map src2 = noise2.Copy().Normalize();
		Map src = src2.Copy();
		// The two variants are reversed independently: src is reversed when Reverse is off, and
		// src2 when Reverse2 is on, so leaving both off gives one inverted copy and one plain
		// copy.
		if (!Reverse)
		{
			src = src.Reverse();
		}
		if (Reverse2)
		{
			src2 = src2.Reverse();
		}
		// BaseFrequency is 5 divided by the converted Size, so a larger converted Size gives a
		// lower frequency.
		// Fields set by position in the kernel's native layout.
		DalsaTec.Gaea.Engine.SyclFunctions.Cellular3D.Parameters paras = new DalsaTec.Gaea.Engine.SyclFunctions.Cellular3D.Parameters
		{
			GridResolution = context.Resolution,
			Frequency = 5f / ToUnit.PercentFromUnit(Size),
			Jitter = Density,
			Density = 5f,
			Smoothness = 5f,
			Amplitude = 91.999985f * Layers,
			Lacunarity = 5f,
			Gain = 5f,
			Offset = 5f,
			Seed = (uint)Seed,
			Threshold = Session.Terrain.Width,
			Contrast = Session.Terrain.Height,
			Octaves = 1
		};
		(Map, Map) inputs = (src.Profile(Shaper1), src2.Profile(Shaper2));
		(Map, Map) outputs = default;
		DalsaTec.Gaea.Engine.SyclFunctions.Cellular3D.Render(paras, ref inputs, ref outputs);
		Map item = outputs.Item1;
		item = Profiles.Recurve(item, 0.5f, 2, true, false, 0.1f);
		item *= noise2.Normalize(true);
		// Mask2 is committed before the Thickness scaling, so it comes from the unscaled floe
		// layer; without the third input, a zeroed two-channel map is published so that the output
		// still exists.
		if (mask2 != null)
		{
			Commit("Mask2", (mask2 / item.Normalize()).Clamp(0f, 1f));
		}
		else
		{
			Map extra2 = new Map(context.Resolution, 2);
			extra2.Clear(new float[2]);
			Commit("Mask2", extra2);
		}
		item *= Thickness * 92f;
		Commit(map + item);
		Commit("Mask", item);
	}
}
