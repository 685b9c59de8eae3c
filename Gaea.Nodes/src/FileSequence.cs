/*
 * Loads every file in Folder as a map, resizes each to the context resolution, and keeps them in
 * an in-memory cache. Each build then commits a copy of the cached map picked by Frame. PurgeCache
 * drops the cache, forces a collection and returns without committing. An empty folder setting or
 * an empty cache commits a constant map instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[Name("FileSequence")]
[Family("Assets")]
[RequiresBaking]
[Toolbox(NodeCategory.Source)]
[Classification(Classification.None)]
public class FileSequence : Node
{
	private string folder;

	[Parameter]
	public string Folder
	{
		get
		{
			return folder;
		}
		set
		{
			folder = value;
		}
	}

	private int frame;

	[Parameter(0f, 0f, 200f)]
	public int Frame
	{
		get
		{
			return frame;
		}
		set
		{
			frame = value;
		}
	}

	private bool isRGB;

	[Parameter(false, 0f, 1f)]
	public bool IsRGB
	{
		get
		{
			return isRGB;
		}
		set
		{
			isRGB = value;
		}
	}

	[Group("Caching", GroupType.Caching, false)]
	[Parameter(false, 0f, 1f)]
	public bool PurgeCache
	{
		get
		{
			return purgeCache;
		}
		set
		{
			purgeCache = value;
		}
	}

	private bool purgeCache;

	private List<Map> cache = new List<Map>();

	public FileSequence()
{
Name = global::nv.edl(9232);
}

	internal override void Build()
	{
		if (PurgeCache)
		{
			cache = new List<Map>();
			GC.Collect(global::oa.edr(1));
			return;
		}
		if (string.IsNullOrEmpty(Folder))
		{
			Commit(Others.Constant(global::oa.edr(1) != 0));
			return;
		}
		string[] files = Directory.GetFiles(Folder);
		Map inMap = null;
		// The cache is filled only while empty, so later changes to Folder or IsRGB take effect
		// only after a purge.
		if (cache.Count == 0)
		{
			string[] array = files;
			for (int i = global::oa.edr(0); i < array.Length; i += global::oa.edr(1))
			{
				string file = array[i];
				if (!File.Exists(file))
				{
					throw ExHelper.NodeFailed(global::nv.edl(9269));
				}
				try
				{
					inMap = FileIO.ReadMap(file, IsRGB, global::oa.edr(0) != 0);
					// A file whose render intent matches this value switches the node to colour
					// output.
					if ((int)inMap.Info.RenderIntent == global::oa.edr(3))
					{
						RenderAsColor(global::oa.edr(1) != 0);
					}
				}
				catch (Exception ex)
				{
					Log.Error(ex.StackTrace);
					throw ExHelper.NodeFailed(global::nv.edl(10223) + ex.Message);
				}
				if (inMap.Resolution != base.context.Resolution)
				{
					inMap = Transformer.Resize(inMap, base.context.Resolution, (Transformer.ResizeMethod)global::oa.edr(1));
				}
				cache.Add(inMap);
			}
		}
		if (cache.Count == 0)
		{
			Commit(Others.Constant(global::oa.edr(1) != 0));
			return;
		}
		// Frames past the end clamp to the last file, e.g. 5 files with Frame 200 give index 4.
		int num = Math.Min(Frame, cache.Count - global::oa.edr(1));
		// A copy is committed so the cached map stays intact for later frames.
		inMap = cache[num].Copy();
		if (IsRGB)
		{
			RenderAsColor(global::oa.edr(1) != 0);
		}
		else
		{
			RenderAsHeightfield(global::oa.edr(1) != 0);
		}
		Commit(inMap);
	}
}
