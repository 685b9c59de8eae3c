/*
 * Carves a pond into the input map. It builds a warped, flattened hemisphere at X and Y, subtracts
 * it from a flat 0.5 level, erodes and warps that basin into a normalized water map, and subtracts
 * the water from the input. The gizmo stores Y flipped, and GetGizmoPosition flips it back.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Pond"), Family("Water"), Toolbox(NodeCategory.Simulate), Classification(Classification.Fixed), Accumulator(AccummulationType.Water), Gizmo(GizmoType._2DAnd3D)]
public class Pond : Node
{
	private float _scale = 1f;

	private float _depth = 0.3f;

	private float _spread = 0.4f;

	private float _warp = 0.4f;

	private float _x = 0.5f;

	private float _y = 0.5f;

	private int _seed = Global.GetRandomSeed();

	[Group("Lake Formation", GroupType.Visibility)]
	[Parameter(1f, 0f, 2f)]
	public float Scale
	{
		get
		{
			return _scale;
		}
		set
		{
			_scale = value;
		}
	}

	[Parameter(0.3f, 0f, 1f)]
	public float Depth
	{
		get
		{
			return _depth;
		}
		set
		{
			_depth = value;
		}
	}

	[Parameter(0.4f, 0f, 1f)]
	public float Spread
	{
		get
		{
			return _spread;
		}
		set
		{
			_spread = value;
		}
	}

	[Parameter(0.4f, 0f, 1f)]
	public float Warp
	{
		get
		{
			return _warp;
		}
		set
		{
			_warp = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float X
	{
		get
		{
			return _x;
		}
		set
		{
			_x = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Y
	{
		get
		{
			return _y;
		}
		set
		{
			_y = value;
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

	public Pond()
	{
		base.Name = "Pond";
		// Four extra ports are added after the default ones. Three are inputs and Bathymetry
		// renders as colour. Build reads only In.
		base.Ports.Add(new Port("Background", PortType.Mask)
		{
			RenderIntent = RenderIntent.Input
		});
		base.Ports.Add(new Port("Reserved", PortType.Mask)
		{
			RenderIntent = RenderIntent.Input
		});
		base.Ports.Add(new Port("Mask", PortType.Mask)
		{
			RenderIntent = RenderIntent.Input
		});
		base.Ports.Add(new Port("Bathymetry", PortType.Mask)
		{
			RenderIntent = RenderIntent.Color
		});
	}

	internal override void GizmoHit(Vector3 hit)
	{
		// hit.Y 0.25 is stored as Y 0.75.
		X = hit.X;
		Y = 1f - hit.Y;
	}

	internal override Vector3 GetGizmoPosition()
	{
		return new Vector3(X, 1f - Y, 0f);
	}

	internal override void Build()
	{
		int size = base.context.Resolution.X;
		RenderAsMask(false);
		// The centre is in pixels: with size 1024 and X 0.5 it sits at 512. The radius is 1020
		// times UnLerpPow(Scale).
		Map lake = Gradients.HemisphereFlattened(Map.Zero(size), (float)size * X, (float)size * Y, (float)(size - 4) * Map.UnLerpPow(Scale), Map.TightPow(Depth));
		lake = Warps.FractalWarp(lake, 93f, Warp, true, 0f, WarpNoiseType.Simplex, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.Horizontal, EdgeBehaviour.Wrap, Seed, null, 0f, 88f, 106f);
		Map level = new Map(base.context.Resolution, 1);
		// A single-channel map filled with 0.5 serves as the flat water level.
		level.Clear(new float[1] { 0.5f });
		// Where the lake is higher, the basin drops below 0.5.
		Map basin = level - lake;
		// Only the first map returned by Erosions.PE is used. Its second warp uses Seed + 2 so
		// that it gets a different seed from the first warp. The result is clamped and then
		// normalized.
		Map water = Map.Normalize(Map.Clamp(Warps.FractalWarp(Erosions.PE(basin, null, 0.02f, 0.07f, 0f, 1.5f, 0f, 0.02f, 1f, 2.5f, 1f, 81f, 0.006f, Spread, 0.01f, Seed, 0f, 0f, false)[0], 0.5f, Warp, true, 0f, WarpNoiseType.Perlin, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.Horizontal, EdgeBehaviour.Wrap, Seed + 2, null, 0f, 88f, 106f)));
		// The normalized water is subtracted from the input heights.
		Map result = base.In.GetMap() - water;
		Commit(result, true, true);
	}
}
