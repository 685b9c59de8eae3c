/*
 * Writes the current project's cached mask height map and its land input map as .terrain files in
 * a per-project folder under the builds location. The node ids are read from project metadata.
 * Without a mask id nothing is written, while a missing land id only skips Land.terrain.
 */
using System;
using System.IO;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Nodes;

public class GodMode
{
	internal void ExportCachedMaps()
	{
		int maskNodeId = (ProjectSession.project.Metadata.TryGetValue("Mɑsk_NodeId", out var value) ? Convert.ToInt32(value) : (-1));
		int landNodeId = (ProjectSession.project.Metadata.TryGetValue("L:_NodeId", out var value2) ? Convert.ToInt32(value2) : (-1));
		if (maskNodeId == -1)
		{
			return;
		}
		Cache maskCache = ProjectSession.FindPrimaryCache(maskNodeId, "Height");
		// A missing cache, or a cache with no data, leaves the map null, and that file is then not
		// written.
		Map maskMap = maskCache?.Data?.Copy();
		Map landMap = null;
		if (landNodeId != -1)
		{
			Cache landCache = ProjectSession.FindPrimaryCache(landNodeId, "In");
			landMap = landCache?.Data?.Copy();
		}
		string folder = Paths.Builds + "\\" + ProjectSession.project.Id;
		Directory.CreateDirectory(folder);
		string maskPath = folder + "\\mask.terrain";
		string landPath = folder + "\\Land.terrain";
		if (maskMap != null)
		{
			MapExport.SaveGraw(maskPath, maskMap);
		}
		if (landMap != null)
		{
			MapExport.SaveGraw(landPath, landMap);
		}
	}
}
