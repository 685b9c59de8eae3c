/*
 * Top-level project holding an asset list, macro ids and a string metadata dictionary. The
 * constructor creates one default asset and makes it current. CurrentTerrain always reads the
 * first asset and throws if the list is empty. CurrentAsset and MacroSource carry JsonIgnore, so
 * only the Macros id list is saved. In this class, only AddMacro fills the id-to-macro lookup.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Project
{
	private string _id;
	public List<Asset> Assets;
	private int _branch;
	private int _iteration;
	private Asset _currentAsset;

	[JsonIgnore]
	public Asset CurrentAsset
	{
		get => _currentAsset;
		set => _currentAsset = value;
	}

	[JsonIgnore] public Asset CurrentTerrain => Assets[0];

	[JsonIgnore]
	internal Dictionary<string, MacroAsset> MacroSource { get; set; } = new();

	public Project()
	{
		_id = Id36.New();
		int n = 1;
		List<Asset> assets = new List<Asset>(n);
		// SetCount sizes the list to exactly one slot, and the span writes the default asset into
		// it directly.
		CollectionsMarshal.SetCount(assets, n);
		var span = CollectionsMarshal.AsSpan(assets);
		span[0] = new Asset();
		Assets = assets;
		_branch = 0;
		MacroSource = new Dictionary<string, MacroAsset>();
		Macros = new List<string>();
		// The three date entries use the local date formatted yyyy-MM-dd, so they match at
		// creation.
		Metadata = new Dictionary<string, string>
		{
			{ "GaeaName", "" },
			{ "GaeaAuthor", "" },
			{ "GaeaVersion", BuildInfo.VersionMajorMinor },
			{ "GaeaApp_MinimumVersion", ProjectSession.GetLicenseStatus() },
			{ "GaeaDescription", "" },
			{ "GaeaDate", DateTime.Now.ToString("yyyy-MM-dd") },
			{ "GaeaLastOpened", DateTime.Now.ToString("yyyy-MM-dd") },
			{ "GaeaCreated", DateTime.Now.ToString("yyyy-MM-dd") },
		};
		// The current asset starts as the first asset, the same one CurrentTerrain returns.
		CurrentAsset = CurrentTerrain;
		Macros ??= new List<string>();
	}

	public string Id
	{
		get => _id;
		set => _id = value;
	}

	public int Branch
	{
		get => _branch;
		set => _branch = value;
	}

	public int Iteration
	{
		get => _iteration;
		set => _iteration = value;
	}

	public List<string> Macros { get; set; }

	internal MacroAsset GetMacro(string id)
	{
		if (id == null) return null;
		// A null or unknown id returns null instead of throwing.
		if (!MacroSource.ContainsKey(id)) return null;
		return MacroSource[id];
	}

	internal void AddMacro(MacroAsset macro)
	{
		// Each collection is checked separately, so repeated calls add nothing twice.
		if (!Macros.Contains(macro.Id)) Macros.Add(macro.Id);
		if (!MacroSource.ContainsKey(macro.Id)) MacroSource.Add(macro.Id, macro);
	}

	public Dictionary<string, string> Metadata { get; set; }
}
