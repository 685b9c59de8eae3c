/*
 * Describes one export of a node to a file: node id, filename, format, enabled flag, colour-space
 * handling and the profiles it is disabled in.
 */
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class SaveDefinition
{
	private int _inode;

	public SaveDefinition(
		int node,
		string filename,
		FileFormats format = FileFormats.TIFF32,
		bool enabled = true,
		bool ignoreColorSpace = false)
	{
		// IsExportableNode reads this captured id, not Node, so later changes to Node do not
		// affect it.
		_inode = node;
		Node = _inode;
		Filename = filename;
		Format = format;
		IsEnabled = enabled;
		IgnoreColorSpace = ignoreColorSpace;
		DisabledInProfiles = new List<string>();
	}

	public int Node { get; set; }

	public string Filename { get; set; }

	public FileFormats Format { get; set; }

	public bool IsEnabled { get; set; }

	public bool IsExportableNode
	{
		get
		{
			var no = NodeQueries.NodeMap[_inode];
			// True only for a node classified BASE. A null node or null metadata gives false.
			return no?.Metadata?.Classification == Classification.BASE;
		}
	}

	public bool IgnoreColorSpace { get; set; }

	public List<string> DisabledInProfiles { get; set; }
}
