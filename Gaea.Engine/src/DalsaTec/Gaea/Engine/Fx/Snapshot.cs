/*
 * Value type for a snapshot: name, description, time, version number and type.
 */
using System;

namespace DalsaTec.Gaea.Engine.Fx;

public struct Snapshot
{
	private string fmh;

	private string fmi;

	private DateTime fmj;

	private int fmk;

	private SnapshotType fml;

	public string Name
	{
		// The getters are readonly, so reading through a readonly field or an in parameter needs
		// no defensive copy. As with any struct, setting a property on a copy leaves the original
		// unchanged.
		readonly get
		{
			return fmh;
		}
		set
		{
			fmh = value;
		}
	}

	public string Description
	{
		readonly get
		{
			return fmi;
		}
		set
		{
			fmi = value;
		}
	}

	public DateTime Timecode
	{
		readonly get
		{
			return fmj;
		}
		set
		{
			fmj = value;
		}
	}

	public int Version
	{
		readonly get
		{
			return fmk;
		}
		set
		{
			fmk = value;
		}
	}

	public SnapshotType Type
	{
		readonly get
		{
			return fml;
		}
		set
		{
			fml = value;
		}
	}
}
