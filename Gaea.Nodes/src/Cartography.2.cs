/*
 * Renders a heightmap as a colored map. The main input is contoured and colored through a land
 * palette or a connected Colorize gradient, and can be eroded with color transport. When Ins[1] is
 * connected, a separately colored water layer is blended in through a thresholded water mask.
 * Contour lines, water contour lines, the water boundary and a grid are summed into one inverted
 * line mask, which is committed on named ports and overlaid on the color. GetGradientData supplies
 * the optional gradient overrides from Ins[2] and Ins[3].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Nodes.V3;
namespace DalsaTec.Gaea.Nodes;

[Name("Cartography")]
[Family("Render")]
[Toolbox(NodeCategory.Extra)]
[Classification(Classification.Output)]
[ShortCode("crt")]
public class Cartography : Node
{
	private float accuracy;

	[Group("Map Style")]
	[Parameter(0.3f, 0f, 1f)]
	public float Accuracy
	{
		get
		{
			return accuracy;
		}
		set
		{
			accuracy = value;
		}
	}

	private MapGradientStyle gradientStyle;

	[Parameter(Parameters.Buttons, MapGradientStyle.Smooth, 0f, 1f)]
	public MapGradientStyle GradientStyle
	{
		get
		{
			return gradientStyle;
		}
		set
		{
			gradientStyle = value;
		}
	}

	private bool equalizeGradient;

	[Parameter(true, 0f, 1f)]
	public bool EqualizeGradient
	{
		get
		{
			return equalizeGradient;
		}
		set
		{
			equalizeGradient = value;
		}
	}

	private bool reverse;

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

	private bool erode;

	[Parameter(false, 0f, 1f)]
	public bool Erode
	{
		get
		{
			return erode;
		}
		set
		{
			erode = value;
		}
	}

	private CartographyLandPalette landPalette;

	[Group("Land")]
	[Parameter(Parameters.Dropdown, CartographyLandPalette.Minimal, 0f, 1f)]
	public CartographyLandPalette LandPalette
	{
		get
		{
			return landPalette;
		}
		set
		{
			landPalette = value;
		}
	}

	private int landContours;

	[Parameter(5f, 3f, 50f)]
	public int LandContours
	{
		get
		{
			return landContours;
		}
		set
		{
			landContours = value;
		}
	}

	private Float2 landContourIntensity;

	/// <summary>
	/// Build passes Y in the argument slot the Contours node fills with LineIntensity, and X in its
	/// SubIntensity slot.
	/// </summary>
	[Parameter(0.4f, 1f, 0f, 1f)]
	public Float2 LandContourIntenstity
	{
		get
		{
			return landContourIntensity;
		}
		set
		{
			landContourIntensity = value;
		}
	}

	private float landBias;

	[Parameter(0f, -1f, 1f)]
	public float LandBias
	{
		get
		{
			return landBias;
		}
		set
		{
			landBias = value;
		}
	}

	private CartographyWaterPalette waterPalette;

	[Separator]
	[Parameter(Parameters.Dropdown, CartographyWaterPalette.Classic, 0f, 1f)]
	public CartographyWaterPalette WaterPalette
	{
		get
		{
			return waterPalette;
		}
		set
		{
			waterPalette = value;
		}
	}

	private int waterContours;

	[Parameter(5f, 3f, 50f)]
	public int WaterContours
	{
		get
		{
			return waterContours;
		}
		set
		{
			waterContours = value;
		}
	}

	private Float2 waterContourIntensity;

	[Parameter(0.4f, 1f, 0f, 1f)]
	public Float2 WaterContourIntenstity
	{
		get
		{
			return waterContourIntensity;
		}
		set
		{
			waterContourIntensity = value;
		}
	}

	private float waterBias;

	[Parameter(0f, -1f, 1f)]
	public float WaterBias
	{
		get
		{
			return waterBias;
		}
		set
		{
			waterBias = value;
		}
	}

	/// <summary>
	/// Raises the water threshold in Build linearly, from 0.01 at 0 to 0.99 at 1.
	/// </summary>
	private float trim;

	[Parameter(0f, 0f, 1f)]
	public float Trim
	{
		get
		{
			return trim;
		}
		set
		{
			trim = value;
		}
	}

	private int gridCount;

	[Group("Line Art")]
	[Parameter(20f, 4f, 100f)]
	public int GridCount
	{
		get
		{
			return gridCount;
		}
		set
		{
			gridCount = value;
		}
	}

	private Float2 gridIntensity;

	[Parameter(0.5f, 1f, 0f, 1f)]
	public Float2 GridIntenstity
	{
		get
		{
			return gridIntensity;
		}
		set
		{
			gridIntensity = value;
		}
	}

	private MapGridStyle gridStyle;

	[Parameter(Parameters.Dropdown, MapGridStyle.OverWater, 0f, 1f)]
	public MapGridStyle GridStyle
	{
		get
		{
			return gridStyle;
		}
		set
		{
			gridStyle = value;
		}
	}

	private int boundaryThickness;

	[Parameter(2f, 1f, 10f)]
	public int BoundaryThickness
	{
		get
		{
			return boundaryThickness;
		}
		set
		{
			boundaryThickness = value;
		}
	}

	private int contourThickness;

	[Parameter(1f, 1f, 10f)]
	public int ContourThickness
	{
		get
		{
			return contourThickness;
		}
		set
		{
			contourThickness = value;
		}
	}

	private int gridThickness;

	[Parameter(1f, 1f, 10f)]
	public int GridThickness
	{
		get
		{
			return gridThickness;
		}
		set
		{
			gridThickness = value;
		}
	}

	public Cartography()
	{
		this.accuracy = 0.3f;
		this.equalizeGradient = true;
		this.landPalette = CartographyLandPalette.Minimal;
		this.landContours = 5;
		this.landContourIntensity = new Float2(0.4f, 1f);
		this.waterContours = 5;
		this.waterContourIntensity = new Float2(0.25f, 1f);
		this.gridCount = 20;
		this.gridIntensity = new Float2(0.5f, 1f);
		this.gridStyle = MapGridStyle.OverWater;
		this.boundaryThickness = 2;
		this.contourThickness = 1;
		this.gridThickness = 1;
		base.Name = "Cartography";
		base.Ports.Add(new Port("Land", PortType.Color));
		base.Ports.Add(new Port("Water", PortType.Color));
		base.Ports.Add(new Port("Source", PortType.Color));
		base.Ports.AddRange(new Port[4]
		{
			new Port("Mask", PortType.Mask),
			new Port("Contours", PortType.Mask),
			new Port("Contour Lines", PortType.Mask),
			new Port("Grid", PortType.Mask)
		});
	}

	internal override void Build()
	{
		Map erodedLand = null;
		Map erodedWater = null;
		// Whether a water heightmap is connected decides every water step below, the grid masking
		// and the final blend.
		bool hasWater = base.Ins[1].IsConnected;
		// A sanitized copy keeps the upstream map untouched; this height feeds contouring, the
		// smooth gradient and erosion.
		Map height = base.In.GetMap().Copy().Sanitize();
		base.RenderAsMask(false);
		Map water = null;
		// Water lines and the outline start as empty maps, so the line-mask sum below still works
		// when no water is connected.
		Map waterContourLines = MapFactory.Empty(true);
		Map waterMask = null;
		Map landMask = null;
		Map outline = MapFactory.Empty(true);
		Map waterColor = null;
		(Map contours, Map largeContours, Map allContours) = Cartographer.Contours(height, LandContours, 6, Accuracy, LandContourIntenstity.Y, LandContourIntenstity.X, ContourThickness);
		// Land contours above use a fixed subdivision of 6. With water, only the first water
		// contour map is kept, and the mask thresholds water at 0.01 + Trim * 0.98, so Trim 0.5
		// gives 0.5.
		if (hasWater)
		{
			water = base.Ins[1].GetMap()?.Copy().Sanitize();
			waterContourLines = Cartographer.Contours(water, WaterContours, 6, Accuracy, WaterContourIntenstity.Y, WaterContourIntenstity.X, ContourThickness).Item1;
			waterMask = water.Threshold(0.01f + Trim * 0.98f);
			outline = Cartographer.Outline(waterMask, LandContourIntenstity.Y, BoundaryThickness);
			landMask = waterMask.Copy().Invert();
			// Multiplying by the inverted water mask removes land contour lines over water in all
			// three contour maps, so gradients built from them match.
			contours *= landMask;
			largeContours *= landMask;
			allContours *= landMask;
		}
		Map grid;
		// There is no grid when the style is None, or when it is OverWater with no water to
		// restrict it to; otherwise the grid is built at the contour map's resolution.
		if (GridStyle != MapGridStyle.None && (GridStyle != MapGridStyle.OverWater || hasWater))
		{
			grid = Cartographer.Grid(contours.Resolution, GridCount, GridIntenstity.Y, GridIntenstity.X, GridThickness);
			// OverWater keeps the grid only over water and OverLand only over land; any other
			// style, or OverLand without water, leaves the grid full.
			if (GridStyle == MapGridStyle.OverWater)
			{
				if (hasWater)
				{
					grid *= waterMask;
				}
			}
			else if (GridStyle == MapGridStyle.OverLand && hasWater)
			{
				grid *= landMask;
			}
		}
		else
		{
			grid = MapFactory.Empty(true);
		}
		// Lines are summed, clamped to 0..1 and inverted, so a pixel on any line goes toward 0 and
		// open ground stays 1; e.g. contour 0.4 plus grid 0.8 gives 1.2, which clamps to 1 and
		// inverts to 0.
		Map mask = (contours + waterContourLines + outline + grid).Clamp(0f, 1f).Invert();
		Commit("Mask", mask);
		Commit("Grid", grid);
		Commit("Contours", contours);
		Commit("Contour Lines", waterContourLines);
		Map gradientSource;
		// Picks what the land palette is looked up from: the height itself or one of the two extra
		// contour maps from Cartographer.Contours; an undefined enum value throws.
		switch (GradientStyle)
		{
		case MapGradientStyle.Smooth:
			gradientSource = height;
			break;
		case MapGradientStyle.LargeContours:
			gradientSource = largeContours;
			break;
		case MapGradientStyle.AllContours:
			gradientSource = allContours;
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
		// Without equalizing, the gradient source is remapped from its own range onto the range of
		// the raw, unsanitized input.
		if (!EqualizeGradient)
		{
			base.In.GetMap().GetRange(out float low, out float high);
			gradientSource.GetRange(out float low2, out float high2);
			gradientSource.Remap(low2, high2, low, high);
		}
		if (LandBias != 0f)
		{
			// Biased on a copy so that height and the contour maps, which are reused below, are
			// left as they are.
			gradientSource = gradientSource.Copy().Bias(LandBias);
		}
		// A Colorize node connected here overrides the built-in palette; Reverse applies only to
		// the built-in palette.
		Float4[] gradientData = GetGradientData(base.Ins[2]);
		Color[] palette = Cartographer.LandPalettes[(int)LandPalette];
		Map landColor = ((gradientData == null) ? ColorCore.Clut(gradientSource, Reverse ? Enumerable.Reverse(palette).ToArray() : palette) : ColorCore.Clut(gradientSource, gradientData));
		if (Erode)
		{
			ColorTransport.Parameters op = new ColorTransport.Parameters
			{
				Resolution = base.context.Resolution,
				TransportDistance = 0.5f,
				SedimentDensity = 1f,
				Blend = 1f,
				FlowVolume = 0f,
				ColorHold = 0.5f,
				LaminarFlow = false,
				Seed = 49
			};
			(Map, Map, Map, Map) landMaps = (height, landColor, null, null);
			// The simulation writes its color into erodedLand; a copy replaces landColor, and both
			// the old color and the simulation output are disposed.
			ColorTransport.Simulation(op, ref landMaps, ref erodedLand);
			Map unerodedLand = landColor;
			landColor = erodedLand.Copy();
			unerodedLand.Dispose();
			erodedLand.Dispose();
		}
		if (hasWater)
		{
			// Water is biased on a copy, then colored from the water palette or from a Colorize
			// node on Ins[3]; the water palette is never reversed.
			if (WaterBias != 0f)
			{
				water = water.Copy().Bias(WaterBias);
			}
			Float4[] waterGradientData = GetGradientData(base.Ins[3]);
			waterColor = ((waterGradientData == null) ? ColorCore.Clut(water, Cartographer.WaterPalettes[(int)WaterPalette]) : ColorCore.Clut(water, waterGradientData));
			if (Erode)
			{
				ColorTransport.Parameters waterOp = new ColorTransport.Parameters
				{
					Resolution = base.context.Resolution,
					TransportDistance = 0.5f,
					SedimentDensity = 0.5f,
					Blend = 0.5f,
					FlowVolume = 0f,
					ColorHold = 0.5f,
					LaminarFlow = false,
					Seed = 49
				};
				(Map, Map, Map, Map) waterMaps = (height, waterColor, null, null);
				ColorTransport.Simulation(waterOp, ref waterMaps, ref erodedWater);
				Map unerodedWater = waterColor;
				waterColor = erodedWater.Copy();
				unerodedWater.Dispose();
				erodedWater.Dispose();
			}
		}
		// Water color is blended over land where the water mask is set, then the inverted line
		// mask is overlaid to draw the lines.
		Map result = (hasWater ? landColor.NormalBlend(waterColor, waterMask) : landColor);
		result = result.Overlay(mask);
		water?.Dispose();
		largeContours?.Dispose();
		allContours?.Dispose();
		waterMask?.Dispose();
		landMask?.Dispose();
		outline?.Dispose();
		waterColor?.Dispose();
		landColor?.Dispose();
		waterColor?.Dispose();
		base.RenderAsColor(true);
		Commit(result, true, true);
	}

	/// <summary>
	/// Returns a connected Colorize node's gradient data in Gradient mode or its curve data in
	/// Curve mode. An unconnected port, another node type or any other mode yields null, and Build
	/// then falls back to the palettes.
	/// </summary>
	private static Float4[] GetGradientData(Port port)
	{
		if (!port.IsConnected)
		{
			return null;
		}
		if (port.GetSourceNode() is Colorize colorize)
		{
			if (colorize.Mode == ColorMode.Gradient)
			{
				return colorize.GradientData.ToArray();
			}
			if (colorize.Mode == ColorMode.Curve)
			{
				return colorize.Data.ToArray();
			}
		}
		return null;
	}
}
