/*
 * Exposes terrain simulations (flow, crumble, snow, thermal erosion and a pipe-model flow map)
 * that turn input height maps into result maps. Flow2, Snow and Thermal mostly pack their
 * arguments and delegate to an external simulation or erosion wrapper, then convert the wrapper's
 * output arrays back into maps. Crumble chains into Snow and then blends the result against the
 * source heights. CreateFlowMap runs its own iterative water simulation: it fills water,
 * alternates ComputeOutflow and UpdateWaterMap, then reduces the accumulated outflow to a speed
 * field. Progress from every path goes through Ev_E or the same static call.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

internal static class Simulations
{
	private const int LEFT = 0;
	private const int RIGHT = 1;
	private const int BOTTOM = 2;
	private const int TOP = 3;
	private const float TIME = 0.1f;

	/// <summary>
	/// Builds a parameter block from the map's resolution and the flow settings, and lets the
	/// engine's flow simulation write its output into result.
	/// </summary>
	internal static Map Flow2(Map map, Map precip, float FlowLength = 0.1f, float FlowVolume = 0.5f, int Seed = 0)
	{
		var pars = new Engine.SyclFunctions.Flow.Parameters
		{
			Resolution = map.Resolution,
			FlowLength = FlowLength,
			FlowVolume = FlowVolume,
			Seed = Seed
		};
		Map result = default;
		var inputs = (map, precip);
		// The height map and precipitation map travel together as one tuple passed by reference,
		// and result starts as default, so whatever the simulation assigns is what is returned.
		Engine.SyclFunctions.Flow.Simulation(pars, ref inputs, ref result);
		return result;
	}

	/// <summary>
	/// Returns two maps, the deposit map first and the thermal map second. Each user setting is
	/// remapped before use, and Coverage is subtracted from a constant first, so higher coverage
	/// feeds a smaller melt amount.
	/// </summary>
	internal static Map[] Crumble(Map hx, Map area, float Duration = 0.25f, float Strength = 0.5f, float Coverage = 0.75f, float Horizontal = 0.45f, float Vertical = 0f, float RockHardness = 0.45f, float Edge = 0.45f, float Downcutting = 0f, float Depth = 0.2f)
	{
		var meltAmount = global::__n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(global::oa.edt(5) - Coverage, global::oa.edt(0), global::oa.edt(123));
		var duration = global::__n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(Duration, global::oa.edt(97), global::oa.edt(69));
		var settle = global::__n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(Horizontal, global::oa.edt(5), global::oa.edt(81));
		var intensity = global::__n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(Strength, global::oa.edt(93), global::oa.edt(5));
		var rockHard = (int)global::__n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(RockHardness, global::oa.edt(175), global::oa.edt(176));
		var downcut = Downcutting * global::oa.edt(177) + duration * global::oa.edt(115);
		var edge = global::__n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(Edge, global::oa.edt(0), global::oa.edt(151));
		var depth = global::__n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(Depth, global::oa.edt(0), global::oa.edt(82));
		// Works on a copy so hx stays unchanged; hx is still needed later as the base for the
		// deposit blend.
		var heights = hx.Copy();
		if (Vertical != global::oa.edt(0))
		{
			heights = global::__n1a2c3890809be7ac33e95ffc.__na3daba0235437da6e8c925c0(heights, Vertical);
		}
		var edgeMask = new global::__nc55d9260207bf2000c506181(hx.Resolution);
		edgeMask.__nd6afa3aa8672972094608841(heights, global::oa.edr(48), global::oa.edr(48), edge, global::oa.edt(0));
		// Arguments land in Snow by position: area becomes the snow mask, the edge mask's field
		// becomes the melt mask, rockHard fills the Verticality slot and settle is used both
		// scaled as SettleThaw and unscaled as ModelScale. Only one of Snow's four outputs is
		// kept.
		var thermal = Snow(heights, duration, intensity, global::oa.edt(93) * settle, meltAmount, global::oa.edt(0), global::oa.edr(0) != 0, global::oa.edt(178), rockHard, global::oa.edt(179), global::oa.edt(180), settle, area, edgeMask.__nf6823f734d80bd05bb9d2b1f)[global::oa.edr(1)];
		if (downcut != global::oa.edt(0))
		{
			thermal = global::__n1a2c3890809be7ac33e95ffc.__na3daba0235437da6e8c925c0(thermal, downcut);
		}
		global::__n1a2c3890809be7ac33e95ffc.__ncfbc42d17fe8f83b51a5c9b4(thermal);
		// The deposit is hx minus a scaled thermal map, with depth as the blend amount, so it is
		// measured against the original heights and not against the vertically adjusted copy.
		var deposit = DalsaTec.Gaea.Nodes.Core.MapBlends.Subtract(hx, thermal * global::oa.edt(2), depth);
		return new Map[]
		{
			deposit,
			thermal
		};
	}

	/// <summary>
	/// Runs the snow erosion wrapper and returns four maps in this order: results, snow, hard mask,
	/// soft mask. The wrapper is created per call and its progress event is wired to Ev_E before
	/// any work starts.
	/// </summary>
	internal static Map[] Snow(Map map, float Duration = 0.25f, float Intensity = 0.25f, float SettleThaw = 0.25f, float Melt = 0f, float SnowLine = 0f, bool RealScale = true, float Scale = 5000f, float Verticality = 3200f, float Slipoff = 38f, float AdheredMass = 12f, float ModelScale = 5f, Map snowmap = null, Map meltmap = null)
	{
		var cppEvent = new CppEventS();
		var Erosion = new ErosionWrapperS(global::oa.edr(1));
		cppEvent.E += Ev_E;
		Erosion.SetEvent(cppEvent);
		int scale;
		var verticality = (int)Verticality;
		// With RealScale the project's terrain width and height replace both Scale and
		// Verticality, so those two arguments only matter when RealScale is false.
		if (RealScale)
		{
			scale = (int)ProjectSession.Terrain.Width;
			verticality = (int)ProjectSession.Terrain.Height;
		}
		else
		{
			scale = (int)Scale;
		}
		// A missing mask is replaced by a zero-filled array of the map's area, so the wrapper
		// always gets a buffer; the snowmap/meltmap null checks passed to SetVars tell it whether
		// the mask is real.
		var snowmask = snowmap is null ? new float[map.Resolution.Area] : snowmap.ToArray();
		var meltmask = meltmap is null ? new float[map.Resolution.Area] : meltmap.ToArray();
		Erosion.SetVars(map.Resolution.X, global::oa.edr(49), scale, ModelScale * global::oa.edu(9), global::oa.edu(10), Duration, Intensity, SettleThaw, Melt, SnowLine * verticality, global::oa.edu(0), global::oa.edu(0), global::oa.edu(0), global::oa.edu(0), global::oa.edr(1) != 0, global::oa.edu(5), global::oa.edu(3), Slipoff, ModelScale * global::oa.edu(9), AdheredMass, global::oa.edr(1) != 0, global::oa.edr(0) != 0, global::oa.edr(1), global::oa.edr(0) != 0, global::oa.edr(0), global::oa.edr(0) != 0, global::oa.edu(0), global::oa.edu(3), global::oa.edu(4), global::oa.edu(5), global::oa.edr(0) != 0, global::oa.edu(0), snowmap is not null, meltmap is not null, verticality, global::oa.edr(2));
		var mapArray = map.ToArray();
		// The height, snow and melt arrays go by reference, and the outputs are read from the
		// wrapper's fields afterwards, so SetVars must run before this call.
		Erosion.ErodeTerrain(ref mapArray, ref snowmask, ref meltmask, global::oa.edr(0) != 0);
		return new Map[]
		{
			global::__nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(Erosion.results),
			global::__nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(Erosion.snow),
			global::__nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(Erosion.hardmask),
			global::__nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(Erosion.softmask)
		};
	}

	/// <summary>
	/// Receives progress as a double from the erosion wrappers and passes it on as a float.
	/// </summary>
	private static void Ev_E(double progress)
	{
		global::__nf9c78c741e930feb7c47ced6.__n863ad881ffa776af148535f6((float)progress);
	}

	/// <summary>
	/// Cuts flow channels into h: it simulates a flow map, rescales it by the area setting, and
	/// subtracts it from the heights weighted by influence. Quality picks a working resolution;
	/// quality values without a case fall back to the input's own width.
	/// </summary>
	private static Map Anastomosis(Map h, float impact = 0.15f, float area = 0.03f, float influence = 0.25f, int downcutting = 25, bool oriented = false, int quality = 2)
	{
		var originalSize = h.Resolution.X;
		var rain = impact * global::oa.edt(91);
		var strength = area * global::oa.edt(160);
		influence *= global::oa.edt(2);
		int size;
		// Only the listed quality values change the size; any other value keeps originalSize, so
		// no resize happens.
		switch (quality)
		{
		case 0:
			size = global::oa.edr(29);
			break;
		case 1:
			size = global::oa.edr(18);
			break;
		case 2:
			size = global::oa.edr(30);
			break;
		default:
			size = originalSize;
			break;
		}
		// Low quality values simulate on a resized copy of the height map; otherwise h is used
		// directly, which assumes a square map because size stands for both sides.
		var input = (quality < global::oa.edr(2)) ? Transformer.Resize(h, global::__nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(size)) : h;
		var map = CreateFlowMap(size, size, downcutting, in input, rain, oriented);
		map = global::__n1a2c3890809be7ac33e95ffc.__ncfbc42d17fe8f83b51a5c9b4(map);
		map = global::__n1a2c3890809be7ac33e95ffc.__na3daba0235437da6e8c925c0(map, strength);
		// The flow map is brought back to the original size, and input is reset to a copy of h, so
		// the final subtraction runs at full resolution against unresized heights.
		if (quality < global::oa.edr(2))
		{
			map = Transformer.Resize(map, global::__nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(originalSize));
			input = h.Copy();
		}
		var result = DalsaTec.Gaea.Nodes.Core.MapBlends.Subtract(input, map, influence * global::oa.edt(71));
		return result;
	}

	/// <summary>
	/// Runs a pipe-style water simulation for m_iterations steps over heights and returns a single
	/// speed map of the same size. With zero or negative iterations the loop is skipped and the
	/// speed is computed from the cleared outflow.
	/// </summary>
	internal static Map CreateFlowMap(int height, int width, int m_iterations, in Map heights, float rain = 0.0001f, bool oriented = false)
	{
		var waterMap = new Map(new Resolution(width, height), global::oa.edr(1));
		var outFlow = new Map(new Resolution(width, height), global::oa.edr(5));
		waterMap.Clear(new float[global::oa.edr(1)]);
		outFlow.Clear(new float[global::oa.edr(1)]);
		// Every cell starts with the same water depth, because the map was just cleared and
		// FillWaterMap adds rain to each cell.
		FillWaterMap(rain, waterMap);
		// Order matters: each step's outflow uses the current water levels, and the water update
		// then moves that outflow. Progress is reported as the fraction of completed iterations.
		for (var iterations = global::oa.edr(0); iterations < m_iterations; iterations += global::oa.edr(1))
		{
			ComputeOutflow(waterMap, outFlow, heights, width, height);
			UpdateWaterMap(waterMap, outFlow, width, height);
			global::__nf9c78c741e930feb7c47ced6.__n863ad881ffa776af148535f6(iterations / (float)m_iterations);
		}
		var map = new Map(new Resolution(width, height), global::oa.edr(1));
		map.Clear(new float[global::oa.edr(1)]);
		// Only the final outflow is turned into speed; the water levels themselves are discarded.
		CalculateVelocityField(map, outFlow, width, height, oriented);
		return map;
	}

	/// <summary>
	/// Adds amount to every cell using vector arithmetic over the map's data.
	/// </summary>
	private static void FillWaterMap(float amount, Map waterMap)
	{
		var vector = new Vector<float>(amount);
		waterMap.Process((Func<Vector<float>, Vector<float>>)((Vector<float> x) => x + vector));
	}

	/// <summary>
	/// Updates the four directional outflow channels of each cell from the difference in
	/// water-plus-terrain height to its neighbours. Each cell writes only its own outflow and reads
	/// water and terrain from neighbours, so rows can run in parallel without conflicts.
	/// </summary>
	private static void ComputeOutflow(Map waterMap, Map outFlow, Map heightMap, int width, int height)
	{
		// Below a minimum area the outflow is left untouched, so the following water update just
		// redistributes any existing flow.
		if (heightMap.Resolution.Area < global::oa.edr(49))
		{
			return;
		}
		Parallel.For(global::oa.edr(0), height, delegate(int y)
		{
			for (var i = global::oa.edr(0); i < width; i += global::oa.edr(1))
			{
				// Neighbour indices are clamped at the borders to the cell itself, so a border
				// direction sees a height difference of zero.
				var leftX = ((i == 0) ? global::oa.edr(0) : (i - global::oa.edr(1)));
				var rightX = ((i == width - global::oa.edr(1)) ? (width - global::oa.edr(1)) : (i + global::oa.edr(1)));
				var topY = ((y == 0) ? global::oa.edr(0) : (y - global::oa.edr(1)));
				var bottomY = ((y == height - global::oa.edr(1)) ? (height - global::oa.edr(1)) : (y + global::oa.edr(1)));
				var water = waterMap[i, y];
				var waterLeft = waterMap[leftX, y];
				var waterRight = waterMap[rightX, y];
				var waterTop = waterMap[i, topY];
				var waterBottom = waterMap[i, bottomY];
				var terrain = heightMap[i, y];
				var terrainLeft = heightMap[leftX, y];
				var terrainRight = heightMap[rightX, y];
				var terrainTop = heightMap[i, topY];
				var terrainBottom = heightMap[i, bottomY];
				// The difference is total surface height, not terrain alone. For example, water 2
				// on terrain 5 next to water 1 on terrain 4 gives 7 minus 5, so 2.
				var diffLeft = water + terrain - (waterLeft + terrainLeft);
				var diffRight = water + terrain - (waterRight + terrainRight);
				var diffTop = water + terrain - (waterTop + terrainTop);
				var diffBottom = water + terrain - (waterBottom + terrainBottom);
				// Outflow builds on the previous step's value in the same direction and can never
				// be negative, so flow toward a higher surface shrinks until it reaches zero.
				var flowLeft = global::System.MathF.Max(global::oa.edt(0), outFlow[global::oa.edr(0), i, y] + diffLeft);
				var flowRight = global::System.MathF.Max(global::oa.edt(0), outFlow[global::oa.edr(1), i, y] + diffRight);
				var flowTop = global::System.MathF.Max(global::oa.edt(0), outFlow[global::oa.edr(3), i, y] + diffTop);
				var flowBottom = global::System.MathF.Max(global::oa.edt(0), outFlow[global::oa.edr(2), i, y] + diffBottom);
				var total = flowLeft + flowRight + flowTop + flowBottom;
				if (total > global::oa.edt(0))
				{
					// The flows are scaled against the water present and the factor is clamped to
					// a range, which limits how much water a cell can send out in one step.
					var scale = water / (total * global::oa.edt(93));
					if (scale > global::oa.edt(5))
					{
						scale = global::oa.edt(5);
					}
					if (scale < global::oa.edt(0))
					{
						scale = global::oa.edt(0);
					}
					outFlow[global::oa.edr(0), i, y] = flowLeft * scale;
					outFlow[global::oa.edr(1), i, y] = flowRight * scale;
					outFlow[global::oa.edr(3), i, y] = flowTop * scale;
					outFlow[global::oa.edr(2), i, y] = flowBottom * scale;
				}
				else
				{
					// With no positive flow in any direction all four channels are reset to zero.
					outFlow[global::oa.edr(0), i, y] = global::oa.edt(0);
					outFlow[global::oa.edr(1), i, y] = global::oa.edt(0);
					outFlow[global::oa.edr(3), i, y] = global::oa.edt(0);
					outFlow[global::oa.edr(2), i, y] = global::oa.edt(0);
				}
			}
		});
	}

	/// <summary>
	/// Moves water according to the outflow: each cell loses its own four outflows and gains the
	/// matching opposite channel of each neighbour. Only waterMap is written, so rows can run in
	/// parallel.
	/// </summary>
	private static void UpdateWaterMap(Map waterMap, Map outFlow, int width, int height)
	{
		Parallel.For(global::oa.edr(0), height, delegate(int y)
		{
			for (var i = global::oa.edr(0); i < width; i += global::oa.edr(1))
			{
				var outgoing = outFlow[global::oa.edr(0), i, y] + outFlow[global::oa.edr(1), i, y] + outFlow[global::oa.edr(3), i, y] + outFlow[global::oa.edr(2), i, y];
				var incoming = global::oa.edt(0);
				// The channel that holds a cell's flowRight is read from the left neighbour as
				// incoming, and the pairing is the same for the other sides. Beyond the grid,
				// incoming is zero while outflow toward the border still leaves, so water can
				// drain off the edges.
				incoming += ((i == 0) ? global::oa.edt(0) : outFlow[global::oa.edr(1), i - global::oa.edr(1), y]);
				incoming += ((i == width - global::oa.edr(1)) ? global::oa.edt(0) : outFlow[global::oa.edr(0), i + global::oa.edr(1), y]);
				incoming += ((y == 0) ? global::oa.edt(0) : outFlow[global::oa.edr(2), i, y - global::oa.edr(1)]);
				incoming += ((y == height - global::oa.edr(1)) ? global::oa.edt(0) : outFlow[global::oa.edr(3), i, y + global::oa.edr(1)]);
				// The net change is scaled and the level is kept at zero or above.
				var level = waterMap[i, y] + (incoming - outgoing) * global::oa.edt(93);
				if (level < global::oa.edt(0))
				{
					level = global::oa.edt(0);
				}
				waterMap[i, y] = level;
			}
		});
	}

	/// <summary>
	/// Turns net flow through each cell into a speed: the net transfer across the left and right
	/// faces makes the horizontal part, top and bottom make the vertical part, and the length of
	/// that vector is stored.
	/// </summary>
	private static void CalculateVelocityField(Map velocityMap, Map outFlow, int width, int height, bool oriented = false)
	{
		Parallel.For(global::oa.edr(0), height, delegate(int y)
		{
			for (var i = global::oa.edr(0); i < width; i += global::oa.edr(1))
			{
				// Each face's value is the flow coming in from the neighbour minus the flow going
				// out toward it; faces on the border count as zero.
				var left = (i == 0) ? global::oa.edt(0) : outFlow[global::oa.edr(1), i - global::oa.edr(1), y] - outFlow[global::oa.edr(0), i, y];
				var right = (i == width - global::oa.edr(1)) ? global::oa.edt(0) : outFlow[global::oa.edr(1), i, y] - outFlow[global::oa.edr(0), i + global::oa.edr(1), y];
				var bottom = (y == height - global::oa.edr(1)) ? global::oa.edt(0) : outFlow[global::oa.edr(3), i, y + global::oa.edr(1)] - outFlow[global::oa.edr(2), i, y];
				var top = (y == 0) ? global::oa.edt(0) : outFlow[global::oa.edr(3), i, y] - outFlow[global::oa.edr(2), i, y - global::oa.edr(1)];
				var velocityX = (left + right) * global::oa.edt(2);
				var velocityY = (top + bottom) * global::oa.edt(2);
				// When oriented, the result is written transposed, swapping the two axes of the
				// output.
				if (oriented)
				{
					velocityMap[y, i] = global::System.MathF.Sqrt(velocityX * velocityX + velocityY * velocityY);
				}
				else
				{
					velocityMap[i, y] = global::System.MathF.Sqrt(velocityX * velocityX + velocityY * velocityY);
				}
			}
		});
	}

	/// <summary>
	/// Runs the thermal erosion wrapper and returns three maps: results, deposit and wear. Most of
	/// the locals below are fixed settings; only the named arguments vary the run.
	/// </summary>
	internal static Map[] Thermal(Map map, Map areaMap, Map removalMap, float duration, float strength, float anisotropy, float angle, float settling, float sedimentRemoval, bool realScale, int featureScale, int terrainScale, int verticality, int seed)
	{
		var cppEvent = new CppEvent();
		var erosionWrapper = new ErosionWrapper();
		erosionWrapper.SetEvent(cppEvent);
		cppEvent.E += Ev_E;
		var erosionWrapper2 = erosionWrapper;
		var res = map.Resolution.X;
		var level = global::oa.edr(0);
		double terrain = terrainScale;
		double feature = featureScale;
		double time = duration;
		var pipe = global::oa.edu(5);
		var rhoScale = global::oa.edu(0);
		double breccia = global::oa.edu(0);
		var hardness = global::oa.edu(0);
		var sierra = global::oa.edu(0);
		var rock = global::oa.edr(1);
		double erosionStrength = strength;
		var peR = global::oa.edu(1);
		double pSed = angle;
		// featureScale is used twice, both as the feature size and as the runoff influence.
		double runoffInfluence = featureScale;
		double prec = global::oa.edu(0);
		var multi = global::oa.edr(1);
		var rain = global::oa.edr(0);
		double removal = sedimentRemoval;
		var stabiliy = global::oa.edr(0) != 0;
		var rockVis = global::oa.edu(0);
		var material = global::oa.edu(3);
		var friction = global::oa.edu(4);
		var chute = global::oa.edu(5);
		var forceScale = global::oa.edr(0) != 0;
		var userMat = global::oa.edu(11);
		double angleInfluence = anisotropy;
		double incommingTalus = settling;
		var shadow = global::oa.edr(0) != 0;
		var rockBlending = global::oa.edu(0);
		double talusHeightScale = verticality;
		// SetVars takes its settings purely by position, so the order of these arguments must
		// match the wrapper's expected order.
		erosionWrapper2.SetVars(res, level, terrain, feature, time, pipe, rhoScale, breccia, hardness, sierra, rock != 0, erosionStrength, peR, pSed, runoffInfluence, prec, multi != 0, rain != 0, global::oa.edr(1), global::oa.edr(1) != 0, global::oa.edr(1), removal, stabiliy, rockVis, material, friction, chute, forceScale, userMat, angleInfluence, incommingTalus, shadow, rockBlending, talusHeightScale);
		var mapArray = map.ToArray();
		// The area and removal masks are optional; a null area mask stays null and is passed to
		// the wrapper as is.
		var areaMask = areaMap?.ToArray();
		var removalMask = removalMap?.ToArray();
		if (areaMask != null)
		{
			areaMask = global::__n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(areaMask, global::oa.edt(0), global::oa.edt(5));
		}
		// A supplied removal mask is rescaled to a range; without one, a generated map's data is
		// used so the wrapper always receives a removal buffer.
		if (removalMask != null)
		{
			removalMask = global::__n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(removalMask, global::oa.edt(0), global::oa.edt(5));
		}
		else
		{
			removalMask = global::__nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(global::oa.edr(0) != 0).ToArray();
		}
		// Outputs are read from the wrapper's fields after this call, so the return below depends
		// on it having run.
		erosionWrapper2.ErodeTerrain(ref mapArray, ref areaMask, ref removalMask, global::oa.edr(0) != 0);
		return new Map[]
		{
			global::__nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(erosionWrapper2.results),
			global::__nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(erosionWrapper2.deposit),
			global::__nd82b54c24d40aa09bdf5c4a5.__n017d47e073d259a479e3b242(erosionWrapper2.wear)
		};
	}
}
