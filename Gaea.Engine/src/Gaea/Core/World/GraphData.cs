/*
 * Serializable view state for a node graph: zoom and pan position as XML attributes, lists of
 * strings for shapes, connections, notes and containers, and a list of layer Guids. LayerIDs is a
 * plain public field, so callers read and write it directly and XmlSerializer includes it as a
 * public member. Each property goes through a C delegate on this instance.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gaea.Core.World;

[Serializable]
public class GraphData
{
	private double mf;

	private double mg;

	/// <summary>
	/// me starts at 1.0, while mf and mg start at 0.
	/// </summary>
	private double me = 1.0;

	public List<Guid> LayerIDs = new List<Guid>();

	/// <summary>
	/// All four string lists start empty rather than null, so a fresh instance holds no null list.
	/// </summary>
	private List<string> mh = new List<string>();

	private List<string> mi = new List<string>();

	private List<string> mj = new List<string>();

	private List<string> mk = new List<string>();

	[XmlAttribute]
	public double Zoom
	{
		get
		{
			return A.ZMV.C.Invoke(this);
		}
		set
		{
			A.MMV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public double PosX
	{
		get
		{
			return A.PMV.C.Invoke(this);
		}
		set
		{
			A.VMV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public double PosY
	{
		get
		{
			return A.IMV.C.Invoke(this);
		}
		set
		{
			A.QMV.C.Invoke(this, value);
		}
	}

	public List<string> Shapes
	{
		get
		{
			return A.DMV.C.Invoke(this);
		}
		set
		{
			A.GMV.C.Invoke(this, value);
		}
	}

	public List<string> Connections
	{
		get
		{
			return A.YMV.C.Invoke(this);
		}
		set
		{
			A.XMV.C.Invoke(this, value);
		}
	}

	public List<string> Notes
	{
		get
		{
			return A.HMV.C.Invoke(this);
		}
		set
		{
			A.KMV.C.Invoke(this, value);
		}
	}

	public List<string> Containers
	{
		get
		{
			return A.UMV.C.Invoke(this);
		}
		set
		{
			A.OMV.C.Invoke(this, value);
		}
	}
}
