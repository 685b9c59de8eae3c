/*
 * Passes a required input map, together with a seed, size, depth and shape, to
 * Migrated.CraggyProcess and commits what it returns.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name("Craggy")]
[Family("Rocky")]
[Toolbox(NodeCategory.Terrain)]
[Classification(Classification.Default)]
[ShortCode("cg")]
[RequiresBaking]
[Icon("x-rocky")]
public class Craggy : Node
{
	private float m_Size = 1.5f;

	private float m_Depth = 0.5f;

	private float m_Shape = 0.5f;

	private int m_Seed = Global.GetRandomSeed();

	[Parameter(1.5f, 0.2f, 2f)]
	public float Size
	{
		get
		{
			return m_Size;
		}
		set
		{
			m_Size = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Depth
	{
		get
		{
			return m_Depth;
		}
		set
		{
			m_Depth = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Shape
	{
		get
		{
			return m_Shape;
		}
		set
		{
			m_Shape = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return m_Seed;
		}
		set
		{
			m_Seed = value;
		}
	}

	public Craggy()
	{
		base.Name = StringTable.Get(9399);
	}

	internal override void Build()
	{
		// A missing input throws ExHelper.RequiredNotConnected instead of falling back to a
		// default map, so this node cannot build without an upstream connection.
		Map map = ((Map)base.In) ?? throw ExHelper.RequiredNotConnected(StringTable.Get(9885));
		// The arguments are passed positionally in the order seed, size, depth, shape, which
		// differs from the order in which the properties are declared.
		Map map2 = Migrated.CraggyProcess(map, Seed, Size, Depth, Shape);
		Commit(map2, true, true);
	}
}
