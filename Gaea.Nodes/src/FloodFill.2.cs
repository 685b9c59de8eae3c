/*
 * Runs a flood-fill kernel over the Input map in one of three modes chosen by Type, and commits
 * the result to the node's outputs. The properties are plain get/set wrappers over fields.
 * UpdateUI shows or hides them according to the mode, and Build copies the relevant ones into a
 * kernel settings struct. Mask mode passes the optional Mask port map and commits the kernel's two
 * result maps separately. Color mode commits a single color map. Any other Type value runs the
 * mask kernel on the input alone and commits that one map to both outputs.
 */
using DalsaTec.Gaea.Engine;
using System;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;


[New(NewNodeType.PublicRelease)]
[Name("FloodFill")]
[Family("Profile")]
[Classification(Classification.Production)]
[Toolbox(NodeCategory.Segmentation)]
[ShortCode("ff")]
public class FloodFill : Node
{
	/// <summary>
	/// Range.X and Range.Y become the kernel's Min and Max in every mode.
	/// </summary>
	private Float2 range = new Float2(0f, 1f);

	/// <summary>
	/// Used by Mask mode and the default branch; Color mode reads toleranceColor instead.
	/// </summary>
	private float tolerance = 0.1f;

	private float toleranceColor = 0f;

	/// <summary>
	/// Each new instance draws its own seed from Global.GetRandomSeed. Color mode casts it to uint,
	/// so a negative seed wraps to a large positive value.
	/// </summary>
	private int seed = Global.GetRandomSeed();

	private FloodFillType type;

	private ColorSource colorSource = ColorSource.Colors;

	private Color solidColor = new Color(0.25f, 0.5f, 0.25f);

	private float hue = 0f;

	private float saturation = 0f;

	private float value = 0f;

	/// <summary>
	/// Direction and angularJitter reach the kernel only in Mask mode; the default branch leaves
	/// them at the settings' zero defaults.
	/// </summary>
	private float direction = 0f;

	/// <summary>
	/// In the non-Color modes a Gain below 1 scales the main output; a Gain of 1 or more leaves it
	/// untouched.
	/// </summary>
	private float gain = 1f;

	private float angularJitter = 0f;

	public FloodFill()
	{
		Name = "FloodFill";
		Ports.Add(new Port("Input", PortType.Map));
		Ports.Add(new Port("Mask", PortType.Mask));
		Ports.Add(new Port("Output", PortType.Map));
	}

	[IsPrime]
	[Group("Selection")]
	[Parameter(Parameters.Choice)]
	public FloodFillType Type
	{
		get { return type; }
		set { type = value; }
	}

	[Parameter(0f, 1f, 0f, 1f)]
	public Float2 Range
	{
		get { return range; }
		set { range = value; }
	}

	[Parameter(0.01f, 0f, 1f)]
	[Curve(3)]
	public float Tolerance
	{
		get { return tolerance; }
		set { tolerance = value; }
	}

	[Parameter(0f, 0f, 1f)]
	[Curve(3)]
	[Name("Tolerance")]
	public float ToleranceColor
	{
		get { return toleranceColor; }
		set { toleranceColor = value; }
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get { return seed; }
		set { seed = value; }
	}

	[Group("Color Source")]
	[Parameter(Parameters.Choice)]
	public ColorSource ColorSource
	{
		get { return colorSource; }
		set { colorSource = value; }
	}

	[Parameter(0.5f, 0f, 1f)]
	public Color SolidColor
	{
		get { return solidColor; }
		set { solidColor = value; }
	}

	[Group("Color Variation")]
	[Parameter(0f, 0f, 1f)]
	[Curve(5)]
	public float Hue
	{
		get { return hue; }
		set { hue = value; }
	}

	[Parameter(0f, 0f, 1f)]
	public float Saturation
	{
		get { return saturation; }
		set { saturation = value; }
	}

	[Parameter(0f, 0f, 1f)]
	public float Value
	{
		get { return value; }
		set { this.value = value; }
	}

	[Group("Gradient")]
	[Parameter(0f, 0f, 360f)]
	public float Direction
	{
		get { return direction; }
		set { direction = value; }
	}

	[Parameter(1f, 0f, 1f)]
	public float Gain
	{
		get { return gain; }
		set { gain = value; }
	}

	[Parameter(0f, 0f, 360f)]
	public float AngularJitter
	{
		get { return angularJitter; }
		set { angularJitter = value; }
	}

	internal override void UpdateUI()
	{
		// Only Color and Mask are tested. For any other Type both flags are false, so the color
		// controls, Tolerance and Bleed are hidden while Direction and Range stay visible.
		bool solidColors = Type == FloodFillType.Color;
		bool masked = Type == FloodFillType.Mask;
		VisibilityTable["ColorSource"] = solidColors;
		VisibilityTable["Hue"] = solidColors;
		VisibilityTable["Saturation"] = solidColors;
		VisibilityTable["Value"] = solidColors;
		VisibilityTable["SolidColor"] = solidColors;
		VisibilityTable["PostCombine"] = solidColors;
		VisibilityTable["Direction"] = !solidColors;
		// Depends on ColorSource alone, not on Type.
		VisibilityTable["Colors"] = ColorSource == ColorSource.Colors;
		VisibilityTable["Tolerance"] = masked;
		VisibilityTable["Bleed"] = masked;
		VisibilityTable["Range"] = !solidColors;
	}

	internal override void Build()
	{
		Map imp = In.GetMap();
		switch(Type)
		{
			case FloodFillType.Mask:
				RenderAsMask();
				Map mask = null;
				// An unconnected Mask port leaves mask null, and that null is passed to the kernel
				// as the second tuple item.
				if (Ins[1].IsConnected)
				{
					mask = Ins[1]?.GetMap();
				}
				Kernels.FloodFillMask.Settings maskSettings;
				maskSettings = default(Kernels.FloodFillMask.Settings);
				maskSettings.Direction = Direction;
				maskSettings.Min = Range.X;
				maskSettings.Max = Range.Y;
				maskSettings.Tolerance = Tolerance;
				maskSettings.AngularJitter = AngularJitter;
				maskSettings.Seed = Seed;
				(Map, Map) maskResult = default;
				Kernels.FloodFillMask.Run(maskSettings, new System.ValueTuple<Map, Map>(imp, mask),
					ref maskResult);
				// Example: with Gain 0.5, a pixel of 0.8 in Item1 becomes 0.4. Item2 is committed
				// unscaled to the Mask output.
				Commit((Gain < 1) ? (maskResult.Item1 * Gain) : maskResult.Item1, true, true);
				Commit("Mask", maskResult.Item2);
				break;
			case FloodFillType.Color:
				Kernels.FloodFillColor.Settings colorSettings;
				colorSettings = default(Kernels.FloodFillColor.Settings);
				colorSettings.Min = Range.X;
				colorSettings.Max = Range.Y;
				colorSettings.Tolerance = ToleranceColor;
				colorSettings.ColorSource = ColorSource;
				colorSettings.Hue = Hue;
				colorSettings.Saturation = Saturation;
				colorSettings.Value = Value;
				colorSettings.SolidColor = SolidColor.ToVector3();
				colorSettings.Seed = (uint)Seed;
				// The input and the optional mask form the tuple, and the kernel writes one map
				// through its out parameter.
				Kernels.FloodFillColor.Run(colorSettings,
					new System.ValueTuple<Map, Map>(imp, Ins[1].IsConnected ? Ins[1].GetMap() : null), out var mapOut2);
				Commit(mapOut2, true, true);
				// The render mode is set after the commit: the color view is switched on and the
				// mask view off.
				RenderAsColor();
				RenderAsMask(false);
				break;
			default:
				RenderAsMask();
				// Reset to default, so Direction and AngularJitter stay zero in this branch.
				maskSettings = default(Kernels.FloodFillMask.Settings);
				maskSettings.Max = Range.Y;
				maskSettings.Min = Range.X;
				maskSettings.Tolerance = Tolerance;
				maskSettings.Seed = Seed;
				// Runs on the input alone; the Mask port is ignored here.
				Kernels.FloodFillMask.Run(maskSettings,
					imp, out var mapOut3);
				Commit((Gain < 1) ? (mapOut3 * Gain) : mapOut3, true, true);
				// The same map feeds the Mask output unscaled, while the main output carries the
				// Gain-scaled copy when Gain is below 1.
				Commit("Mask", mapOut3);
				break;
		}
	}
}
