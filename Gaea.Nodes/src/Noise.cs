/*
 * Generates a noise map with the generator picked by NoiseType and can blend it into the connected
 * input. UpdateUI changes which parameters are visible for the chosen type. Build reads the input
 * once and produces the noise from RandomNoises, or from NoiseBlends.Micro for Micro. When an
 * input is present, it combines the two maps with BlendMode and saturates the result before
 * committing.
 */
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Basic"), Name("Noise"), ShortCode("kn"), Toolbox(NodeCategory.Terrain), Classification(Classification.Flexible), RequiresBaking]
public class Noise : Node
{
	private ConstantNoiseType _noiseType;

	private float _height = 1f;

	private float _density = 0.5f;

	private bool _relativeDensity;

	private PrimitiveBlendMode _blendMode;

	private int _seed = Global.GetRandomSeed();

	[Parameter(Parameters.Buttons, ConstantNoiseType.Random, 0f, 1f)]
	[IsPrime]
	public ConstantNoiseType NoiseType
	{
		get
		{
			return _noiseType;
		}
		set
		{
			_noiseType = value;
		}
	}

	[Parameter(1f, 0f, 1f)]
	public float Height
	{
		get
		{
			return _height;
		}
		set
		{
			_height = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	[Curve(3f)]
	public float Density
	{
		get
		{
			return _density;
		}
		set
		{
			_density = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool RelativeDensity
	{
		get
		{
			return _relativeDensity;
		}
		set
		{
			_relativeDensity = value;
		}
	}

	[Parameter(Parameters.Dropdown, PrimitiveBlendMode.Add, 0f, 1f)]
	public PrimitiveBlendMode BlendMode
	{
		get
		{
			return _blendMode;
		}
		set
		{
			_blendMode = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return _seed;
		}
		set
		{
			_seed = value;
		}
	}

	public Noise()
	{
		base.Name = "Noise";
	}

	internal override void UpdateUI()
	{
		// Height is listed as visible only for Fixed. Seed is visible for Fixed and Micro.
		// Relative Density is visible only for Fixed.
		base.VisibilityTable["Height"] = NoiseType == ConstantNoiseType.Fixed;
		Dictionary<string, bool> visibilityTable = base.VisibilityTable;
		ConstantNoiseType noiseType = NoiseType;
		visibilityTable["Seed"] = noiseType == ConstantNoiseType.Fixed || noiseType == ConstantNoiseType.Micro;
		base.VisibilityTable["Relative Density"] = NoiseType == ConstantNoiseType.Fixed;
	}

	internal override void Build()
	{
		// The null-conditional gives a null input when In itself is null as well as when it has no
		// map.
		Map input = base.In?.GetMap();
		// Micro warps and blends the input map itself, so it fails before any work is done when
		// there is no input.
		if (input == null && NoiseType == ConstantNoiseType.Micro)
		{
			throw ExHelper.NodeFailed("Input for noise type \"Micro\" cannot be null");
		}
		Map map = NoiseType switch
		{
			ConstantNoiseType.Random => RandomNoises.Random(base.context.Resolution, 0f, Height, Seed), 
			ConstantNoiseType.Perlin => RandomNoises.Perlin(base.context.Resolution, Height, Seed), 
			ConstantNoiseType.Gaussian => RandomNoises.Gaussian(base.context.Resolution, Seed, 0f, Height), 
			ConstantNoiseType.Fixed => RandomNoises.Fixed(base.context.Resolution, (int)(247f * Density), RelativeDensity, 0f, Height, Seed), 
			ConstantNoiseType.Micro => NoiseBlends.Micro(input, Warps.FractalWarp(input, 163f, Density * 81f, true, 0f, WarpNoiseType.Perlin, 0.5f, 2, 1f, false, 1, IterativeWarpMode.Horizontal, EdgeBehaviour.Wrap, Seed, null, 0f, 88f, 106f), Height), 
			_ => RandomNoises.Random(base.context.Resolution, 0f, Height, Seed), 
		};
		// Without an input, the raw noise is committed with no blending or saturation.
		if (input != null)
		{
			switch (BlendMode)
			{
			case PrimitiveBlendMode.Add:
				map += input;
				break;
			case PrimitiveBlendMode.Multiply:
				map *= input;
				break;
			case PrimitiveBlendMode.Subtract:
				// Subtract takes the noise away from the input, not the input from the noise. A
				// BlendMode value outside these three cases leaves the noise unchanged before
				// Saturate.
				map = input - map;
				break;
			}
			map = map.Saturate();
		}
		Commit(map, true, true);
	}
}
