/*
 * Builds a flat list of Flub descriptors from the properties that carry a ParameterAttribute, and
 * writes that list to disk as indented UTF-8 JSON. Descriptions are carried over from an earlier
 * Flub array, matched case-insensitively by name, after NormalizeDesc has cleared blank or
 * "?"-prefixed text. Parameters that pick from a set of values become "List" entries whose Choices
 * hold one "Option" child per enum name. All other parameters get their type's friendly name, or
 * "Text" for text parameters. A GroupAttribute inserts a group entry just before its property's
 * own entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Logic
{
    public static class FlubBuilder
    {
        public static Flub[] BuildFlubs(IEnumerable<PropertyInfo> properties, Flub[]? existingFlubs = null)
        {
            var flubs = new List<Flub>();

            foreach (var property in properties)
            {
                var displayName = property.DisplayName();
                // Looked up once per property and reused both for the entry's own description and
                // for its per-choice descriptions.
                var existingFlub = existingFlubs?.FirstOrDefault(x => string.Equals(x.Name, displayName, StringComparison.OrdinalIgnoreCase));
                var groupAttribute = Attribute.GetCustomAttribute(property, typeof(GroupAttribute));
                // The group entry is added even when the property has no ParameterAttribute, so a
                // group heading can appear with nothing under it.
                if (groupAttribute is GroupAttribute groupFlub)
                {
                    flubs.Add(new Flub
                    {
                        Name = groupFlub.Name,
                        Description = NormalizeDesc(existingFlubs?.FirstOrDefault(x => string.Equals(x.Name, groupFlub.Name, StringComparison.OrdinalIgnoreCase))?.Description),
                        Group = true
                    });
                }
                var parameter = property.GetCustomAttributes(false).OfType<ParameterAttribute>().FirstOrDefault();
                if (parameter != null)
                {
                    bool isOption = property.PropertyType.IsEnum;
                    if (!isOption)
                    {
                        var parameterType = parameter.Type;
                        // The range test depends on the declared order of Parameters values, so
                        // every value from List to Sequence counts as a set of choices.
                        isOption = parameterType == Parameters.Choice || (parameterType >= Parameters.List && parameterType <= Parameters.Sequence);
                    }
                    if (isOption)
                    {
                        flubs.Add(
                            new Flub()
                            {
                                Name = displayName,
                                Description = NormalizeDesc(existingFlub?.Description),
                                Type = "List",
                                Choices = (property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType) : Array.Empty<string>()).Select(name =>
                                {
                                    var existingChoice = existingFlub?.Choices?.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                                    var desc = NormalizeDesc(existingChoice?.Description);
                                    if (string.IsNullOrWhiteSpace(desc))
                                    {
                                        // The "???" placeholder starts with "?", so on the next
                                        // rebuild NormalizeDesc clears it and it comes back as
                                        // "???" again. An undescribed option therefore stays
                                        // marked until someone writes a real description.
                                        desc = "???";
                                    }
                                    return new Flub()
                                    {
                                        Name = name,
                                        Description = desc,
                                        Type = "Option"
                                    };
                                }).ToArray()
                            });
                    }
                    else
                    {
                        string type = property.PropertyType.GetFriendlyName();
                        var pt = parameter.Type;
                        // Like the list test, this uses the enum's order, treating every value
                        // from Text to MultilineText as plain text whatever the property's CLR
                        // type.
                        var isText = pt >= Parameters.Text && pt <= Parameters.MultilineText;
                        if (isText)
                        {
                            type = "Text";
                        }
                        flubs.Add(new Flub
                        {
                            Name = displayName,
                            Description = NormalizeDesc(existingFlub?.Description),
                            Type = type,
                        });
                    }
                }
            }

            return [.. flubs];
        }

        public static void SaveFlubsJson(string path, Flub[] flubs)
        {
            // Null-valued members are left out of the JSON rather than written as null.
            string json = JsonConvert.SerializeObject(flubs, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        /// <summary>
        /// Returns "" for null, whitespace or any text starting with "?", and the text unchanged
        /// otherwise. For example "???" gives "", while "Blur radius" is kept as is.
        /// </summary>
        private static string NormalizeDesc(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return "";
            }
            if (!s.StartsWith("?"))
            {
                return s;
            }
            return "";
        }
    }
}
