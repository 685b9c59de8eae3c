using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Fx.Structure.Logic;

/// <summary>
/// Our metalinks are encoded within a `TIFF` using the following per-page structure:
/// 
/// ImageDescription -> JSON string encoded with this format (if the tag is ImageDescription)
/// 
/// If this info were to be present via some other means (expanding tag usage to PerPage is hard)
/// we might want to use one of these tags:
/// 
/// {	{ "guid", new[] { TiffTag.DOCUMENTNAME } },
///		{ "resolution", new[] { TiffTag.SUBFILETYPE } },
///		{ "channels", new[] { TiffTag.PLANARCONFIG, TiffTag.SAMPLESPERPIXEL } },
///		{ "min", new[] { TiffTag.SMINSAMPLEVALUE } },
///		{ "max", new[] { TiffTag.SMAXSAMPLEVALUE } },
///	}
/// </summary>
public class MetaDictionary : Dictionary<string, string>
{
    /// <summary>
    /// Seeds five keys. Resolution, Channels and RenderIntent are not among them.
    /// </summary>
    public MetaDictionary()
    {
        this["ChargeType"] = "";
        this["Comment"] = "";
        this["Source"] = "Gaea 2";
        this["Stage"] = "Landscaping";
        this["Title"] = "";
    }

    [Newtonsoft.Json.JsonIgnore]
    internal Guid Guid
    {
        // Reading this inserts a new GUID when the key is missing, so the first read changes the
        // dictionary. A present but malformed value gives Guid.Empty.
        get
        {
            if (!ContainsKey("Image GUID"))
            {
                this["Image GUID"] = Guid.NewGuid().ToString();
            }
            if (!Guid.TryParse(this["Image GUID"], out var result))
                return Guid.Empty;
            return result;
        }
    }
    [Newtonsoft.Json.JsonIgnore]
    internal int Resolution
    {
        get
        {
            // A missing key throws KeyNotFoundException from the indexer. Unparsable text gives 0.
            if (!int.TryParse(this["Resolution"], out var result))
                return 0;
            return result;
        }
    }
    [Newtonsoft.Json.JsonIgnore]
    internal int Channels
    {
        get
        {
            // Same rules as Resolution: a missing key throws and bad text gives 0.
            if (!int.TryParse(this["Channels"], out var result))
                return 0;
            return result;
        }
    }
    [Newtonsoft.Json.JsonIgnore]
    internal float Min
    {
        get
        {
            if (!ContainsKey("Min"))
                return 0f;
            if (!float.TryParse(this["Min"], out var result))
                return 0f;
            return result;
        }
    }
    [Newtonsoft.Json.JsonIgnore]
    internal float Max
    {
        get
        {
            // A missing or unparsable Max gives 10000. Parsing uses the current culture.
            if (!ContainsKey("Max"))
                return 10000f;
            if (!float.TryParse(this["Max"], out var result))
                return 10000f;
            return result;
        }
    }
    [Newtonsoft.Json.JsonIgnore]
    internal RenderIntent RenderIntent { get
        {
            // A missing key or an unknown name falls back to Default. Matching is case-sensitive,
            // and numeric strings such as "2" (Mask) also parse.
            try
            {
                return (RenderIntent)Enum.Parse(typeof(RenderIntent), this["RenderIntent"]);
            }
            catch (Exception) { return RenderIntent.Default; }
        }
    }
}
