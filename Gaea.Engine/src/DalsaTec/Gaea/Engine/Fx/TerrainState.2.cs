/*
 * Per-asset editor state: preview and HD resolutions, selected node and tab, node bookmarks,
 * viewport, locked and underlay nodes, and variable grouping. Every field has a stored default.
 * BakeResolution is not stored and reads the session's current build definition on every access.
 */
using System.Runtime.Serialization;

namespace DalsaTec.Gaea.Engine.Fx;

public class TerrainState
{
	private int _previewResolution = 50;

	/// <summary>
	/// This is a live read, so it changes whenever the session's current build definition changes.
	/// </summary>
	public int BakeResolution => ProjectSession.CurrentBuildDefinition.Sizing.BakeResolution;

	public int PreviewResolution
	{
		get => _previewResolution;
		set => _previewResolution = value;
	}

	private int _hdResolution = 2615;

	public int HDResolution
	{
		get => _hdResolution;
		set => _hdResolution = value;
	}

	/// <summary>
	/// Starts at -1 rather than 0.
	/// </summary>
	private int _selectedNode = -1;

	public int SelectedNode
	{
		get => _selectedNode;
		set => _selectedNode = value;
	}

	private int _selectedTab;

	public int SelectedTab
	{
		get => _selectedTab;
		set => _selectedTab = value;
	}

	private HashSet<int> _nodeBookmarks = new HashSet<int>();

	public HashSet<int> NodeBookmarks
	{
		get => _nodeBookmarks;
		set => _nodeBookmarks = value;
	}

	private Viewport _viewport = new Viewport();

	public Viewport Viewport
	{
		get => _viewport;
		set => _viewport = value;
	}

	private int _lockedNode;

	public int LockedNode
	{
		get => _lockedNode;
		set => _lockedNode = value;
	}

	private int _underlayNode;

	public int UnderlayNode
	{
		get => _underlayNode;
		set => _underlayNode = value;
	}

	private bool _groupVariablesByNodes;

	public bool GroupVariablesByNodes
	{
		get => _groupVariablesByNodes;
		set => _groupVariablesByNodes = value;
	}

	[OnDeserialized]
	internal void OnDeserialized(StreamingContext context)
	{
		// Re-creates the viewport if deserialization left it null, so callers can dereference it.
		if (Viewport == null) Viewport = new Viewport();
	}
}
