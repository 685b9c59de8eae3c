/*
 * Generates a crack pattern from the node's parameters, inverts it, and multiplies it by the input
 * when one is present, then commits the result. The style, scale, octave, warp, jitter and depth
 * settings all go into a single noise call.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name("Cracks")]
[Family("Basic")]
[Toolbox(NodeCategory.Primitives)]
[ShortCode("ck")]
[Classification(Classification.Default)]
[RequiresBaking]
public class Cracks : Node
{
	private CrackStyle m_Style = CrackStyle.Standard;

	/// <summary>
	/// Octaves is an int, but its attribute gives its default and range as floats (1 to 10).
	/// </summary>
	private int m_Octaves = 1;

	private float m_Scale = 0.25f;

	private float m_Depth = 0.35f;

	private float m_Jitter = 0.5f;

	private float m_WarpStrength = 0.2f;

	private float m_WarpSize = 0.35f;

	private int m_Seed = Global.GetRandomSeed();

	private float m_ScaleX = 2f;

	private float m_ScaleY = 2f;

	[Group("Cracks", GroupType.Vertical, false)]
	[Parameter(Parameters.Buttons)]
	public CrackStyle Style
	{
		get => m_Style;
		set => m_Style = value;
	}

	[Parameter(1f, 1f, 10f)]
	public int Octaves
	{
		get => m_Octaves;
		set => m_Octaves = value;
	}

	[Parameter(0.25f, 0.0001f, 1f)]
	public float Scale
	{
		get => m_Scale;
		set => m_Scale = value;
	}

	[Parameter(0.35f, 0.0001f, 1f)]
	public float Depth
	{
		get => m_Depth;
		set => m_Depth = value;
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Jitter
	{
		get => m_Jitter;
		set => m_Jitter = value;
	}

	[Parameter(0.2f, 0f, 1f)]
	public float WarpStrength
	{
		get => m_WarpStrength;
		set => m_WarpStrength = value;
	}

	[Parameter(0.35f, 0f, 1f)]
	public float WarpSize
	{
		get => m_WarpSize;
		set => m_WarpSize = value;
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get => m_Seed;
		set => m_Seed = value;
	}

	/// <summary>
	/// ScaleX and ScaleY are placed in their own group, default to 2, and allow 0 to 100, a much
	/// wider range than the other parameters.
	/// </summary>
	[Group("Advanced settings", GroupType.Vertical, false)]
	[Parameter(2f, 0f, 100f)]
	public float ScaleX
	{
		get => m_ScaleX;
		set => m_ScaleX = value;
	}

	[Parameter(2f, 0f, 100f)]
	public float ScaleY
	{
		get => m_ScaleY;
		set => m_ScaleY = value;
	}

	public Cracks()
	{
		base.Name = StringTable.Get(9377);
	}

	internal override void Build()
	{
		// The arguments to Noises.Cracks are positional, so they must follow its order:
		// resolution, octaves, scale, seed, the two axis scales, jitter, warp size, warp strength,
		// style, then depth. The noise result goes through Invert before anything else is applied.
		Map a = Engine.SyclFunctions.Invert.Run(Noises.Cracks(base.context.Resolution, Octaves, Scale, Seed, ScaleX, ScaleY, Jitter, WarpSize, WarpStrength, Style, Depth));
		Map m = base.In;
		// The input is tested for null here rather than for IsConnected as in the sibling nodes,
		// and the output is scaled only when the conversion yields a map.
		if (m != null)
		{
			a *= m;
		}
		Commit(a, true, true);
	}
}
