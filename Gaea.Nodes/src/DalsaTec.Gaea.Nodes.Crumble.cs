using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Uses the Gaea 'Crumble' filter to create natural weathering/erosion and cliff effects with fine control
/// </summary>
[Classification(Classification.Node), ShortCode("cr"), Family("Erosion"), Name("Crumble"), Toolbox(NodeCategory.Erosion)]
public class Crumble : Node
{
	public Crumble()
	{
		Name = "Crumble";
		Ports.Add(new Port("Mask", PortType.In));
		Ports.Add(new Port("Difference", PortType.Out) { RenderIntent = RenderIntent.Mask });
	}

	///<summary>
	/// Determines the duration of the Crumbling. Values much beyond 0.25-0.5 can severely increase processing time.
	/// </summary>
	///<summary>
	/// Gets or sets the Duration.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.25f, 0, 1)]
	public Single Duration { get => duration; set => duration = value; }
	///<summary>
	/// Defines the overall strength of the Crumbling on the terrain
	/// </summary>
	///<summary>
	/// Gets or sets the Strength.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.5f, 0, 1)]
	public Single Strength { get => strength; set => strength = value; }
	///<summary>
	/// Determines how evenly the effects of the node, be it discoloration or separation, are spread across the terrain
	/// </summary>
	///<summary>
	/// Gets or sets the Coverage.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.75f, 0, 1)]
	public Single Coverage { get => coverage; set => coverage = value; }
	///<summary>
	/// Determines the amount of horizontal movement on the affected material source
	/// </summary>
	///<summary>
	/// Gets or sets the Horizontal.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.45f, 0, 1)]
	public Single Horizontal { get => horizontal; set => horizontal = value; }
	///<summary>
	/// Determines the amount of vertical movement on the affected material source. Normally you want the vertical value to be 0.
	/// </summary>
	///<summary>
	/// Gets or sets the Vertical.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[-1, 1]` during deserialization.
	/// </summary>
	[Parameter(0f, -1, 1)]
	public Single Vertical { get => vertical; set => vertical = value; }
	///<summary>
	/// Determines the strength of the material on which Crumbles are generated.
	/// Normally, harder materials should have individual nodes to overlap with, so the value here is usually not something you change.
	/// </summary>
	///<summary>
	/// Gets or sets the RockHardness.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.45f, 0, 1)]
	public Single RockHardness { get => rockHardness; set => rockHardness = value; }
	///<summary>
	/// Determines how roundly the effects of the Crumbling ave off and merge with the lowering and turning materials
	/// </summary>
	///<summary>
	/// Gets or sets the Edge.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.45f, 0, 1)]
	public Single Edge { get => edge; set => edge = value; }
	///<summary>
	/// Determines the highest areas the crumble effect will be applied to as a percentage of the overall height
	/// </summary>
	///<summary>
	/// Gets or sets the Downcutting.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0f, 0, 1)]
	public Single Downcutting { get => downcutting; set => downcutting = value; }
	///<summary>
	/// Determines how quickly the crumble effect kicks in as it descends.
	/// </summary>
	///<summary>
	/// Gets or sets the Depth.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.2f, 0, 1)]
	public Single Depth { get => depth; set => depth = value; }
	///<summary>
	/// Confines the effects of the node to one, or a combination of, axes
	/// </summary>
	///<summary>
	/// Gets or sets the Direction.
	/// </summary>
	[Parameter(Parameters.Enum, GradientDirection.X, 0f, 1f)]
	public GradientDirection Direction { get => direction; set => direction = value; }

	private Single depth = 0.2f;
	private Single duration = 0.25f;
	private Single strength = 0.5f;
	private Single coverage = 0.75f;
	private Single horizontal = 0.45f;
	private Single vertical = 0f;
	private Single rockHardness = 0.45f;
	private Single edge = 0.45f;
	private Single downcutting = 0f;
	private GradientDirection direction;

	internal override void Build()
	{
		// The main input is copied before the gradient is added, so the upstream map is not
		// changed in place.
		Map? map = In.GetMap().Copy();
		// Each direction maps to a gradient code for LinearGradient; any other value gives 0, but
		// no gradient is built then.
		Int32 angle = Direction switch
		{
			GradientDirection.X => 196, 
			GradientDirection.Y => 270, 
			GradientDirection.XY => 197, 
			_ => 0, 
		};
		Map? tilt = null;
		// Directions above No add a linear gradient to tilt the height before crumbling, so the
		// effect gains a directional bias.
		if (Direction > GradientDirection.No)
		{
			tilt = Gradients.LinearGradient(context.Resolution, angle);
			map += tilt;
		}
		// The mask on Ins[1] is optional and copied when present; the result array holds the main
		// height at index 0 and the difference at index 1.
		Map?[] results = Simulations.Crumble(map, Ins[1].GetMap()?.Copy(), Duration, Strength, Coverage, Horizontal, Vertical, RockHardness, Edge, Downcutting, Depth);
		if (Direction > GradientDirection.No)
		{
			// The same gradient is subtracted again after the simulation, so only the crumbling
			// remains in the main output while the tilt is removed. Index 1 is left alone.
			results[0] -= tilt;
		}
		Commit(results[0], true, true);
		// The Difference output goes to the extra port declared in the constructor, rendered as a
		// mask.
		Commit("Difference", results[1]);
	}
}
