/*
 * Serializable set of integer sizes for preview, build, resample, tiled, tiled resample, bake and
 * blend. Each is an XML attribute, read and written through its own C delegate on this instance.
 */
using System;
using System.Xml.Serialization;

namespace Gaea.Core.World;

[Serializable]
public class Resolution
{
	/// <summary>
	/// Starting values: lx is 512, mc is 1024, md is 1 and the other four are 2048. The delegates
	/// decide which field backs which property, not the order of the fields.
	/// </summary>
	private int lx = 512;

	private int ly = 2048;

	private int lz = 2048;

	private int ma = 2048;

	private int mb = 2048;

	private int mc = 1024;

	private int md = 1;

	[XmlAttribute]
	public int Preview
	{
		get
		{
			return A.UZV.C.Invoke(this);
		}
		set
		{
			A.OZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int Build
	{
		get
		{
			return A.FZV.C.Invoke(this);
		}
		set
		{
			A.NZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int Resample
	{
		get
		{
			return A.BZV.C.Invoke(this);
		}
		set
		{
			A.WZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int Tiled
	{
		get
		{
			return A.LZV.C.Invoke(this);
		}
		set
		{
			A.JZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int TiledResample
	{
		get
		{
			return A.RMV.C.Invoke(this);
		}
		set
		{
			A.CMV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int Bake
	{
		get
		{
			return A.SMV.C.Invoke(this);
		}
		set
		{
			A.EMV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int Blend
	{
		get
		{
			return A.AMV.C.Invoke(this);
		}
		set
		{
			A.TMV.C.Invoke(this, value);
		}
	}
}
