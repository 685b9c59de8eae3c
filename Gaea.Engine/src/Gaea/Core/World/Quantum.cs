/*
 * Serializable range setting with an int type, a float minimum and maximum and an int color space.
 * All four are XML attributes, read and written through C delegates on this instance.
 */
using System;
using System.Xml.Serialization;

namespace Gaea.Core.World;

[Serializable]
public class Quantum
{
	/// <summary>
	/// lu starts at 0f and lv at 1f, the two float fields; lt and lw both start at 1.
	/// </summary>
	private float lu;

	private int lt = 1;

	private float lv = 1f;

	private int lw = 1;

	[XmlAttribute]
	public int Type
	{
		get
		{
			return A.IZV.C.Invoke(this);
		}
		set
		{
			A.QZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public float Min
	{
		get
		{
			return A.DZV.C.Invoke(this);
		}
		set
		{
			A.GZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public float Max
	{
		get
		{
			return A.YZV.C.Invoke(this);
		}
		set
		{
			A.XZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int ColorSpace
	{
		get
		{
			return A.HZV.C.Invoke(this);
		}
		set
		{
			A.KZV.C.Invoke(this, value);
		}
	}
}
