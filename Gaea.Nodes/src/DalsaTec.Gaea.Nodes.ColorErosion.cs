using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Applies Gaea's Color Erosion filter to a heightfield to produce and hydraulic/aeolian forms as well as to "stair-step" the surface for a more stratified rock/hill/mountain appearance largely impossible to achieve with regular erosion/hydraulic flow simulations
/// </summary>
[Classification(Classification.Node), ShortCode("cx"), Family("Erosion"), Name("ColorErosion"), Toolbox(NodeCategory.Natural)]
public class ColorErosion : Node
{
	private Single flowVolume = 0f;
	private Boolean laminarFlow = false;
	private Single diffusion = 0f;
	private Single transport = 0.5f;
	private Single density = 0.5f;
	private Single blend = 0.5f;
	private Single hold = 0.5f;
	private Int32 seed = Global.GetRandomSeed();
	private Boolean draftQuality = false;

	public ColorErosion()
	{
		Name = "ColorErosion";
		Ports.Add(new Port("Height", PortType.In));
		Ports.Add(new Port("Mask", PortType.In));
	}

	///<summary>
	/// Gets or sets the TransportDistance.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 2]` during deserialization.
	/// </summary>
	[Parameter(0.5f, 0, 2), Curve(2)]
	public Single TransportDistance { get => transport; set => transport = value; }

	///<summary>
	/// Gets or sets the SedimentDensity.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.5f, 0, 1)]
	public Single SedimentDensity { get => density; set => density = value; }

	///<summary>
	/// Gets or sets the Blend.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.5f, 0, 1)]
	public Single Blend { get => blend; set => blend = value; }

	///<summary>
	/// Gets or sets the ColorHold.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.5f, 0, 1)]
	public Single ColorHold { get => hold; set => hold = value; }

	///<summary>
	/// Gets or sets the FlowVolume.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0f, 0, 1)]
	public Single FlowVolume { get => flowVolume; set => flowVolume = value; }

	///<summary>
	/// Gets or sets the LaminarFlow.
	/// </summary>
	[Parameter(false, 0f, 1f)]
	public Boolean LaminarFlow { get => laminarFlow; set => laminarFlow = value; }

	///<summary>
	/// Gets or sets the Diffusion.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0f, 0, 1)]
	public Single Diffusion { get => diffusion; set => diffusion = value; }

	///<summary>
	/// The Seed value is used to repeatable achieve the exact same result during a complex, randomized simulation.
	/// </summary>
	///<summary>
	/// Gets or sets the Seed.
	/// </summary>
	[Parameter(Parameters.Seed)]
	public Int32 Seed { get => seed; set => seed = value; }

	///<summary>
	/// Dev
	/// </summary>
	[Parameter(false, 0f, 1f)]
	[Dev]
	public Boolean DraftQuality { get => draftQuality; set => draftQuality = value; }

	internal override void UpdateUI()
	{
		EnableTable[nameof(LaminarFlow)] = (Diffusion == 0);
	}

	internal override void Build()
	{
		// Ins[1] is read as the height input and In as the colour input; both are copied so that
		// later arithmetic leaves the upstream maps untouched.
		Map? map = Ins[1]?.GetMap()?.Copy();
		Map? colour = In?.GetMap()?.Copy();
		// A missing colour map ends the build at once, before any fallback height is looked up.
		if (colour == null)
		{
			throw ExHelper.RequiredNotConnected("Colour erosion requires a colour map to run properly. If no input is connected, Default Texture is used.");
		}
		if (map == null)
		{
			// With no height connected, the node's default map is tried, and the build fails only
			// if that is also null.
			map = this.GetDefaultMap()?.Copy();
		}
		if (map == null)
		{
			throw ExHelper.RequiredNotConnected("Height port on Colour Erosion requires a height map to run properly.");
		}
		if (Diffusion > 0f)
		{
			Map map3 = map;
			Resolution resolution = context.Resolution;
			Resolution resolution2 = context.Resolution;
			// Diffusion adds fixed random noise to the height, scaled to the map area: on a
			// 1024x1024 map with Diffusion 0.5, the count is (int)(1048576 / 845 * 0.5) = 620.
			map = map3 + RandomNoises.Fixed(resolution, (int)(resolution2.Area / 845f * Diffusion), true, 0f, 1f, Seed);
		}
		Map? mask = Ins[2]?.GetMap()?.Copy();
		// Laminar flow is only passed on when Diffusion is exactly zero, in line with UpdateUI,
		// which enables LaminarFlow only when Diffusion is zero.
		ColorTransport.Parameters arg = new ColorTransport.Parameters
		{
			Resolution = context.Resolution,
			TransportDistance = TransportDistance,
			SedimentDensity = SedimentDensity,
			Blend = Blend,
			FlowVolume = FlowVolume,
			ColorHold = ColorHold,
			LaminarFlow = LaminarFlow && Diffusion == 0f,
			Seed = Seed,
			DraftQuality = DraftQuality
		};
		(Map, Map, Map?, Map?) tuple = (map, colour, mask, null);
		Map? results = null;
		// The simulation fills results through the ref argument; results stays null until it runs.
		ColorTransport.Simulation(arg, ref tuple, ref results);
		RenderAsColor(true);
		RenderAsMask(false);
		Commit(results, true, true);
	}
}
