/*
 * Serializable settings for a build run: output location and file name patterns, resolutions, tile
 * count and overlap, a selected tile list, a range and several output flags. Most properties carry
 * XmlAttribute, so XmlSerializer writes them as attributes. Resolution and Range have no attribute
 * and become child elements. Every accessor goes through its own C delegate with this instance,
 * and the fields below give the starting values of a new instance.
 */
using System;
using System.Xml.Serialization;

namespace Gaea.Core.World;

[Serializable]
public class BuildDefinition
{
	private int lg;

	private int lj;

	private bool lk;

	private string[] ll;

	private bool ln;

	private bool lo;

	private bool lr;

	private string ls;

	/// <summary>
	/// The default location pattern is made of bracketed tokens joined by backslashes and ends in a
	/// trailing backslash.
	/// </summary>
	private string le = "[Builds]\\[Filename]\\[+++]\\";

	/// <summary>
	/// The default file name pattern puts a [y] token after _y and an [x] token after _x, following
	/// the file name token.
	/// </summary>
	private string lf = "[FileName]_y[y]_x[x]";

	/// <summary>
	/// This starts as a new Resolution and not null, so a fresh instance already holds a nested
	/// object to read from.
	/// </summary>
	private Resolution lh = new Resolution();

	private int li = 1;

	/// <summary>
	/// This starts as a new Quantum for the same reason, so a fresh instance never holds a null
	/// range object.
	/// </summary>
	private Quantum lm = new Quantum();

	private int lp = 1;

	/// <summary>
	/// OrganizeFiles starts as NodeSubfolder.
	/// </summary>
	private OrganizeFiles lq = OrganizeFiles.NodeSubfolder;

	[XmlAttribute]
	public string Location
	{
		get
		{
			return A.ZTV.C.Invoke(this);
		}
		set
		{
			A.MTV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public string FilenameFormat
	{
		get
		{
			return A.PTV.C.Invoke(this);
		}
		set
		{
			A.VTV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int Mode
	{
		get
		{
			return A.ITV.C.Invoke(this);
		}
		set
		{
			A.QTV.C.Invoke(this, value);
		}
	}

	public Resolution Resolution
	{
		get
		{
			return A.DTV.C.Invoke(this);
		}
		set
		{
			A.GTV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int TileCount
	{
		get
		{
			return A.YTV.C.Invoke(this);
		}
		set
		{
			A.XTV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int Overlap
	{
		get
		{
			return A.HTV.C.Invoke(this);
		}
		set
		{
			A.KTV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public bool IsSelectiveBuild
	{
		get
		{
			return A.UTV.C.Invoke(this);
		}
		set
		{
			A.OTV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public string[] SelectedTiles
	{
		get
		{
			return A.FTV.C.Invoke(this);
		}
		set
		{
			A.NTV.C.Invoke(this, value);
		}
	}

	public Quantum Range
	{
		get
		{
			return A.BTV.C.Invoke(this);
		}
		set
		{
			A.WTV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public bool FlipY
	{
		get
		{
			return A.LTV.C.Invoke(this);
		}
		set
		{
			A.JTV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public bool SaveTOR
	{
		get
		{
			return A.RZV.C.Invoke(this);
		}
		set
		{
			A.CZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public int UseBakes
	{
		get
		{
			return A.SZV.C.Invoke(this);
		}
		set
		{
			A.EZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public OrganizeFiles OrganizeFiles
	{
		get
		{
			return A.AZV.C.Invoke(this);
		}
		set
		{
			A.TZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public bool PreserveTiledCache
	{
		get
		{
			return A.ZZV.C.Invoke(this);
		}
		set
		{
			A.MZV.C.Invoke(this, value);
		}
	}

	[XmlAttribute]
	public string CustomReferenceImage
	{
		get
		{
			return A.PZV.C.Invoke(this);
		}
		set
		{
			A.VZV.C.Invoke(this, value);
		}
	}
}
