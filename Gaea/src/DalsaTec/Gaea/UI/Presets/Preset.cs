/*
 * Holds one preset as plain mutable data: its kind, the type name it applies to, a display name, a
 * description, a JSON payload and a string metadata map, each behind a get/set property with no
 * checks. ShortCode is the only computed member: a stored code wins, and otherwise one is built
 * from the capital letters of Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalsaTec.Gaea.UI.Presets;

public class Preset
{
    private PresetType type;

    private string applicableType;

    private string name;

    private string description;

    private string json;

    private Dictionary<string, string> metadata;

    public PresetType Type
    {
        get
        {
            return type;
        }
        set
        {
            type = value;
        }
    }

    public string ApplicableType
    {
        get
        {
            return applicableType;
        }
        set
        {
            applicableType = value;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    public string Description
    {
        get
        {
            return description;
        }
        set
        {
            description = value;
        }
    }

    public string Json
    {
        get
        {
            return json;
        }
        set
        {
            json = value;
        }
    }

    /// <summary>
    /// The map is handed out and replaced by reference, so edits made through this property change
    /// the preset's own dictionary; it stays null until assigned.
    /// </summary>
    public Dictionary<string, string> Metadata
    {
        get
        {
            return metadata;
        }
        set
        {
            metadata = value;
        }
    }

    private string shortCode;

    public string ShortCode
    {
        // A short code given when the preset is made (the built-in presets' "lg", "rg" ...) is kept as given.
        set => shortCode = value;
        get
        {
            // A null or empty stored code falls through to derivation: Name "Rocky Ridge
            // Mountains" yields "RRM", and a name with no capitals yields an empty string, since
            // the fold starts from "".
            if (!string.IsNullOrEmpty(shortCode)) return shortCode;
            // A null Name makes the LINQ call throw, and the catch turns that into an empty
            // string.
            try
            {
                return Name.Where(char.IsUpper).Aggregate("", (string current, char c) => current + c);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
