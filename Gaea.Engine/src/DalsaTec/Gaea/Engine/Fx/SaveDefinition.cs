/*
 * Describes one export: a node id, file name, format, enabled flag, colorspace handling and the
 * profiles it is disabled in.
 */
using System;
using System.Collections.Generic; 
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class SaveDefinition
{
	private int fma;

	private int fmb;

	private string fmc;

	private FileFormats fmd;

	private bool fme;

	private bool fmf;

	private List<string> fmg;

	public int Node
	{
		get
		{
			return fmb;
		}
		set
		{
			fmb = value;
		}
	}

	public string Filename
	{
		get
		{
			return fmc;
		}
		set
		{
			fmc = value;
		}
	}

	public FileFormats Format
	{
		get
		{
			return fmd;
		}
		set
		{
			fmd = value;
		}
	}

	public bool IsEnabled
	{
		get
		{
			return fme;
		}
		set
		{
			fme = value;
		}
	}

	/// <summary>
	/// Looks up the constructor's node id in GraphNodes.Nodes. True only when that node's
	/// classification is GaeaNodeOutput; an unknown id or a null node gives false. Assigning Node
	/// later does not change the id checked here.
	/// </summary>
	public bool IsExportableNode
	{
		get
		{
			if (GraphNodes.Nodes.ContainsKey(fma))
			{
				Node node = GraphNodes.Nodes[fma];
				if (node == null)
				{
					return false;
				}
				// With null metadata, GetValueOrDefault returns the enum's default value, which
				// then goes into the comparison.
				Nullable<Classification> classification = node.Metadata?.Classification;
				return classification.GetValueOrDefault() == Classification.GaeaNodeOutput;
			}
			return false;
		}
	}

	public bool IgnoreColorSpace
	{
		get
		{
			return fmf;
		}
		set
		{
			fmf = value;
		}
	}

	public List<string> DisabledInProfiles
	{
		get
		{
			return fmg;
		}
		set
		{
			fmg = value;
		}
	}

	/// <summary>
	/// Defaults to TIFF32, enabled, colorspace respected, with an empty DisabledInProfiles list.
	/// </summary>
	public SaveDefinition(int node, string filename, FileFormats format = FileFormats.TIFF32, bool enabled = true, bool ignoreColorSpace = false)
	{
		fma = node;
		fmb = fma;
		fmc = filename;
		fmd = format;
		fme = enabled;
		fmf = ignoreColorSpace;
		fmg = new List<string>();
	}

	// Writes the map to the file, resolved against the build's output folder, in the format its extension names.
	internal void SaveMap(string filename, Map map) => BuildOrchestrator.SaveExport(this, FileUtils.ResolveOutputPath(filename, null), map);
}
