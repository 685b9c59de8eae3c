/*
 * Produces a mask by passing the node's input map and its texture parameters to
 * `Texture3D.Generate`, then commits the map that call fills in. The backing fields start at the
 * same defaults that the Parameter attributes declare.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using Texture3D = DalsaTec.Gaea.Engine.SyclFunctions.Texture3D;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.Template)]
[Family("Texture")]
[Name("Minerals")]
[Classification(Classification.AdvancedTexture)]
[Toolbox(NodeCategory.Templates)]
[ShortCode("min")]
public class Minerals : Node
{
	private float _offsetZ = 0.0f;
	private int _layers = 5;
	private float _size = 0.5f;
	private float _deformation = 0.25f;
	private float _correlation = 0.5f;
	private float _dispersion = 0.5f;
	private float _warp = 0.25f;
	/// <summary>
	/// Each new instance draws its own random seed from Global, so two fresh nodes give different
	/// patterns until the seed is set.
	/// </summary>
	private int _seed = Global.GetRandomSeed();

	public Minerals()
	{
		Name = "Minerals";
	}

	[Parameter(0.5f, 0, 2f)]
	public float Size
	{
		get => _size;
		set => _size = value;
	}

	[Parameter(5, 1, 30)]
	public int Layers
	{
		get => _layers;
		set => _layers = value;
	}

	[Parameter(0.25f, 0, 1.0f)]
	public float Deformation
	{
		get => _deformation;
		set => _deformation = value;
	}

	[Parameter(0.5f, 0, 1.0f)]
	public float Correlation
	{
		get => _correlation;
		set => _correlation = value;
	}

	[Parameter(0.5f, 0, 1.0f)]
	public float Dispersion
	{
		get => _dispersion;
		set => _dispersion = value;
	}

	[Parameter(0.25f, 0, 1.0f)]
	public float Warp
	{
		get => _warp;
		set => _warp = value;
	}

	[Parameter(0f, -1f, 1f)]
	public float OffsetZ
	{
		get => _offsetZ;
		set => _offsetZ = value;
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get => _seed;
		set => _seed = value;
	}

	internal override void Build()
	{
		// The output is marked as a mask before it is built and committed.
		RenderAsMask();
		// The input map and a default output are both passed by ref, and the output committed
		// below is whatever Generate writes into it.
		var input = In.AsMap()!;
		Map output = default;

		Texture3D.Generate(new Texture3D.Parameters
			{
				Size = Size,
				LayerCount = Layers,
				Deformation = Deformation,
				Correlation = Correlation,
				Dispersion = Dispersion,
				Warp = Warp,
				OffsetZ = OffsetZ,
				Seed = Seed,
				DisplayMode = Texture3D.DisplayMode.Height,
				SliceY = 0,
			},
			ref input,
			ref output
		);

		Commit(output);
	}
}
