/*
 * Builds a list of Flub entries that describe the parameter properties of a type, found by
 * reflection, and can write that list out as indented JSON. Descriptions from an earlier list are
 * carried over by matching names without regard to case. NodeShortcodeManager keeps per-node
 * shortcode overrides in shortcodes.json in the settings folder. Load reads and normalizes them,
 * and Save normalizes them and writes them through a temp file. Both then apply the effective
 * shortcode to every PluginRegistry metadata entry and reload presets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalsaTec.Gaea
{
    public static class FlubBuilder
    {
        /// <summary>
        /// Works through the properties in order. For each one it may add a group entry, when
        /// FindAttribute returns a GroupAttribute, and then an entry for the property itself if it
        /// has a ParameterAttribute. So a property without one still adds its group entry, and each
        /// grouped property adds another copy of that group.
        /// </summary>
        public static Flub[] BuildFlubs(IEnumerable<PropertyInfo> properties, Flub[] existingFlubs = null)
        {
            List<Flub> flubs = new List<Flub>();
            foreach (PropertyInfo property in properties)
            {
                string displayName = property.GetDisplayName();
                // The first earlier entry whose name matches the display name, ignoring case, is
                // used. This is null when no earlier list was given.
                Flub existingFlub = (existingFlubs != null) ? existingFlubs.FirstOrDefault(x => string.Equals(x.Name, displayName, StringComparison.CurrentCultureIgnoreCase)) : null;
                GroupAttribute groupAttribute = property.FindAttribute(typeof(GroupAttribute)) as GroupAttribute;
                if (groupAttribute != null)
                {
                    // The group's description is looked up only among earlier entries marked
                    // IsGroup. It stays null when none match, and SaveFlubsJson then leaves it
                    // out.
                    flubs.Add(new Flub
                    {
                        Name = groupAttribute.Name,
                        Description = existingFlubs?.FirstOrDefault(x => x.IsGroup == true && string.Equals(x.Name, groupAttribute.Name, StringComparison.CurrentCultureIgnoreCase))?.Description,
                        IsGroup = true
                    });
                }
                // Only attributes declared on the property itself are considered (inherit: false),
                // and the first ParameterAttribute wins.
                ParameterAttribute parameterAttribute = property.GetCustomAttributes(inherit: false).OfType<ParameterAttribute>().FirstOrDefault();
                if (parameterAttribute == null)
                {
                    continue;
                }
                // List, sub-tool, resolution and curve pickers are written as enums too; a non-enum
                // property type gets no enum values.
                if (property.PropertyType.IsEnum || parameterAttribute.ParameterType == Parameters.List || parameterAttribute.ParameterType == Parameters.SubTool || parameterAttribute.ParameterType == Parameters.ResolutionPicker || parameterAttribute.ParameterType == Parameters.CurvePicker)
                {
                    Flub enumFlub = new Flub
                    {
                        Name = displayName,
                        Description = NormalizeDesc(existingFlub?.Description),
                        Type = "Enum",
                        Flubs = (property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType) : Array.Empty<string>()).Select(delegate (string name)
                        {
                            // A description that is missing, blank or "T" becomes the "<desc>"
                            // placeholder. For example, an earlier value "T" becomes "" in
                            // NormalizeDesc and then "<desc>".
                            string description = NormalizeDesc(existingFlub?.Flubs?.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase))?.Description);
                            if (string.IsNullOrEmpty(description))
                            {
                                description = "<desc>";
                            }
                            return new Flub
                            {
                                Name = name,
                                Description = description,
                                Type = "EnumValue"
                            };
                        }).ToArray()
                    };
                    flubs.Add(enumFlub);
                }
                else
                {
                    // This is the short CLR type name, so a float property is written as "Single".
                    string type = property.PropertyType.Name;
                    // Macro and Action parameters are listed as "Command" whatever their property
                    // type.
                    if (parameterAttribute.ParameterType == Parameters.Macro || parameterAttribute.ParameterType == Parameters.Action)
                    {
                        type = "Command";
                    }
                    flubs.Add(new Flub
                    {
                        Name = displayName,
                        Description = NormalizeDesc(existingFlub?.Description),
                        Type = type
                    });
                }
            }
            return flubs.ToArray();
        }
        public static void SaveFlubsJson(String path, Flub[] flubs)
        {
            // Members left null, such as a description no earlier entry supplied, are omitted from
            // the output.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            String json = JsonConvert.SerializeObject(flubs, Formatting.Indented, settings);
            File.WriteAllText(path, json, Encoding.UTF8);
        }
        private static string NormalizeDesc(string s)
        {
            // Null, whitespace and the literal "T" all become "", so callers treat them as having
            // no description.
            if (string.IsNullOrWhiteSpace(s) || s == "T") return "";
            return s;
        }

    }
    static class NodeShortcodeManager
    {
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Default holds the original shortcode of each non-hidden plugin. Overrides holds only the
        /// normalized user overrides, keyed by plugin name with ordinal comparison.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Default { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public static IReadOnlyDictionary<string, string> Overrides { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);

        private static string FilePath => Path.Combine(Paths.Settings, "shortcodes.json");

        internal static void Load()
        {
            // A missing file or folder gives an empty set of overrides. Other read or JSON errors
            // propagate.
            var loaded = Normalize(ReadOverrides(FilePath));
            var defaults = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, metadata) in PluginRegistry.Metadata.Where(static x => !x.Value.IsHidden))
                defaults.Add(name, metadata.OriginalShortcode);

            // Metadata is updated before either property is reassigned, so if this throws, the
            // previous Default and Overrides stay in place.
            ApplyToMetadata(loaded);
            Default = defaults;
            Overrides = loaded;
        }

        internal static void Save(IReadOnlyDictionary<string, string> overrides)
        {
            ArgumentNullException.ThrowIfNull(overrides);
            var normalized = Normalize(overrides);
            // The file is written first, so a failed write leaves metadata and Overrides
            // unchanged.
            WriteOverrides(FilePath, normalized);
            ApplyToMetadata(normalized);
            Overrides = normalized;
        }

        private static void ApplyToMetadata(IReadOnlyDictionary<string, string> overrides)
        {
            // Every entry is reset, hidden ones too. A plugin with no override goes back to
            // OriginalShortcode, so a dropped override is reverted.
            foreach (var (name, metadata) in PluginRegistry.Metadata)
                metadata.ShortCode = overrides.TryGetValue(name, out var shortcode) ? shortcode : metadata.OriginalShortcode;

            // Presets are reloaded after the shortcodes change.
            PresetService.LoadAllPresets();
        }

        /// <summary>
        /// Drops pairs with a blank name or shortcode and trims the shortcode, but not the name. It
        /// also drops overrides that equal the plugin's original shortcode, ignoring case. For
        /// example, if a plugin's original is "ab", then " AB " is dropped and " xy " is stored as
        /// "xy". Names not found in the registry are kept.
        /// </summary>
        private static Dictionary<string, string> Normalize(IReadOnlyDictionary<string, string> overrides)
        {
            var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, shortcode) in overrides)
            {
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(shortcode))
                    continue;

                var cleanShortcode = shortcode.Trim();
                if (!PluginRegistry.Metadata.TryGetValue(name, out var metadata) ||
                    !string.Equals(cleanShortcode, metadata.OriginalShortcode, StringComparison.OrdinalIgnoreCase))
                    normalized.Add(name, cleanShortcode);
            }

            return normalized;
        }

        private static Dictionary<string, string> ReadOverrides(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                // A JSON null literal deserializes to null and is turned into a JsonException.
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
                    ?? throw new System.Text.Json.JsonException("Expected an object in shortcodes.json.");
            }
            catch (FileNotFoundException) { return new Dictionary<string, string>(); }
            catch (DirectoryNotFoundException) { return new Dictionary<string, string>(); }
        }

        private static void WriteOverrides(string path, IReadOnlyDictionary<string, string> overrides)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temp file sits in the same folder as the target with a unique name, so the move
            // below replaces the target in one step.
            var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                // CreateNew fails instead of reusing an existing file. Flush(true) pushes the data
                // to disk before the rename.
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
                {
                    System.Text.Json.JsonSerializer.Serialize(stream, overrides, JsonOptions);
                    stream.Flush(true);
                }
                File.Move(tempPath, path, true);
            }
            catch
            {
                // Removing the temp file is best-effort, and the original exception is rethrown.
                try { File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }
        }
    }
}
