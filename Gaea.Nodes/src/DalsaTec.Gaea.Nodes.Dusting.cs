using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Adds artificial dusting of Snow or other terrain features (sand, vegetation) from the chosen direction
/// </summary>
[Classification(Classification.Node), ShortCode("ds"), Family("Snow"), Name("Dusting"), Toolbox(NodeCategory.Erosion), Keywords(new string[] { "snow" })]
public class Dusting : Node
{
	// The constant is named for height, but the port it declares is labelled "Texture".
	private const string PORT_Height = "Texture";

	public Dusting()
	{
		Name = "Dusting";
		Ports.Add(new Port(PORT_Height, PortType.In));
	}

	///<summary>
	/// Determines the strength or brightness of the effect
	/// </summary>
	///<summary>
	/// Gets or sets the Strength.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(1f, 0, 1), Group("Snowfall")]
	public Single Strength { get => strength; set => strength = value; }
	///<summary>
	/// Determines the height at which the strongest snow effect will happen
	/// </summary>
	///<summary>
	/// Gets or sets the Snowline.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.5f, 0, 1)]
	public Single Snowline { get => snowline; set => snowline = value; }
	///<summary>
	/// Determines the height above and below the snowline that snow effects will fall to/cover
	/// </summary>
	///<summary>
	/// Gets or sets the Falloff.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.5f, 0, 1)]
	public Single Falloff { get => falloff; set => falloff = value; }
	///<summary>
	/// Gets or sets directional distribution.
	/// </summary>
	[Parameter(true, 0f, 1f), Group("Distribution")]
	public Boolean Directional { get => directional; set => directional = value; }
	///<summary>
	/// Determines the direction of the suggested wind direction on the snow-effects
	/// </summary>
	///<summary>
	/// Gets or sets the Direction.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0f, 0, 1)]
	public Single Direction { get => direction; set => direction = value; }
	///<summary>
	/// Determines the sensitivity of snow effect distribution toward peaks/summits
	/// </summary>
	///<summary>
	/// Gets or sets the Peaks.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0f, 0, 1)]
	public Single Peaks { get => peakDistribution; set => peakDistribution = value; }
	///<summary>
	/// Determines the overall distribution of snow effect; due to the Strength/Snowline/Falloff parameters, often does not represent what is apparent in the export in a 1-for-1 visual
	/// </summary>
	///<summary>
	/// Gets or sets the Coverage.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.15f, 0, 1)]
	public Single Coverage { get => coverage; set => coverage = value; }
	///<summary>
	/// Determines the amount of snow-related effects that ignore snowline and are instead distributed across slopes
	/// </summary>
	///<summary>
	/// Gets or sets the SlopeCoverage.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0f, 0.5f, 0, 1)]
	public Float2 SlopeCoverage { get => slopeSnowFrequency; set => slopeSnowFrequency = value; }
	///<summary>
	/// Determines the level of flow-derived snow build-up along main erosion features
	/// </summary>
	///<summary>
	/// Gets or sets the Flow.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.15f, 0, 1)]
	public Single Flow { get => flow; set => flow = value; }
	///<summary>
	/// Determines the amount of melt/detail removal from previously applied snow effect
	/// </summary>
	///<summary>
	/// Gets or sets the Melt.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0.4f, 0, 1), Group("Effects")]
	public Single Melt { get => melt; set => melt = value; }
	///<summary>
	/// Overlaying an Edge Detail on the height is used to create a more grittier snow effect.
	/// </summary>
	///<summary>
	/// Gets or sets the Gritty.
	/// </summary>
	[Parameter(true, 0f, 1f)]
	public Boolean Gritty { get => gritty; set => gritty = value; }
	///<summary>
	/// Gets or sets the IncludeExistingSnow.
	/// </summary>
	[Parameter(false, 0f, 1f)]
	public Boolean IncludeExistingSnow { get => includeExistingSnow; set => includeExistingSnow = value; }
	///<summary>
	/// The Seed value is used to repeatable achieve the exact same result during a complex, randomized simulation.
	/// </summary>
	///<summary>
	/// Gets or sets the Seed.
	/// </summary>
	[Parameter(Parameters.Seed)]
	public Int32 Seed { get => seed; set => seed = value; }
	///<summary>
	/// Value is based off of Erosion's Downcutting parameter, this affects how much bigger the effect will be between peaks and valleys
	/// </summary>
	///<summary>
	/// Gets or sets the ArtisticControl.
	///
	/// **Valid Range**
	///
	/// Value is clamped into `[0, 1]` during deserialization.
	/// </summary>
	[Parameter(0f, 0, 1)]
	public Single ArtisticControl { get => artisticControl; set => artisticControl = value; }

	private Single strength = 1f;
	private Single snowline = 0.5f;
	private Single falloff = 0.5f;
	private Boolean directional = true;
	private Single direction = 0f;
	private Single peakDistribution = 0f;
	private Single coverage = 0.15f;
	private Float2 slopeSnowFrequency = new Float2(0f, 0.5f);
	private Single flow = 0.15f;
	private Single melt = 0.4f;
	private Boolean gritty = true;
	private Boolean includeExistingSnow = false;
	private Int32 seed = Global.GetRandomSeed();
	private Single artisticControl = 0f;

	internal override void UpdateUI()
	{
		// IncludeExistingSnow is shown only when the input comes straight from a Snow or Snowfield
		// node, the same check Build uses before it reads that node's cache.
		VisibilityTable["IncludeExistingSnow"] = In.IsConnected && (In.Node is Snow || In.Node is Snowfield);
		VisibilityTable["Direction"] = Directional;
	}

	internal override void Build()
	{
		Map? map = In?.GetMap()?.Copy();
		Map mask = Ins[1].GetMap();
		if (Gritty)
		{
			// Gritty overlays a rocky surface on the height at weight 0.6 before any snow term is
			// derived, so every later map inherits the grit.
			map = MapBlends.Screen(map, Surfacer.Rocky(map), 0.6f);
		}
		// Both slope coverage bounds are scaled by 400: the default (0, 0.5) gives 0 and 200. Melt
		// lowers the second value, so Melt 0.4 turns 200 into 120.
		float slopeMin = SlopeCoverage.X * 400f;
		float steepness = SlopeCoverage.Y * 400f;
		Map slopeMask = SurfaceMasks.SlopeMask(map, slopeMin, 0.2f, steepness - steepness * Melt);
		Map heightMask = SurfaceMasks.HeightMask(map, Snowline, 1f, Falloff);
		// Direction in [0, 1] becomes an angle in degrees, so 0.25 gives 90. With Directional off,
		// a map with no direction is used.
		Map directionMask = Directional ? Blurs.Fast(SurfaceMasks.AspectMask(map, Direction * 360f, Melt, 1f, Coverage), 100f) : NullMap.New(true, true);
		Map flowMap = Simulations.Flow2(map, null, 1f, 1f, Seed);
		// The flow map is combined with the directional term, and the result goes through MapTools.Clamp.
		directionMask = MapTools.Clamp(MapBlends.Add(directionMask, flowMap, 1f));
		Map snowAmount;
		// The peak term is only built when Peaks is above zero and is added before the product is
		// scaled by Strength. Its map is disposed right after use.
		if (Peaks > 0f)
		{
			Map peaks = global::__n1a2c3890809be7ac33e95ffc.__ncfbc42d17fe8f83b51a5c9b4(MapTools.Brightness(global::__n1a2c3890809be7ac33e95ffc.__ncfbc42d17fe8f83b51a5c9b4(Profiles.GraphicEQ(map, 0f, 1f, 1f, 1f, 1f, 1f, 0f)), 1f + Peaks));
			snowAmount = (slopeMask * heightMask * directionMask + peaks) * Strength;
			peaks.Dispose();
		}
		else
		{
			snowAmount = slopeMask * heightMask * directionMask * Strength;
		}
		// Dusting reuses the colour transport with fixed settings to carry the snow layer along
		// flow. Flow 1 gives a transport distance of 2.5.
		ColorTransport.Parameters transport = new ColorTransport.Parameters
		{
			Resolution = context.Resolution,
			TransportDistance = Flow * 2.5f,
			SedimentDensity = 1f,
			Blend = 0.5f,
			FlowVolume = 0.8f,
			ColorHold = 0.15f,
			LaminarFlow = true,
			Seed = Seed
		};
		(Map, Map, Map?, Map?) maps = (map, snowAmount, null, null);
		Map? results = null;
		ColorTransport.Simulation(transport, ref maps, ref results);
		Map noise = RandomNoises.Perlin(context.Resolution, 1f, Seed);
		// The transported snow is lightened with Perlin noise and then shifted down by half the
		// Melt: Melt 0.4 subtracts 0.2.
		Map snowLayer = MapTools.Brightness(MapTools.Clamp(MapBlends.Apply(BlendMode.Lighten, 1f, results, noise)), -(Melt * 0.5f));
		if (ArtisticControl > 0f)
		{
			// Artistic control removes a map derived from height, scaled by 150 times its value,
			// from the snow before MapTools.Clamp is applied again.
			Map value = SurfaceMasks.SlopeMask(map, 0f, 150f * ArtisticControl, 0f);
			snowLayer = MapTools.Clamp(snowLayer - value);
		}
		if (mask == null)
		{
			Node node = In.Node;
			if (IncludeExistingSnow && (node is Snow || node is Snowfield))
			{
				// The earlier Snow or Snowfield output is found in the cluster caches by node id
				// and the name "Output -- Snow". If no cache matches, nothing is added.
				Cache val = ProjectSession.GetClusterDictionary(context.Cluster).Values.SelectMany(x => x.Values).FirstOrDefault(x => x.Node == node.Id && x.Port == "Output -- Snow");
				if (val != null)
				{
					snowLayer += val.Data;
				}
			}
			// Without a mask the snow layer is shown as a mask. With a mask, the result of MapBlends.Difference
			// on the mask and the snow is committed and shown as colour.
			RenderAsMask(true);
			Commit(snowLayer, true, true);
		}
		else
		{
			RenderAsColor(true);
			Commit(MapBlends.Difference(mask, snowLayer), true, true);
		}
		// The intermediate maps are disposed only after both commit branches have run, because
		// snowLayer and the committed results are built from them.
		slopeMask.Dispose();
		heightMask.Dispose();
		directionMask?.Dispose();
		snowAmount.Dispose();
		noise.Dispose();
	}
}
