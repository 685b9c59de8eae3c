/*
 * Builds rock terrain height maps by chaining engine operations such as warps, terraces, distance
 * fields, noises and crater fields. Outcrops, OutcropsTypeA and Mounds follow one pattern: they
 * generate a small pool of shape maps, stamp randomly chosen shapes onto a cleared canvas at
 * random positions, scales, rotations and heights, and add that canvas to the input. Outcrops,
 * OutcropsTypeA, Mounds, RockSet and ScatterRocks each seed their own XorShift64Star from the seed
 * argument and draw from it in a fixed order, so equal inputs give equal maps, and adding or
 * removing one draw shifts every later one. Terraces repeats a terracing pass, feeding each pass's
 * output into the next while accumulating a deposits map. RockField layers noises, cells, Voronoi
 * and optional cracks and relief into one rock map, RockSet makes a batch of such rocks, and
 * ScatterRocks stamps them onto a fresh map.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
namespace DalsaTec.Gaea.Nodes.Core;

internal static class RockGenerators
{
	/// <summary>
	/// Returns a new map: the input plus stamped outcrop shapes, passed through Crumble and, when
	/// craters is set, two crater passes. Every intermediate map is disposed by the try/finally
	/// blocks, including when an exception is thrown.
	/// </summary>
	internal static Map Outcrops(Map input, OutcropType type = OutcropType.A, int variations = 3, float spacing = 0.1f, float density = 0.2f, float steepness = 0f, bool craters = true, int seed = 0, Float2 scaleRange = default(Float2), Float2 heightRange = default(Float2), 
		Float2 rotationRange = default(Float2))
	{
		// Pool of stamp shapes; the outer finally disposes every entry, whether the method returns
		// or throws.
		List<Map> shapes = new List<Map>();
		// One generator serves both shape building and stamping, so draws made while building
		// shapes change where stamps land for the same seed.
		XorShift64Star xorShift64Star = new XorShift64Star(seed);
		int x = input.Resolution.X;
		try
		{
			// There is no default case, so an unlisted type leaves shapes empty; shapes must be
			// non-empty whenever stampCount is positive, because stamps are then picked from it by
			// index.
			switch (type)
			{
			case OutcropType.A:
			{
				// The base hemisphere is built once and shared by all variants; variants differ
				// only through seed + variant and the generator draws inside the loop.
				using (Map hemisphere = Gradients.HemisphereFlattened(input.Resolution, x * oa.edt(2), x * oa.edt(2), (float)x * oa.edt(83), oa.edt(76)))
				{
					// Each pass adds exactly one shape to the pool.
					for (int variant = oa.edr(0); variant < variations; variant += oa.edr(1))
					{
						using Map warped = Warps.FractalWarp(hemisphere, oa.edt(82), oa.edt(2), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, xorShift64Star.__nf787c247ac9a7b959d7bee4a(oa.edr(1), oa.edr(5)), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), seed + variant, null, oa.edt(0), oa.edt(88), oa.edt(106));
						using Map terraced = Profiles.ComplexTerraces(warped, oa.edt(2), steepness, xorShift64Star.__nf787c247ac9a7b959d7bee4a(spacing, spacing * oa.edt(1)), oa.edt(19), oa.edr(0), oa.edr(13), seed + variant + oa.edr(3))[oa.edr(0)];
						using Map blurred = __n1a2c3890809be7ac33e95ffc.__na3daba0235437da6e8c925c0(terraced, oa.edt(120), oa.edt(5));
						// SquareEdgeFade is applied last, after the blur.
						shapes.Add(MaskTools.SquareEdgeFade(blurred, oa.edt(105)));
					}
				}
				break;
			}
			case OutcropType.B:
			{
				// Type B starts from a radial gradient turned into a distance field, and it ends
				// with an elliptical rather than a square edge fade.
				using (Map gradient = Gradients.RadialGradient(x, (float)x * oa.edt(2), (float)x * oa.edt(2), (float)x * oa.edt(114), oa.edt(5)))
				{
					for (int variant = oa.edr(0); variant < variations; variant += oa.edr(1))
					{
						using Map distance = __n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(Morph.DistanceRT(gradient, (DistanceRTStyle)oa.edr(0), oa.edr(3), oa.edt(264), oa.edt(0), oa.edt(0), oa.edt(2), oa.edt(0), oa.edr(0) != 0, oa.edr(0) != 0, seed + variant), oa.edt(96));
						using Map warped = Warps.FractalWarp(distance, oa.edt(82), oa.edt(265), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), seed + variant, null, oa.edt(0), oa.edt(88), oa.edt(106));
						using Map terraced = Profiles.ComplexTerraces(warped, oa.edt(2), steepness, xorShift64Star.__nf787c247ac9a7b959d7bee4a(spacing, spacing * oa.edt(1)), oa.edt(2), oa.edr(0), oa.edr(13), seed + variant + oa.edr(7))[oa.edr(0)];
						using Map blurred = __n1a2c3890809be7ac33e95ffc.__na3daba0235437da6e8c925c0(terraced, oa.edt(97), oa.edt(5));
						shapes.Add(MaskTools.EllipticalEdgeFade(blurred, oa.edt(105), oa.edt(76)));
					}
				}
				break;
			}
			case OutcropType.C:
			{
				// Type C multiplies a per-variant cellular map by this shared gradient, then
				// alternates warp, distance and warp before terracing and a median filter.
				using (Map gradient = Gradients.RadialGradient(x, (float)x * oa.edt(2), (float)x * oa.edt(2), (float)x * oa.edt(5), oa.edt(5)))
				{
					for (int variant = oa.edr(0); variant < variations; variant += oa.edr(1))
					{
						using Map cellMap = Cellular3D.Cell3D(input.Resolution, null, null, oa.edt(106), oa.edt(120), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), seed + variant, oa.edr(0) != 0)[oa.edr(0)];
						using Map warped = Warps.FractalWarp(cellMap * gradient, oa.edt(93), oa.edt(265), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), seed + oa.edr(81) + variant, null, oa.edt(0), oa.edt(88), oa.edt(106));
						using Map distance = Morph.DistanceRT(warped, (DistanceRTStyle)oa.edr(1), oa.edr(22), oa.edt(266), oa.edt(0), oa.edt(0), oa.edt(103), oa.edt(0), oa.edr(0) != 0, oa.edr(0) != 0, seed + variant);
						using Map rewarped = Warps.FractalWarp(distance, oa.edt(93), oa.edt(265), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), seed + variant, null, oa.edt(0), oa.edt(88), oa.edt(106));
						using Map terraced = Profiles.ComplexTerraces(rewarped, oa.edt(2), steepness, xorShift64Star.__nf787c247ac9a7b959d7bee4a(spacing, spacing * oa.edt(1)), oa.edt(2), oa.edr(0), oa.edr(13), seed + variant)[oa.edr(0)];
						using Map filtered = DalsaTec.Gaea.Engine.SyclFunctions.MedianFilter.ResolutionIndependent(terraced, oa.edr(1), (DalsaTec.Gaea.Engine.SyclFunctions.MedianFilter.MedianQuality)oa.edr(0), oa.edr(1) != 0);
						shapes.Add(MaskTools.SquareEdgeFade(filtered, oa.edt(114)));
					}
				}
				break;
			}
			case OutcropType.D:
			{
				// Type D builds two maps once for the whole loop: a gradient that shapes each
				// variant, and a cell map that only drives the slope blur inside the loop.
				using (Map gradient = Gradients.RadialGradient(x, (float)x * oa.edt(2), (float)x * oa.edt(2), (float)x * oa.edt(5), oa.edt(5)))
				using (Map cells = Cellular3D.Cell3D(input.Resolution, null, null, oa.edt(267), oa.edt(0), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), seed + oa.edr(82), oa.edr(0) != 0)[oa.edr(0)])
				{
					// This loop runs type C's chain with a second ComplexTerraces pass added.
					for (int variant = oa.edr(0); variant < variations; variant += oa.edr(1))
					{
						using Map cellMap = Cellular3D.Cell3D(input.Resolution, null, null, oa.edt(76), oa.edt(120), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), oa.edt(5), seed + variant, oa.edr(0) != 0)[oa.edr(0)];
						using Map warped = Warps.FractalWarp(cellMap * gradient, oa.edt(93), oa.edt(265), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), seed + oa.edr(81) + variant, null, oa.edt(0), oa.edt(88), oa.edt(106));
						using Map terraced = Profiles.ComplexTerraces(warped, oa.edt(2), steepness, xorShift64Star.__nf787c247ac9a7b959d7bee4a(spacing, spacing * oa.edt(1)), oa.edt(2), oa.edr(0), oa.edr(13), seed + variant)[oa.edr(0)];
						using Map distance = Morph.DistanceRT(terraced, (DistanceRTStyle)oa.edr(1), oa.edr(22), oa.edt(266), oa.edt(0), oa.edt(0), oa.edt(103), oa.edt(0), oa.edr(0) != 0, oa.edr(0) != 0, seed + variant);
						using Map rewarped = Warps.FractalWarp(distance, oa.edt(93), oa.edt(265), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), seed + variant, null, oa.edt(0), oa.edt(88), oa.edt(106));
						using Map reterraced = Profiles.ComplexTerraces(rewarped, oa.edt(2), steepness, xorShift64Star.__nf787c247ac9a7b959d7bee4a(spacing, spacing * oa.edt(1)), oa.edt(2), oa.edr(0), oa.edr(13), seed + variant)[oa.edr(0)];
						using Map filtered = DalsaTec.Gaea.Engine.SyclFunctions.MedianFilter.ResolutionIndependent(reterraced, oa.edr(1), (DalsaTec.Gaea.Engine.SyclFunctions.MedianFilter.MedianQuality)oa.edr(0), oa.edr(1) != 0);
						// The slope-blurred map returned by MapBlends.Hypotenuse is disposed at the end of this
						// block. The shape added below is built from filtered, not from that
						// combined map.
						using (MapBlends.Hypotenuse(filtered, SlopeBlurCore.Warp(filtered, cells, oa.edt(241), oa.edr(1), oa.edt(0), oa.edr(0) != 0, (SlopeQuality)oa.edr(1), (SlopeAntialiasing)oa.edr(0))))
						{
							// Only filtered is faded and kept; the Hypotenuse result in the using
							// block is disposed without being read.
							shapes.Add(MaskTools.SquareEdgeFade(filtered, oa.edt(114)));
						}
					}
				}
				break;
			}
			}
			// falloff is a constant factor computed once; each stamp multiplies its exponential
			// size curve by it before mapping the result into scaleRange.
			float falloff = oa.edt(5) / (MathF.Exp(oa.edt(139)) - oa.edt(5));
			// The cast truncates toward zero, so a density whose product is below one gives no
			// stamps.
			int stampCount = (int)(density * oa.edt(268));
			// The canvas is owned by this method and disposed in the finally below, even if
			// stamping or later steps throw.
			Map canvas = new Map(input.Resolution, oa.edr(1));
			try
			{
				// The canvas is cleared before stamping, so stamps are blended onto a known
				// starting value rather than onto whatever the new map holds.
				canvas.Clear(new float[oa.edr(1)]);
				for (int stampIndex = oa.edr(0); stampIndex < stampCount; stampIndex += oa.edr(1))
				{
					// The shape is chosen by an index drawn from the generator with shapes.Count
					// as its bound.
					Map stamp = shapes[xorShift64Star.__nf787c247ac9a7b959d7bee4a(shapes.Count)];
					float height = xorShift64Star.__nf787c247ac9a7b959d7bee4a(heightRange.X, heightRange.Y);
					// Draw order matters: height first, then scale, then position, then rotation.
					// Reordering these calls changes the output for every seed.
					float scale = xorShift64Star.__nf787c247ac9a7b959d7bee4a(scaleRange.X, scaleRange.Y);
					// The raw draw goes through an exponential curve scaled by falloff, so equal
					// steps in the draw give unequal steps in size.
					scale = (MathF.Exp(scale * oa.edt(81) + oa.edt(85)) - oa.edt(5)) * falloff;
					// The curved value is mapped linearly onto scaleRange. For example, with
					// scaleRange (0.2, 0.8) a curved value of 0.5 gives 0.2 + 0.6 × 0.5 = 0.5.
					scale = scaleRange.X + (scaleRange.Y - scaleRange.X) * scale;
					// Height is scaled by the same factor, so larger stamps are also taller.
					height *= scale;
					// The same scale is used on both axes, so stamps are never stretched. The
					// rotation is a drawn fraction of rotationRange times a fixed factor.
					Transformer.MultiTransform(stamp, canvas, new Vector2(xorShift64Star.__nf787c247ac9a7b959d7bee4a(), xorShift64Star.__nf787c247ac9a7b959d7bee4a()), new Vector2(scale), oa.edt(128) * xorShift64Star.__nf787c247ac9a7b959d7bee4a(rotationRange.X, rotationRange.Y), height, (Transformer.BlendMode)oa.edr(8), (Transformer.TransformQuality)oa.edr(1), null, oa.edr(1) != 0, (Transformer.AnchorPosition)oa.edr(1));
				}
				// The stamped canvas is added onto the input terrain; from here on result owns its
				// map, and the catch disposes it if a later step throws.
				Map result = input + canvas;
				try
				{
					using (Map copy = result.Copy())
					{
						// Crumble works on a copy and returns an array; one element of that array
						// becomes the new result.
						Map crumbled = Simulations.Crumble(copy, null, oa.edt(76), oa.edt(2), oa.edt(69), oa.edt(106), oa.edt(0), oa.edt(106), oa.edt(106), oa.edt(93), oa.edt(82))[oa.edr(0)];
						// Each replace-and-dispose step checks identity first. If an operation
						// returns the very map it was given, disposing it would destroy the new
						// result.
						if (!ReferenceEquals(result, crumbled))
						{
							result.Dispose();
						}
						result = crumbled;
					}
					// The two crater passes use different sizes and seeds, and each is merged into
					// the terrain with Hypotenuse.
					if (craters)
					{
						// Craterfield reads a copy of the current result, so the crater map is
						// built from the terrain as it stands after the previous step.
						using (Map copy = result.Copy())
						using (Map craterMap = Landscapes.Craterfield(copy, input.Resolution, oa.edt(93), oa.edt(74), oa.edt(161), oa.edt(0), oa.edt(0), seed))
						{
							Map combined = MapBlends.Hypotenuse(result, craterMap);
							if (!ReferenceEquals(result, combined))
							{
								result.Dispose();
							}
							result = combined;
						}
						using (Map copy = result.Copy())
						using (Map craterMap = Landscapes.Craterfield(copy, input.Resolution, oa.edt(107), oa.edt(82), oa.edt(161), oa.edt(0), oa.edt(0), seed + oa.edr(6)))
						{
							Map combined = MapBlends.Hypotenuse(result, craterMap);
							if (!ReferenceEquals(result, combined))
							{
								result.Dispose();
							}
							result = combined;
						}
					}
					// Only result escapes the method; canvas and the shape pool are still disposed
					// by the finally blocks after this return.
					return result;
				}
				catch
				{
					// The partly built result is disposed here before rethrowing, so a failed call
					// leaves no result map behind.
					result.Dispose();
					throw;
				}
			}
			finally
			{
				canvas.Dispose();
			}
		}
		finally
		{
			foreach (Map item in shapes)
			{
				item.Dispose();
			}
		}
	}

	/// <summary>
	/// Same pipeline as the type-A branch of Outcrops. Here the shapes are disposed only on the success
	/// path.
	/// </summary>
	internal static Map OutcropsTypeA(Map input, int variations = 3, float spacing = 0.1f, float density = 0.2f, float steepness = 0f, bool craters = true, int seed = 0, Float2 scaleRange = default(Float2), Float2 heightRange = default(Float2), Float2 rotationRange = default(Float2))
	{
		using Map map = Gradients.HemisphereFlattened(input.Resolution, (float)input.Resolution.X * oa.edt(2), (float)input.Resolution.X * oa.edt(2), (float)input.Resolution.X * oa.edt(83), oa.edt(76));
		// The shape pool and generator mirror Outcrops, and the generator draws happen in the same
		// order, so equal arguments stamp the same shapes at the same places.
		List<Map> shapes = new List<Map>();
		XorShift64Star xorShift64Star = new XorShift64Star(seed);
		for (int variant = oa.edr(0); variant < variations; variant += oa.edr(1))
		{
			using Map warped = Warps.FractalWarp(map, oa.edt(82), oa.edt(2), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, xorShift64Star.__nf787c247ac9a7b959d7bee4a(oa.edr(1), oa.edr(5)), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), seed + variant, null, oa.edt(0), oa.edt(88), oa.edt(106));
			using Map terraced = Profiles.ComplexTerraces(warped, oa.edt(2), steepness, xorShift64Star.__nf787c247ac9a7b959d7bee4a(spacing, spacing * oa.edt(1)), oa.edt(19), oa.edr(0), oa.edr(13), seed + variant + oa.edr(3))[oa.edr(0)];
			using Map blurred = __n1a2c3890809be7ac33e95ffc.__na3daba0235437da6e8c925c0(terraced, oa.edt(120), oa.edt(5));
			shapes.Add(MaskTools.SquareEdgeFade(blurred, oa.edt(105)));
		}
		Map canvas = new Map(input.Resolution, oa.edr(1));
		try
		{
			canvas.Clear(new float[oa.edr(1)]);
			float falloff = oa.edt(5) / (MathF.Exp(oa.edt(139)) - oa.edt(5));
			int stampCount = (int)(density * oa.edt(268));
			for (int stampIndex = oa.edr(0); stampIndex < stampCount; stampIndex += oa.edr(1))
			{
				// Unlike Outcrops, the index draw passes an explicit lower bound as well as
				// shapes.Count.
				Map stamp = shapes[xorShift64Star.__nf787c247ac9a7b959d7bee4a(oa.edr(0), shapes.Count)];
				float height = xorShift64Star.__nf787c247ac9a7b959d7bee4a(heightRange.X, heightRange.Y);
				float scale = xorShift64Star.__nf787c247ac9a7b959d7bee4a(scaleRange.X, scaleRange.Y);
				scale = (MathF.Exp(scale * oa.edt(81) + oa.edt(85)) - oa.edt(5)) * falloff;
				scale = scaleRange.X + (scaleRange.Y - scaleRange.X) * scale;
				height *= scale;
				Transformer.MultiTransform(stamp, canvas, new Vector2(xorShift64Star.__nf787c247ac9a7b959d7bee4a(), xorShift64Star.__nf787c247ac9a7b959d7bee4a()), new Vector2(scale), oa.edt(128) * xorShift64Star.__nf787c247ac9a7b959d7bee4a(rotationRange.X, rotationRange.Y), height, (Transformer.BlendMode)oa.edr(8), (Transformer.TransformQuality)oa.edr(1), null, oa.edr(1) != 0, (Transformer.AnchorPosition)oa.edr(1));
			}
			// From here on each step reassigns result directly, with no identity check and no
			// dispose of the map it replaces.
			Map result = input + canvas;
			// Crumble is given a copy of result, and one element of its returned array becomes the
			// new result.
			result = Simulations.Crumble(result.Copy(), null, oa.edt(76), oa.edt(2), oa.edt(69), oa.edt(106), oa.edt(0), oa.edt(106), oa.edt(106), oa.edt(93), oa.edt(82))[oa.edr(0)];
			if (craters)
			{
				result = MapBlends.Hypotenuse(result, Landscapes.Craterfield(result.Copy(), input.Resolution, oa.edt(93), oa.edt(74), oa.edt(161), oa.edt(0), oa.edt(0), seed));
				result = MapBlends.Hypotenuse(result, Landscapes.Craterfield(result.Copy(), input.Resolution, oa.edt(107), oa.edt(82), oa.edt(161), oa.edt(0), oa.edt(0), seed + oa.edr(6)));
			}
			// The shapes are disposed only after all stamping and crater steps have finished, just
			// before the return.
			shapes.ForEach(delegate(Map x)
			{
				x.Dispose();
			});
			return result;
		}
		finally
		{
			canvas.Dispose();
		}
	}

	/// <summary>
	/// Returns the input plus a canvas of warped, edge-faded radial mounds; radius sets the
	/// gradient size and warpScale bounds the warp strength drawn for each mound.
	/// </summary>
	internal static Map Mounds(Map input, int count = 6, float warpScale = 0.8f, float radius = 0.5f, int seed = 0)
	{
		int x = input.Resolution.X;
		using Map map = Gradients.RadialGradient(x, (float)x * oa.edt(2), (float)x * oa.edt(2), (float)x * radius, oa.edt(5));
		XorShift64Star xorShift64Star = new XorShift64Star(seed);
		List<Map> list = new List<Map>();
		// The number of shapes comes from count passed through
		// __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864, not from count itself.
		for (int i = oa.edr(0); i < __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(count); i += oa.edr(1))
		{
			// Each shape warps the shared gradient with a strength drawn from the generator,
			// bounded by warpScale and a value derived from it, and with its own seed (seed + i
			// plus an offset). It is then scaled by a constant and edge-faded.
			list.Add(MaskTools.SquareEdgeFade(Warps.FractalWarp(map, xorShift64Star.__nf787c247ac9a7b959d7bee4a(__nbadf7074c44790bd13a94527.__nf9c262a034f920a469cc5346(warpScale), warpScale), oa.edt(2), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(9), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), seed + i + oa.edr(3), null, oa.edt(0), oa.edt(88), oa.edt(106)) * oa.edt(71), oa.edt(105)));
		}
		Map canvas = new Map(input.Resolution, oa.edr(1));
		canvas.Clear(new float[oa.edr(1)]);
		float falloff = oa.edt(5) / (MathF.Exp(oa.edt(139)) - oa.edt(5));
		// The number of stamps grows with count, independently of how many distinct shapes were
		// made.
		for (int i = oa.edr(0); i < count * oa.edr(3); i += oa.edr(1))
		{
			// Stamps choose among the shapes at random, so some shapes may be used many times and
			// others not at all.
			Map stamp = list[xorShift64Star.__nf787c247ac9a7b959d7bee4a(oa.edr(0), list.Count)];
			float height = xorShift64Star.__nf787c247ac9a7b959d7bee4a(oa.edt(2), oa.edt(5));
			// The size draw is taken before position and rotation, so it follows the height draw
			// in the generator sequence.
			float scale = xorShift64Star.__nf787c247ac9a7b959d7bee4a();
			// Same exponential size curve as in Outcrops, but driven by a plain zero-to-one draw
			// instead of scaleRange.
			scale = (MathF.Exp(scale * oa.edt(82) * oa.edt(81) + oa.edt(85)) - oa.edt(5)) * falloff;
			// This maps the curved value onto a fixed size band instead of a caller-supplied
			// range.
			scale = oa.edt(105) + oa.edt(459) * scale;
			height *= scale;
			// Rotation is drawn between two constants rather than from a caller range, and the
			// blend mode differs from the one Outcrops uses.
			Transformer.MultiTransform(stamp, canvas, new Vector2(xorShift64Star.__nf787c247ac9a7b959d7bee4a(), xorShift64Star.__nf787c247ac9a7b959d7bee4a()), new Vector2(scale), oa.edt(128) * xorShift64Star.__nf787c247ac9a7b959d7bee4a(oa.edt(0), oa.edt(128)), height, (Transformer.BlendMode)oa.edr(2), (Transformer.TransformQuality)oa.edr(1), null, oa.edr(1) != 0, (Transformer.AnchorPosition)oa.edr(1));
		}
		// result is computed before canvas and the shapes are disposed, because it is derived from
		// canvas.
		Map result = input + canvas;
		canvas.Dispose();
		foreach (Map item in list)
		{
			item.Dispose();
		}
		return result;
	}

	/// <summary>
	/// Repeats a terracing pass iterations times and returns two maps: the final terraced height
	/// map and a deposits map accumulated across passes, minus MapBlends.Max of the final map and
	/// the untouched input.
	/// </summary>
	internal static Map[] Terraces(Map input, int iterations = 1, int steps = 10, float variation = 0.1f, float strength = 0.5f, float offset = 0f, float softness = 0.5f, int mode = 0, float detail = 0.15f, int seed = 0, bool craters = false, float craterScale = 0.45f)
	{
		// A copy of the caller's map is kept for the final deposit subtraction, because input is
		// reassigned on every pass.
		Map original = input.Copy();
		// deposits starts as its own copy, so it can be replaced and disposed freely inside the
		// loop.
		Map deposits = __nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(oa.edr(0) != 0).Copy();
		for (int iteration = oa.edr(0); iteration < iterations; iteration += oa.edr(1))
		{
			// The calls to __nf9c78c741e930feb7c47ced6 bracket each pass with messages built from
			// the pass number and the total iterations.
			__nf9c78c741e930feb7c47ced6.__n6b28732685055f7ed2b0a0d3($"{nv.edl(5425)}{iteration + oa.edr(1)}{nv.edl(5362)}{iterations}{nv.edl(5365)}");
			__nf9c78c741e930feb7c47ced6.__na6be674eff967b2d54b0ed19(nv.edl(34));
			using Map rangeCopy = input.Copy();
			// The value range is measured on a copy of the current input before terracing.
			__n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(rangeCopy, out float sourceMin, out float sourceMax);
			// Strength and variation are passed through
			// __n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba with fixed bounds. seed +
			// iteration gives each pass its own pattern.
			Map[] terraced = Profiles.Iterracions2(input, steps, __n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(strength, oa.edt(0), oa.edt(2)), offset, __n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(variation, oa.edt(0), oa.edt(82)), softness, mode, detail, oa.edr(13), seed + iteration);
			__n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(terraced[oa.edr(0)], out float resultMin, out float resultMax);
			// The terraced map's measured range and the input's range are both handed to
			// __ncff557f06abf793b715fb7e7 together with the terraced map.
			__n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(terraced[oa.edr(0)], resultMin, resultMax, sourceMin, sourceMax);
			__nf9c78c741e930feb7c47ced6.__n863ad881ffa776af148535f6($"{nv.edl(5425)}{iteration + oa.edr(1)}{nv.edl(5362)}{iterations}{nv.edl(5265)}");
			// With craters on, both returned maps get their own crater field blended in. Both
			// fields share the seed, and craterScale sets their size.
			if (craters)
			{
				__nf9c78c741e930feb7c47ced6.__n863ad881ffa776af148535f6(oa.edr(1));
				terraced[oa.edr(0)] = MapBlends.Hypotenuse(terraced[oa.edr(0)], Landscapes.Craterfield(terraced[oa.edr(0)].Copy(), input.Resolution, craterScale, oa.edt(82), oa.edt(460), oa.edt(0), oa.edt(0), seed + iteration));
				__nf9c78c741e930feb7c47ced6.__n863ad881ffa776af148535f6(oa.edr(1));
				terraced[oa.edr(1)] = MapBlends.Hypotenuse(terraced[oa.edr(1)], Landscapes.Craterfield(terraced[oa.edr(1)].Copy(), input.Resolution, craterScale, oa.edt(82), oa.edt(460), oa.edt(0), oa.edt(0), seed + iteration));
			}
			// Only passes after the starting one dispose the previous input. The caller's map is
			// never disposed here; later inputs are copies made by this method.
			Map previousInput = input;
			// The next pass works on a copy, so the terraced array's own element stays separate
			// from input.
			input = terraced[oa.edr(0)].Copy();
			if (iteration > oa.edr(0))
			{
				previousInput.Dispose();
			}
			Map previousDeposits = deposits;
			// Deposits combine across passes with Hypotenuse; the old map is disposed only if a
			// new instance came back.
			deposits = MapBlends.Hypotenuse(terraced[oa.edr(1)], deposits);
			if (!ReferenceEquals(previousDeposits, deposits))
			{
				previousDeposits.Dispose();
			}
			__nf9c78c741e930feb7c47ced6.__n863ad881ffa776af148535f6(oa.edr(1));
		}
		// Subtracting MapBlends.Max of the final terrain and the original input removes that
		// height from the accumulated deposits.
		deposits -= MapBlends.Max(input, original);
		original.Dispose();
		Map[] result = new Map[oa.edr(3)];
		result[oa.edr(0)] = input;
		result[oa.edr(1)] = deposits;
		return result;
	}

	/// <summary>
	/// Builds one rock-covered height map from layered noises. clusters raises the minimum rock
	/// size and noise scale and chooses the crack or blur treatment; relief chooses an optional
	/// slope-based finishing step.
	/// </summary>
	internal static Map RockField(int resolution, float density = 0.5f, float scale = 0.5f, float distortion = 0.7f, float size = 0.25f, float roughness = 0.5f, RockClusters clusters = RockClusters.Off, RockRelief relief = RockRelief.Off, float detail = 0.5f, int seed = 0)
	{
		// currentSeed is stepped after several stages, so successive stages draw on different
		// seeds derived from seed.
		int currentSeed = seed;
		float noiseScale = __n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(scale, oa.edt(97), oa.edt(69));
		float rockSize = size;
		// These cluster branches only raise rockSize and noiseScale, because MathF.Max never
		// lowers a value.
		if ((int)clusters == oa.edr(3))
		{
			rockSize = MathF.Max(rockSize, oa.edt(105));
			noiseScale = MathF.Max(noiseScale, oa.edt(106));
		}
		else if ((int)clusters == oa.edr(2))
		{
			rockSize = MathF.Max(rockSize, oa.edt(114));
			noiseScale = MathF.Max(noiseScale, oa.edt(2));
		}
		Map noise1 = Noises.Perlin(resolution, noiseScale, oa.edr(11), oa.edt(2), (PerlinNoiseType)oa.edr(0), currentSeed, (NoiseWarpType)oa.edr(3), oa.edt(71), oa.edt(2), oa.edr(11), oa.edt(5), oa.edt(5), oa.edt(0), oa.edt(0));
		currentSeed += oa.edr(1);
		Map noise2 = Noises.Perlin(resolution, noiseScale, oa.edr(11), oa.edt(2), (PerlinNoiseType)oa.edr(0), currentSeed, (NoiseWarpType)oa.edr(3), oa.edt(71), oa.edt(2), oa.edr(11), oa.edt(5), oa.edt(5), oa.edt(0), oa.edt(0));
		currentSeed += oa.edr(1);
		// The third layer uses a different Perlin type from the first two. The three layers are
		// folded together with Difference.
		Map noise3 = Noises.Perlin(resolution, noiseScale, oa.edr(11), oa.edt(2), (PerlinNoiseType)oa.edr(3), currentSeed, (NoiseWarpType)oa.edr(3), oa.edt(71), oa.edt(2), oa.edr(11), oa.edt(5), oa.edt(5), oa.edt(0), oa.edt(0));
		currentSeed += oa.edr(1);
		Map combinedNoise = MapBlends.Difference(MapBlends.Difference(noise1, noise2), noise3);
		// The cell map is built from the combined noise's raw array. Its radius-like argument
		// scales with the map width and has a floor set by MathF.Max, and its count argument is
		// derived from density.
		Map cells = __nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(new __n1721288e032b9ad7100122a4().__nc27bc89ffe5c8eab648145b2(combinedNoise.ToArray(), combinedNoise.Resolution.X, MathF.Max(oa.edt(5), __n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(oa.edt(5) - rockSize, oa.edt(97), oa.edt(4)) * oa.edt(91) * (float)combinedNoise.Resolution.X), (int)(oa.edt(118) * __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(density))));
		Map warped = Warps.FractalWarp(cells, oa.edt(253), oa.edt(71), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(1) != 0, oa.edr(21), (IterativeWarpMode)oa.edr(3), (EdgeBehaviour)oa.edr(1), currentSeed, null, oa.edt(0), oa.edt(88), detail);
		currentSeed += oa.edr(1);
		// The two maps are combined by two MapBlends helpers and then by MapBlends.Max, and the result is passed
		// through Recurve to reshape its profile.
		Map recurved = Profiles.Recurve(MapBlends.Max(MapBlends.Difference(combinedNoise, warped), MapBlends.Hypotenuse(combinedNoise, warped)), oa.edt(5), oa.edr(2), oa.edr(1) != 0, oa.edr(1) != 0, oa.edt(93));
		warped = Warps.FractalWarp(recurved, oa.edt(115), oa.edt(76), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(2), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(1) != 0, oa.edr(3), (IterativeWarpMode)oa.edr(0), (EdgeBehaviour)oa.edr(1), currentSeed, null, oa.edt(0), oa.edt(88), detail);
		// Voronoi cell density follows density through the same helper that Mounds uses for its
		// shape count.
		Map voronoi = Noises.Voronoi(resolution, __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(density), (VoronoiFunction)oa.edr(0), (VoronoiForm)oa.edr(6), oa.edt(2), oa.edr(3), oa.edt(83), oa.edt(93), oa.edr(11), currentSeed, oa.edt(0), oa.edt(0), oa.edt(5), oa.edt(5), detail);
		currentSeed += oa.edr(1);
		// Voronoi is passed through __ncff557f06abf793b715fb7e7 twice with different bounds, with
		// __na3daba0235437da6e8c925c0 between them, and is then warped by an amount set by
		// distortion.
		voronoi = __n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(voronoi, oa.edt(0), oa.edt(260));
		voronoi = __n1a2c3890809be7ac33e95ffc.__na3daba0235437da6e8c925c0(voronoi, oa.edt(106));
		voronoi = __n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(voronoi, oa.edt(0), oa.edt(461));
		voronoi = Warps.FractalWarp(voronoi, oa.edt(2), distortion * oa.edt(127), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(1), currentSeed, null, oa.edt(0), oa.edt(88), detail);
		Map rocks = MapBlends.Hypotenuse(warped, voronoi);
		// Subtracting and casting to uint turns this into one range test: enum values below the
		// lower bound wrap to very large unsigned numbers and fail the comparison.
		if ((uint)((int)clusters - oa.edr(1)) <= (uint)oa.edr(1))
		{
			Map cracks = Noises.Cracks(__nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(resolution), oa.edr(1), oa.edt(76), currentSeed + oa.edr(170), oa.edt(1), oa.edt(1), oa.edt(2), oa.edt(104), oa.edt(2), (CrackStyle)oa.edr(0), oa.edt(5));
			// One cluster value adds a second, finer crack layer before warping.
			if ((int)clusters == oa.edr(3))
			{
				cracks = MapBlends.Difference(cracks, Noises.Cracks(__nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(resolution), oa.edr(1), oa.edt(144), currentSeed + oa.edr(100), oa.edt(169), oa.edt(169), oa.edt(2), oa.edt(76), oa.edt(102), (CrackStyle)oa.edr(0), oa.edt(102)));
			}
			cracks = Warps.FractalWarp(cracks, oa.edt(107), oa.edt(106), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(1), currentSeed + oa.edr(171), null, oa.edt(0), oa.edt(88), oa.edt(106));
			cracks = Warps.FractalWarp(cracks, oa.edt(83), oa.edt(102), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(2), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(1), currentSeed + oa.edr(71), null, oa.edt(0), oa.edt(88), oa.edt(106));
			// The cracks are cut into the rocks and the result is then passed to
			// __ncff557f06abf793b715fb7e7.
			rocks = MapBlends.Subtract(rocks, cracks, oa.edt(204));
			__n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(rocks);
		}
		else if ((int)clusters == oa.edr(2))
		{
			rocks = __n1a2c3890809be7ac33e95ffc.__na3daba0235437da6e8c925c0(rocks, oa.edt(97), oa.edt(5));
		}
		// relief is shifted so that three successive enum values select cases 0, 1 and 2. Any
		// other value, including Off, leaves rocks as they are.
		switch ((int)relief - oa.edr(1))
		{
		case 0:
		{
			Map reliefWarp = Warps.FractalWarp(rocks, oa.edt(69), oa.edt(2), oa.edr(1) != 0, oa.edt(0), (WarpNoiseType)oa.edr(0), oa.edt(2), oa.edr(13), oa.edt(106), oa.edr(0) != 0, oa.edr(1), (IterativeWarpMode)oa.edr(1), (EdgeBehaviour)oa.edr(0), currentSeed, null, oa.edt(0), oa.edt(88), oa.edt(106));
			// Push shifts the rocks along a warped copy of themselves, and the pushed map is
			// combined with the original through Hypotenuse.
			rocks = MapBlends.Hypotenuse(rocks, __nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(SlopeBlurKernels.Push(rocks.ToArray(), reliefWarp.ToArray(), null, resolution, oa.edt(241), oa.edr(1), oa.edt(0), oa.edr(0) != 0, oa.edr(0), oa.edr(0), oa.edr(5))));
			break;
		}
		case 1:
			// Smear uses rocks both as the source and as the slope driver.
			rocks = __nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(SlopeBlurKernels.Smear(rocks.ToArray(), rocks.ToArray(), resolution, oa.edt(71), oa.edr(0), oa.edt(0), oa.edt(5), oa.edr(0) != 0, (SlopeBlurKernels.Window)oa.edr(0), oa.edr(0), oa.edr(5), oa.edr(1), oa.edr(0) != 0));
			break;
		case 2:
		{
			Map reliefMap = rocks.Copy();
			Map reliefNoise = Noises.Perlin(resolution, oa.edt(76), oa.edr(11), oa.edt(2), (PerlinNoiseType)oa.edr(0), currentSeed + oa.edr(72), (NoiseWarpType)oa.edr(3), oa.edt(71), oa.edt(2), oa.edr(11), oa.edt(5), oa.edt(5), oa.edt(0), oa.edt(0));
			// The blend mask comes from its own Perlin noise, so the pushed relief shows only in
			// parts of the map.
			Map blendMask = __n1a2c3890809be7ac33e95ffc.__ncfbc42d17fe8f83b51a5c9b4(Noises.Perlin(resolution, oa.edt(71), oa.edr(11), oa.edt(2), (PerlinNoiseType)oa.edr(0), currentSeed + oa.edr(113), (NoiseWarpType)oa.edr(3), oa.edt(71), oa.edt(2), oa.edr(11), oa.edt(5), oa.edt(5), oa.edt(0), oa.edt(0)));
			reliefMap = __nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(SlopeBlurKernels.Push(reliefMap.ToArray(), reliefNoise.ToArray(), null, resolution, oa.edt(462), oa.edr(1), oa.edt(0), oa.edr(0) != 0, oa.edr(1), oa.edr(0), oa.edr(9)));
			// Lerp blends the unpushed rocks and the pushed relief by the mask, giving relief that
			// changes across the map.
			reliefMap = MaskTools.Lerp(rocks, reliefMap, blendMask);
			rocks = reliefMap;
			break;
		}
		}
		return rocks;
	}

	/// <summary>
	/// Returns count separately seeded rocks, each edge-faded and resized. A count of zero gives an
	/// empty array.
	/// </summary>
	internal static Map[] RockSet(int resolution, int count, int seed = 0)
	{
		Map[] array = new Map[count];
		XorShift64Star xorShift64Star = new XorShift64Star(seed);
		for (int i = oa.edr(0); i < count; i += oa.edr(1))
		{
			// Each rock uses seed + i and a relief mode drawn from the generator, so rocks in a
			// set differ in both shape and finish.
			array[i] = MaskTools.SquareEdgeFade(RockField(resolution, oa.edt(2), oa.edt(114), oa.edt(105), oa.edt(76), oa.edt(2), (RockClusters)oa.edr(3), (RockRelief)xorShift64Star.__nf787c247ac9a7b959d7bee4a(oa.edr(0), oa.edr(5)), oa.edt(2), seed + i), oa.edt(114));
			Map unresized = array[i];
			// Resize may return the same instance; the identity check keeps a map that is still in
			// the array from being disposed.
			array[i] = Transformer.Resize(array[i], __nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(resolution), (Transformer.ResizeMethod)oa.edr(1));
			if (!ReferenceEquals(unresized, array[i]))
			{
				unresized.Dispose();
			}
		}
		return array;
	}

	/// <summary>
	/// Stamps count rocks at random positions, scales and rotations onto a fresh map. When rocks is
	/// supplied, variations is ignored.
	/// </summary>
	internal static Map ScatterRocks(int resolution, int variations, int count, Float2 scaleRange, int seed = 0, Map[] rocks = null)
	{
		// The generated set and the scatter generator share seed, which keeps the whole output
		// reproducible for one seed.
		Map[] array = rocks ?? RockSet(resolution, variations, seed);
		Map map = new Map(__nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(resolution), oa.edr(1));
		map.Clear(new float[oa.edr(1)]);
		XorShift64Star xorShift64Star = new XorShift64Star(seed);
		for (int i = oa.edr(0); i < count; i += oa.edr(1))
		{
			// The height argument scaleRange.X + (scaleRange.Y − scaleRange.X) equals
			// scaleRange.Y: with (0.3, 0.9) it gives 0.3 + 0.6 = 0.9, whatever scale was drawn.
			// The array must be non-empty if count is positive, because a rock is picked from it
			// by index.
			Transformer.MultiTransform(array[xorShift64Star.__nf787c247ac9a7b959d7bee4a(oa.edr(0), array.Length)], map, new Vector2(xorShift64Star.__nf787c247ac9a7b959d7bee4a(), xorShift64Star.__nf787c247ac9a7b959d7bee4a()), new Vector2(xorShift64Star.__nf787c247ac9a7b959d7bee4a(scaleRange.X, scaleRange.Y)), oa.edt(128) * xorShift64Star.__nf787c247ac9a7b959d7bee4a(), scaleRange.X + (scaleRange.Y - scaleRange.X), (Transformer.BlendMode)oa.edr(8), (Transformer.TransformQuality)oa.edr(3), null, oa.edr(1) != 0, (Transformer.AnchorPosition)oa.edr(1));
		}
		return map;
	}
}
