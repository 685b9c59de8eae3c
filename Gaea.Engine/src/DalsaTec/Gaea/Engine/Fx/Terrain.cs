/*
 * One asset's node graph and layout: nodes, groups and notes keyed by int, graph tabs, width,
 * height, sea level, a location and regions. Each instance gets a new Guid and one starting tab.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.Builders; 

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Terrain
{
	private Guid fmm = Guid.NewGuid();

	private Dictionary<int, Node> fmn = new Dictionary<int, Node>();

	private Dictionary<int, Group> fmo = new Dictionary<int, Group>();

	private Dictionary<int, Note> fmp = new Dictionary<int, Note>();

	private global::System.Collections.Generic.List<GraphTab> fmq;

	private float fmr = 682.6667f;

	private float fms = 512f;

	private float fmt;

	private Float2 fmu = new Float2();

	private List<Region> fmv = new List<Region>();

	public Guid Id
	{
		get
		{
			return fmm;
		}
		set
		{
			fmm = value;
		}
	}

	public Dictionary<int, Node> Nodes
	{
		get
		{
			return fmn;
		}
		set
		{
			fmn = value;
		}
	}
 
	public Dictionary<int, Group> Groups
	{
		get
		{
			return fmo;
		}
		set
		{
			fmo = value;
		}
	}

	public Dictionary<int, Note> Notes
	{
		get
		{
			return fmp;
		}
		set
		{
			fmp = value;
		}
	}

	public List<GraphTab> GraphTabs
	{
		get
		{
			return fmq;
		}
		set
		{
			fmq = value;
		}
	}
 
	public float Width
	{
		get
		{
			return fmr;
		}
		set
		{
			fmr = value;
		}
	}

	public float Height
	{
		get
		{
			return fms;
		}
		set
		{
			fms = value;
		}
	}

	public float SeaLevel
	{
		get
		{
			return fmt;
		}
		set
		{
			fmt = value;
		}
	}

	/// <summary>
	/// Height over width, divided by the region's ProportionateWidth while
	/// BuildOrchestrator.currentBucket is a Region. The defaults give 512 / 682.6667 = 0.75, and a
	/// region with ProportionateWidth 0.5 gives 1.5. A zero Width or ProportionateWidth yields a
	/// non-finite float rather than an exception.
	/// </summary>
	public float Ratio
	{
		get
		{
			if (BuildOrchestrator.currentBucket is Region region)
			{
				return Height / Width * (Width / (Width * region.ProportionateWidth));
			}
			return Height / Width;
		}
	}

	public Float2 Location
	{
		get
		{
			return fmu;
		}
		set
		{
			fmu = value;
		}
	}

	public List<Region> Regions
	{
		get
		{
			return fmv;
		}
		set
		{
			fmv = value;
		}
	}

	public Terrain()
	{
		// Starts with one tab named Tab1 at index 1, whose red color overrides GraphTab's white
		// default.
		fmq = new System.Collections.Generic.List<GraphTab>(1)
		{
			new GraphTab
			{
				Name = $"Tab{1}",
				Index = 1,
				Color = "#FF0000"
			}
		};
	}
}
