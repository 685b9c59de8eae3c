/*
 * View settings for one graph tab: name, index, icon, order, a hex color string, zoom factor and
 * viewport location. A new tab starts white, at zoom 2, with the viewport at Float2(512).
 */
using System;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class GraphTab
{
	private string flm;
	 
	private int fln;

	private TabIcon flo;

	private int flp;

	private string flq = "#FFFFFF";

	private double flr = 2.0;

	private Float2 fls = new Float2(512);

	public string Name
	{
		get
		{
			return flm;
		}
		set
		{
			flm = value;
		}
	}

	public int Index
	{
		get
		{
			return fln;
		}
		set
		{
			fln = value;
		}
	}

	public TabIcon Icon
	{
		get
		{
			return flo;
		}
		set
		{
			flo = value;
		}
	}

	public int Order
	{
		get
		{
			return flp;
		}
		set
		{
			flp = value;
		}
	}

	public string Color
	{
		get
		{
			return flq;
		}
		set
		{
			flq = value;
		}
	}

	public double ZoomFactor
	{
		get
		{
			return flr;
		}
		set
		{
			flr = value;
		}
	}

	public Float2 ViewportLocation
	{
		get
		{
			return fls;
		}
		set
		{
			fls = value;
		}
	}

	/// <summary>
	/// Returns Name, which is null for a tab whose name was never set.
	/// </summary>
	public override string ToString()
	{
		return Name;
	}
}
