/*
 * Per-asset editor state: preview and HD resolutions, selected node and tab, node bookmarks,
 * viewport, locked and underlay nodes, and a variable grouping flag.
 */
using System.Collections.Generic;
using DalsaTec.Gaea.Engine.Builders;
using EngineSession = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Fx;

public class TerrainState
{
	private int fmw = NumericConstants.Int(50);

	private int fmx = NumericConstants.Int(2616);

	private int fmy = NumericConstants.Int(2);

	private int fmz;

	private HashSet<int> fna = new HashSet<int>();

	private Viewport fnb = new Viewport();

	private int fnc;

	private int fnd;

	private bool fne;

	/// <summary>
	/// Not stored here: it reads EngineSession.CurrentBuildDefinition, so it reflects whichever
	/// definition the session holds, which need not be this asset's.
	/// </summary>
	public int BakeResolution => EngineSession.CurrentBuildDefinition.Sizing.BakeResolution;

	public int PreviewResolution
	{
		get
		{
			return fmw;
		}
		set
		{
			fmw = value;
		}
	}

	public int HDResolution
	{
		get
		{
			return fmx;
		}
		set
		{
			fmx = value;
		}
	}

	public int SelectedNode
	{
		get
		{
			return fmy;
		}
		set
		{
			fmy = value;
		}
	}

	public int SelectedTab
	{
		get
		{
			return fmz;
		}
		set
		{
			fmz = value;
		}
	}

	/// <summary>
	/// A set, so bookmarking a node twice has no effect.
	/// </summary>
	public HashSet<int> NodeBookmarks
	{
		get
		{
			return fna;
		}
		set
		{
			fna = value;
		}
	}

	public Viewport Viewport
	{
		get
		{
			return fnb;
		}
		set
		{
			fnb = value;
		}
	}

	public int LockedNode
	{
		get
		{
			return fnc;
		}
		set
		{
			fnc = value;
		}
	}

	public int UnderlayNode
	{
		get
		{
			return fnd;
		}
		set
		{
			fnd = value;
		}
	}

	public bool GroupVariablesByNodes
	{
		get
		{
			return fne;
		}
		set
		{
			fne = value;
		}
	}

	/// <summary>
	/// After deserialization, a Viewport saved as null is replaced by a new one so the view can be
	/// read without a null check; other fields stay as loaded.
	/// </summary>
	[System.Runtime.Serialization.OnDeserialized]
	internal void OnDeserialized(global::System.Runtime.Serialization.StreamingContext context)
	{
		if (Viewport == null)
		{
			Viewport viewport;
			Viewport = (viewport = new Viewport());
		}
	}
}
