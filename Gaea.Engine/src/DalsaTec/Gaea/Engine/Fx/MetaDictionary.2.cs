/*
 * Keeps metadata as string pairs, starting with five entries, and offers typed read-only views
 * that parse the strings on every read. When a value can't be read, each view falls back to a
 * resource-table default. Newtonsoft.Json skips the typed views, so only the raw entries are
 * serialized.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Fx;

public class MetaDictionary : Dictionary<string, string>
{
	public MetaDictionary()
	{
		base[ResourceStrings.LookupString(1291)] = ResourceStrings.LookupString(1284);
		base[ResourceStrings.LookupString(1286)] = ResourceStrings.LookupString(2049);
		base[ResourceStrings.LookupString(2107)] = ResourceStrings.LookupString(2091);
		base[ResourceStrings.LookupString(2166)] = ResourceStrings.LookupString(2156);
		base[ResourceStrings.LookupString(2148)] = ResourceStrings.LookupString(1284);
	}

	[Newtonsoft.Json.JsonIgnore]
	internal Guid Guid
	{
		get
		{
			// The first read stores a new GUID string, so later reads return the same value; this
			// getter therefore changes the dictionary.
			if (!ContainsKey(ResourceStrings.LookupString(2524)))
			{
				base[ResourceStrings.LookupString(2524)] = Guid.NewGuid().ToString();
			}
			// A stored value that isn't a GUID gives Guid.Empty and stays in place.
			if (!Guid.TryParse(base[ResourceStrings.LookupString(2524)], out var result))
			{
				return Guid.Empty;
			}
			return result;
		}
	}

	[Newtonsoft.Json.JsonIgnore]
	internal int Resolution
	{
		get
		{
			// The key is read without a presence check, unlike Min and Max; only a value that
			// fails to parse falls back.
			if (!int.TryParse(base[ResourceStrings.LookupString(3420)], out var result))
			{
				return ResourceArrays.GetInt32(1);
			}
			return result;
		}
	}

	[Newtonsoft.Json.JsonIgnore]
	internal int Channels
	{
		get
		{
			if (!int.TryParse(base[ResourceStrings.LookupString(3444)], out var result))
			{
				return ResourceArrays.GetInt32(1);
			}
			return result;
		}
	}

	[Newtonsoft.Json.JsonIgnore]
	internal float Min
	{
		get
		{
			if (!ContainsKey(ResourceStrings.LookupString(3739)))
			{
				return ResourceArrays.GetSingle(7);
			}
			if (!float.TryParse(base[ResourceStrings.LookupString(3739)], out var result))
			{
				return ResourceArrays.GetSingle(7);
			}
			return result;
		}
	}

	[Newtonsoft.Json.JsonIgnore]
	internal float Max
	{
		get
		{
			if (!ContainsKey(ResourceStrings.LookupString(3734)))
			{
				return ResourceArrays.GetSingle(1);
			}
			if (!float.TryParse(base[ResourceStrings.LookupString(3734)], out var result))
			{
				return ResourceArrays.GetSingle(1);
			}
			return result;
		}
	}

	[Newtonsoft.Json.JsonIgnore]
	internal RenderIntent RenderIntent
	{
		get
		{
			try
			{
				// Enum.Parse takes a member name or a numeric string; a missing key or unknown
				// name throws and is caught below.
				return (RenderIntent)Enum.Parse(typeof(RenderIntent), base[ResourceStrings.LookupString(3712)]);
			}
			catch (Exception)
			{
				return (RenderIntent)ResourceArrays.GetInt32(1);
			}
		}
	}
}
