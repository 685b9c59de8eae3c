/*
 * Keeps an in-memory list of node presets, built from preset files in a folder plus presets
 * generated in code from registered node types. Initialize sets the folder, and LoadAllPresets or
 * SavePreset read and write that folder. Saving writes one file and then reloads the whole list,
 * and the lookup methods search that static list. A preset stores a node's property values as a
 * JSON dictionary. Applying a preset turns that dictionary back into values, passes them to the
 * node and then raises NodePresetApplied.
 */
using System.Reflection;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Serilog;
using System.IO;

namespace DalsaTec.Gaea;

public static class PresetService
{
    #region Fields

    /// <summary>
    /// LoadAllPresets assigns a new list here rather than clearing this one, so a reference kept
    /// from before a reload still points at the old contents.
    /// </summary>
    public static List<Preset> Presets = new List<Preset>();
    public static string PresetExtension = ".preset";

    #endregion
    
    #region Public Methods

    /// <summary>
    /// Stays null until Initialize runs; with no folder, LoadAllPresets finds no directory and
    /// leaves only an empty list.
    /// </summary>
    public static string PresetFolder;

    public static void Initialize(string location)
    {
        PresetFolder = location;
        if (!Directory.Exists(PresetFolder))
            Directory.CreateDirectory(PresetFolder);
    }

    internal static void MigrateDataToDocs()
    {
        try
        {
            // The delete runs only after the copy returns, so a failed copy leaves the old folder
            // in place and the exception is only logged.
            if (Directory.Exists(Paths.Data + @"\Presets"))
            {
                FileHelpers.CopyDirectory(Paths.Data + @"\Presets", Paths.Presets);
                Directory.Delete(Paths.Data + @"\Presets", true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.ToString());
        }
    }

    // Helps the Preset methods
    internal static string StoreProperties(PropertyInfo[] properties, Node node)
    {
        // Each property name becomes a key holding the value read from the node, and Json.NET
        // serializes the values as they are.
        var dictionary = new Dictionary<string, object>();
        foreach (var property in properties)
        {
            var key = property.Name;
            var value = property.GetValue(node);
            
            dictionary.Add(key, value);
        }

        return JsonConvert.SerializeObject(dictionary);
    }

    public delegate void NodePresetAppliedHandler();

    /// <summary>
    /// Raised when a node has finished applying a preset, unless the caller
    /// asked to skip the event.
    /// </summary>
    public static event NodePresetAppliedHandler NodePresetApplied;

    private static void OnNodePresetApplied()
    {
        NodePresetApplied?.Invoke();
    }

    internal static Dictionary<string, object> GetProperties(string json, Node node)
    {
        // Json.NET turns object values into its own forms, such as long or double for numbers and
        // JObject for nested objects, so ApplyParameterValues receives those forms rather than the
        // original property types.
        return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
    }

    public static void LoadAllPresets()
    {
        Presets = new List<Preset>();
        if (!Directory.Exists(PresetFolder))
        {
            return;
        }

        var list = Directory.GetFiles(PresetFolder, $"*{PresetExtension}");
        var newer = new List<Preset>();
        foreach (var file in list)
        {
            var preset = FileHelpers.LoadFromFile<Preset>(file);
            if (preset == null) continue;
            var keys = Enumerable
                .AsEnumerable(PluginRegistry.Metadata.Keys);
            // A file preset is kept only when its ApplicableType matches a key in
            // PluginRegistry.Metadata; files for unknown types are skipped without a message.
            if (keys.Any(p => p == preset.ApplicableType)) 
                newer.Add(preset);
        }
        // File presets go ahead of generated ones, so FirstOrDefault lookups prefer a file preset
        // when both share a name and type.
        Presets.AddRange(newer);
        Presets.AddRange(GetProxyPresets());
    }

    public static void SavePreset(Preset preset, string label)
    {
        // For example, type Erosion with label Soft gives PresetFolder\Erosion--Soft.preset.
        var name = $"{preset.ApplicableType}--{label}";
        var file = $@"{PresetFolder}\{name}{PresetExtension}";
        var partial = false;
        try
        {
            // A label of _default overwrites the existing file. Any other name clash gets a
            // suffix, such as Erosion--Soft--a1b2c3.preset with the preset renamed to Soft
            // (a1b2c3).
            if (File.Exists(file) && label != "_default")
            {
                var guid = Guid.NewGuid().ToString("N").Substring(0, 6);
                name = $"{name}--{guid}";
                preset.Name = $"{label} ({guid})";
                file = $@"{PresetFolder}\{name}{PresetExtension}";
            }

            // The flag is set only when the file did not exist before, so a failed write deletes
            // only a newly created file and never an overwritten one.
            partial = !File.Exists(file);
            FileHelpers.SaveToFile(file, preset);
            partial = false;
            LoadAllPresets();

        }
        catch (Exception ex)
        {
            Log.Error("Failed to create Preset.");
            Log.Error(ex.ToString());
            if (partial)
                FileHelpers.TryDelete(file);
        }
    }

    public static Preset GetPresetByName(string name)
    {
        // Returns the first match in list order, or null when nothing matches.
        return Presets.FirstOrDefault(x => x.Name == name);
    }

    public static Preset GetPresetByName(string name, string type)
    {
        return Presets.FirstOrDefault(x => x.Name == name && x.ApplicableType == type);
    }

    public static Preset GetDefaultPreset(string type)
    {
        // The name _default marks the one preset per type that SavePreset overwrites instead of
        // giving a suffix.
        return Presets.FirstOrDefault(x => x.Name == "_default" && x.ApplicableType == type);
    }

    public static List<Preset> GetPresetsByType(string Type)
    {
        return Presets.Where(p => p.ApplicableType == Type).ToList();
    }

    public static Preset CreatePreset(string name, Node node, string shortcode = "")
    {
        var preset = CreatePreset(node, node.GetProperties(), shortcode);
        preset.Name = name;
        return preset;
    }
    
    /// <summary>
    /// Only the properties passed in are captured; the other overload passes all of
    /// node.GetProperties().
    /// </summary>
    public static Preset CreatePreset(Node node, PropertyInfo[] properties, string shortcode = "")
    {
        return new Preset
        {
            // only supporting node presets
            ApplicableType = node.Metadata.Name,
            Type = PresetType.Node,
            ShortCode = shortcode,
            Json = StoreProperties(properties, node)
        };
    }

    public static void ApplyPreset(Node node, Preset preset, bool skipEvent = false)
    {
        var values = GetProperties(preset.Json, node);
        node.ApplyParameterValues(values);

        // Callers that apply several presets in a row can pass skipEvent to keep the event from
        // firing for each one.
        if (!skipEvent)
            OnNodePresetApplied();
    }

    #endregion

    #region Private Methods

    internal static List<Preset> GetProxyPresets()
    {
        // Each of these sets one mode or type property on a newly constructed node and records all
        // of that node's properties.
        var betterPresets = new List<Preset>(new[]
        {
            CreatePreset("LinearGradient", new Gradient {Type = GradientType.Linear}, "lg"),
            CreatePreset("RadialGradient", new Gradient {Type = GradientType.Radial}, "rg"),
            CreatePreset("Cone", new Gradient {Type = GradientType.Cone}, "con"),
            CreatePreset("Hemisphere", new Gradient {Type = GradientType.Hemisphere}, "do"),
            CreatePreset("RGBSplit", new RGB {Mode = RGBOperation.Split}, "rsp"),
            CreatePreset("RGBMerge", new RGB {Mode = RGBOperation.Merge}, "rm"),
            CreatePreset("Splat", new RGB {Mode = RGBOperation.Splat}, "spl"),
            CreatePreset("Transpose", new Combine {Mechanism = BlendMechanism.Transpose}, "tx"),
            CreatePreset("Wizard1", new Wizard {Type = WizardType.Erosion1}, "z1"),
            CreatePreset("Wizard2", new Wizard {Type = WizardType.Erosion2}, "z2"),
            CreatePreset("Crumble", new Glaciation {Mode = GlaciationMode.Crumble}, "cru"),
            CreatePreset("Whorl", new Swirl {Mode = SwirlType.Whorl}, "wh"),
        });

        // Creates one NodePrime preset per enum option for each type that exposes one. A type
        // named T with short code t and options A and B gives T A with code t1 and the property
        // set to 0, then T B with code t2 and the property set to 1.
        foreach (var (_, md) in PluginRegistry.Metadata)
        {
            var item = md.Instance.GetEnumOptionsWithProperty();
            if (item?.Property == null) continue;
            var index = 1;
            foreach (var s in item.Value.Options)
            {
                var name = $"{md.Name} {s}";
                var shortcode = $"{md.ShortCode}{index}";
                var node = md.Create();
                // The index counts from 1 for the short code, so index minus one is the zero-based
                // option value.
                item.Value.Property.SetValue(node, index - 1);
                var prime = CreatePreset(name, node, shortcode);
                prime.Type = PresetType.NodePrime;
                betterPresets.Add(prime);
                index++;
            }
        }

        return betterPresets;
    }

    #endregion
}
