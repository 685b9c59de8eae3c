/*
 * Upgrades one serialized node object in place. Migrate normalizes the node's type name and looks
 * up a MigrationRule for it, then runs that rule on a deep clone. It sets the clone's type
 * property to the resolved target type and checks the clone against that type's JSON contract in
 * Promote, then copies the clone's properties back into the caller's object. Lossy steps append an
 * entry to a migration log, a JSON array stored as a compact string on the node, and pass a
 * message to Context.Warning when one is set. The returned Result gives the old and new type names
 * and renames connection ports.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Services.IO;

public static class Gaea2NodeMigration
{
    /// <summary>
    /// Options passed unchanged to every migration action. ResolveCLUT is only invoked by
    /// PromoteLegacyClut, which passes it the node being migrated.
    /// </summary>
    public sealed class Context
    {
        public Func<JObject, Guid?>? ResolveCLUT { get; init; }

        public bool AllowLossyMigration { get; init; }

        /// <summary>
        /// Receives readable messages for each lossy step. When it is null, nothing is reported,
        /// but the log entries are still written to the node.
        /// </summary>
        public Action<string>? Warning { get; init; }
    }

    /// <summary>
    /// Returned by Migrate so callers can rewrite connections: OldType is the normalized serialized
    /// name and NewType is the rule's short target name, before ResolveTypeName expands it.
    /// </summary>
    public sealed record Result(
        string OldType,
        string NewType,
        IReadOnlyDictionary<string, string>? InputPorts = null,
        IReadOnlyDictionary<string, string>? OutputPorts = null)
    {
        public string RemapInput(string name) => Remap(InputPorts, name);
        public string RemapOutput(string name) => Remap(OutputPorts, name);

        /// <summary>
        /// A null map or a name that is not in the map passes through unchanged. For example, with
        /// the map {a→b}, "a" gives "b" and "c" gives "c".
        /// </summary>
        private static string Remap(IReadOnlyDictionary<string, string>? map, string name)
            => map is not null && map.TryGetValue(name, out string? newName) ? newName : name;
    }

    /// <summary>
    /// TargetType is a short name that ResolveTypeName expands later. Migration edits the cloned
    /// node. InputPorts2 and OutputPorts2 are copied into Result unchanged.
    /// </summary>
    private sealed record MigrationRule(
        string TargetType,
        Action<JObject, Context> Migration,
        IReadOnlyDictionary<string, string>? InputPorts2 = null,
        IReadOnlyDictionary<string, string>? OutputPorts2 = null);

    /// <summary>
    /// Keyed by normalized type name with case-sensitive ordinal matching, and several old names
    /// can share one target. Entries made with new MigrationRule or SetValueRule run their action
    /// alone. Entries made with ReplacementRule also log the whole original node and raise a
    /// warning. The indexer initializer means that if two keys resolve to the same string, the
    /// later entry replaces the earlier one instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, MigrationRule> Rules = new(StringComparer.Ordinal)
    {
        [StringTable.Lookup(3783)] = new(StringTable.Lookup(3830), RenameCoreProperties),
        [StringTable.Lookup(3615)] = new(StringTable.Lookup(3830), RenameCoreProperties),
        [StringTable.Lookup(3597)] = ReplacementRule(StringTable.Lookup(3642), SetFlagFalse),
        [StringTable.Lookup(3636)] = ReplacementRule(StringTable.Lookup(3627), RemoveLegacyFields),
        [StringTable.Lookup(3620)] = ReplacementRule(StringTable.Lookup(3659), RemoveObsoleteFields),
        [StringTable.Lookup(3651)] = ReplacementRule(StringTable.Lookup(3710), MigratePortsAndRemoveFields),
        [StringTable.Lookup(3695)] = ReplacementRule(StringTable.Lookup(3710), RemoveDeprecatedKeys),
        [StringTable.Lookup(3687)] = ReplacementRule(StringTable.Lookup(3978), MigrateRenamedSettings),
        [StringTable.Lookup(3971)] = ReplacementRule(StringTable.Lookup(4028), RemoveUnusedSettings),
        [StringTable.Lookup(4010)] = ReplacementRule(
            StringTable.Lookup(4015),
            RenameLegacyOption,
            null,
            PortMap((StringTable.Lookup(4004), StringTable.Lookup(4048)))),
        [StringTable.Lookup(4054)] = ReplacementRule(StringTable.Lookup(4045), ConvertExtraFields),

        [StringTable.Lookup(4093)] = SetValueRule(StringTable.Lookup(4076), StringTable.Lookup(4069), StringTable.Lookup(3858)),
        [StringTable.Lookup(3849)] = SetValueRule(StringTable.Lookup(4076), StringTable.Lookup(4069), StringTable.Lookup(3888)),
        [StringTable.Lookup(3895)] = SetValueRule(StringTable.Lookup(4076), StringTable.Lookup(4069), StringTable.Lookup(3895)),
        [StringTable.Lookup(3876)] = SetValueRule(StringTable.Lookup(4076), StringTable.Lookup(4069), StringTable.Lookup(3876)),

        [StringTable.Lookup(3935)] = new(StringTable.Lookup(3710), UpgradeSimpleNode),
        [StringTable.Lookup(3916)] = new(StringTable.Lookup(3710), UpgradeWithFlagValue),
        [StringTable.Lookup(3907)] = new(StringTable.Lookup(3710), PromoteLegacyClut),
        [StringTable.Lookup(3954)] = SetValueRule(StringTable.Lookup(3958), null, null),
        [StringTable.Lookup(3941)] = SetValueRule(StringTable.Lookup(4254), StringTable.Lookup(4242), StringTable.Lookup(4247)),
        [StringTable.Lookup(4237)] = new(
            StringTable.Lookup(4254),
            SetLegacyMarker,
            PortMap(
                (StringTable.Lookup(4286), StringTable.Lookup(4273)),
                (StringTable.Lookup(4277), StringTable.Lookup(4257)),
                (StringTable.Lookup(4261), StringTable.Lookup(4313)))),
        [StringTable.Lookup(4317)] = new(
            StringTable.Lookup(4254),
            SetDefaultMarker,
            PortMap(
                (StringTable.Lookup(4286), StringTable.Lookup(4273)),
                (StringTable.Lookup(4277), StringTable.Lookup(4257)),
                (StringTable.Lookup(4261), StringTable.Lookup(4313)),
                (StringTable.Lookup(4291), StringTable.Lookup(4124)))),
        [StringTable.Lookup(4112)] = SetValueRule(StringTable.Lookup(4112), StringTable.Lookup(4133), StringTable.Lookup(4191)),
        [StringTable.Lookup(4181)] = new(
            StringTable.Lookup(4112),
            MoveNestedSettings,
            PortMap((StringTable.Lookup(4508), StringTable.Lookup(4502)))),

        [StringTable.Lookup(4570)] = SetValueRule(StringTable.Lookup(4570), StringTable.Lookup(4069), StringTable.Lookup(4590)),
        [StringTable.Lookup(4583)] = SetValueRule(StringTable.Lookup(4570), StringTable.Lookup(4069), StringTable.Lookup(4590)),
        [StringTable.Lookup(4396)] = new(StringTable.Lookup(4570), SetVersionAndRename),
        [StringTable.Lookup(4473)] = SetValueRule(StringTable.Lookup(4570), StringTable.Lookup(4069), StringTable.Lookup(4738)),
        [StringTable.Lookup(4831)] = SetValueRule(StringTable.Lookup(4831), StringTable.Lookup(4242), StringTable.Lookup(4831)),
        [StringTable.Lookup(4634)] = SetValueRule(StringTable.Lookup(4831), StringTable.Lookup(4242), StringTable.Lookup(4634)),
        [StringTable.Lookup(4661)] = new(StringTable.Lookup(4679), SetDefaultSettings),
        [StringTable.Lookup(5011)] = new(StringTable.Lookup(4679), UpgradeVersionField),
        [StringTable.Lookup(5031)] = SetValueRule(StringTable.Lookup(5031), StringTable.Lookup(4242), StringTable.Lookup(5100)),
        [StringTable.Lookup(5103)] = new(StringTable.Lookup(5031), EnsureSeedValue),
        [StringTable.Lookup(4917)] = new(StringTable.Lookup(4917), UpgradeSeedAndFlags),
        [StringTable.Lookup(4931)] = new(StringTable.Lookup(3830), MigrateExposedPorts),
        [StringTable.Lookup(5264)] = new(StringTable.Lookup(5284), MigrateDisplayLayout),
        [StringTable.Lookup(5339)] = new(StringTable.Lookup(3958), DisableLegacyFlag),
        [StringTable.Lookup(5346)] = new(StringTable.Lookup(3958), ClearLegacyFlag),
        [StringTable.Lookup(5182)] = new(StringTable.Lookup(3958), ReplaceBooleanFlag),
        [StringTable.Lookup(5188)] = new(StringTable.Lookup(3958), WrapSettingsObject),
        [StringTable.Lookup(5526)] = new(StringTable.Lookup(3958), RenameAndRemovePorts),
        [StringTable.Lookup(5537)] = new(StringTable.Lookup(3710), RemoveLegacyAttributes),
    };

    /// <summary>
    /// Type names that cannot be upgraded. The value is the message placed in the exception that
    /// Migrate throws for that type.
    /// </summary>
    private static readonly Dictionary<string, string> UnsupportedNodeTypes = new(StringComparer.Ordinal)
    {
        [StringTable.Lookup(5623)] = StringTable.Lookup(5435),
    };

    /// <summary>
    /// One shared resolver, so contracts resolved by Promote are cached across calls instead of
    /// being rebuilt for each node.
    /// </summary>
    private static readonly DefaultContractResolver ContractResolver = new();

    /// <summary>
    /// Overwrites one property with a fixed value and renames two others. Each rename does nothing
    /// when its old name is absent.
    /// </summary>
    private static void RenameCoreProperties(JObject node, Context context)
    {
        node[StringTable.Lookup(30078)] = StringTable.Lookup(30067);
        RenameProperty(node, StringTable.Lookup(30061), StringTable.Lookup(30051));
        RenameProperty(node, StringTable.Lookup(30365), StringTable.Lookup(31122));
    }

    /// <summary>
    /// Wraps the action in RewriteNode, so the inner action runs first and then a log entry with
    /// the untouched original and targetType is appended. With a null inner, the node is only
    /// logged and retyped.
    /// </summary>
    private static MigrationRule ReplacementRule(
        string targetType,
        Action<JObject, Context>? inner = null,
        IReadOnlyDictionary<string, string>? inputPorts = null,
        IReadOnlyDictionary<string, string>? outputPorts = null)
    {
        return new MigrationRule(
            targetType,
            (node, context) => RewriteNode(node, context, inner, targetType),
            inputPorts,
            outputPorts);
    }

    /// <summary>
    /// Normalizes the name first, so namespaced or qualified names match the short keys. It also
    /// returns true for unsupported types, for which Migrate throws rather than upgrading.
    /// </summary>
    public static bool RequiresMigration(string typeName) =>
        Rules.ContainsKey(NormalizeType(typeName)) ||
            UnsupportedNodeTypes.ContainsKey(NormalizeType(typeName));

    /// <summary>
    /// Returns null and leaves the node untouched when the type property is missing or blank, or
    /// when no rule matches. The default "$type" is the property Newtonsoft.Json writes for type
    /// names.
    /// </summary>
    public static Result? Migrate(
        JObject node,
        Context context,
        string typeProperty = "$type")
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(context);
        string? serializedType = node[typeProperty]?.Value<string>();
        if (string.IsNullOrWhiteSpace(serializedType))
            return null;

        string normalizedType = NormalizeType(serializedType);
        // Throws before anything is changed, so the caller's node stays as it was read.
        if (UnsupportedNodeTypes.TryGetValue(normalizedType, out string? unsupportedMessage))
            throw NewSerializationError(node, unsupportedMessage);

        if (!Rules.TryGetValue(normalizedType, out MigrationRule? rule))
            return null;
        // This one name is returned unmigrated even though Rules holds an entry for it, so
        // RequiresMigration reports true for it while Migrate returns null.
        if (normalizedType == StringTable.Lookup(16424))
            return null;

        // All edits go to a clone. If the rule, GetEnum or type loading throws before ReplaceAll,
        // the caller's node keeps its original content.
        JObject candidate = (JObject)node.DeepClone();
        rule.Migration(candidate, context);
        string newTypeName = ResolveTypeName(rule.TargetType);

        // With throwOnError false, an unloadable name gives null instead of an exception, and the
        // error below then carries the expanded name.
        Type? nodeType = Type.GetType(newTypeName, throwOnError: false);
        if (nodeType is null)
            throw NewSerializationError(node, StringTable.Lookup(16467) + newTypeName);

        // The type property is set before Promote runs, and Promote always keeps the property
        // names on its fixed list.
        candidate[typeProperty] = newTypeName;
        Promote(candidate, nodeType, context);
        // Replaces every property of the caller's own JObject rather than swapping the object, so
        // any parent holding this node sees the upgraded content.
        node.ReplaceAll(candidate.Properties()
                                 .Select(CloneProperty)
                                 .ToArray());

        return new Result(normalizedType, rule.TargetType, rule.InputPorts2, rule.OutputPorts2);
    }

    /// <summary>
    /// Takes the snapshot before any edit, so the log entry keeps the values that are removed
    /// further down.
    /// </summary>
    private static void PromoteLegacyClut(JObject node, Context context)
    {
        JObject legacyData = CreateLegacySnapshot(node);

        // The ??= operator fills the property only when it is missing. A property present with a
        // JSON null value is a JValue rather than a C# null, so it is kept.
        node[StringTable.Lookup(20401)] ??= StringTable.Lookup(20467);

        // The resolver sees the node after the default above has been applied. A missing callback
        // leaves clut null and leads to the warning branch.
        Guid? clut = context.ResolveCLUT?.Invoke(node);
        List<string> warnings = new();

        // Guid.Empty counts as unresolved, the same as null.
        if (clut.HasValue && clut.Value != Guid.Empty)
        {
            node[StringTable.Lookup(20225)] = clut.Value.ToString(StringTable.Lookup(20230));
        }
        else
        {
            node.Remove(StringTable.Lookup(20225));
            // The message reads two properties that DropUnsupported removes below, so it has to be
            // built before that removal. A missing second property prints as 0.
            warnings.Add(
                $"{StringTable.Lookup(20829)}{node[StringTable.Lookup(20401)]}{StringTable.Lookup(20839)}" +
                $"{node[StringTable.Lookup(21591)] ?? 0}{StringTable.Lookup(21916)}" +
                StringTable.Lookup(22714));
        }

        node[StringTable.Lookup(24562)] = StringTable.Lookup(9012);
        node[StringTable.Lookup(9735)] = StringTable.Lookup(10691);

        string[] scalarProperties =
        [
            StringTable.Lookup(11028),
            StringTable.Lookup(11023),
            StringTable.Lookup(11045),
        ];

        // Each scalar is always removed. A warning is added only when the value is present and
        // differs from NumericConstants.hqj(7); a missing value takes that default and adds
        // nothing. A value that cannot convert to double makes Value<double> throw.
        foreach (string property in scalarProperties)
        {
            if (GetDouble(node, property, NumericConstants.hqj(7)) != NumericConstants.hqj(7))
            {
                warnings.Add(
                    $"{property}{StringTable.Lookup(11402)}{node[property]}{StringTable.Lookup(11405)}" +
                    StringTable.Lookup(11447));
            }

            node.Remove(property);
        }

        if (GetString(node, StringTable.Lookup(11519), StringTable.Lookup(12220)) != StringTable.Lookup(12220))
            warnings.Add(StringTable.Lookup(14560));

        if (GetBool(node, StringTable.Lookup(14384), false))
            warnings.Add(StringTable.Lookup(14378));

        // Runs after every check and message above, because they read these properties.
        DropUnsupported(
            node,
            StringTable.Lookup(20401),
            StringTable.Lookup(21591),
            StringTable.Lookup(11519),
            StringTable.Lookup(14384));

        // When nothing was lost, the node gets no log entry and the caller gets no warning.
        if (warnings.Count == 0)
            return;

        AppendMigrationEntry(node, new JObject
        {
            [StringTable.Lookup(15044)] = StringTable.Lookup(14868),
            [StringTable.Lookup(14880)] = true,
            [StringTable.Lookup(14971)] = new JArray(warnings),
            [StringTable.Lookup(15577)] = legacyData,
        });

        // Each warning is reported as its own message, prefixed with the value of one node
        // property.
        foreach (string warning in warnings)
        {
            context.Warning?.Invoke(
                $"{StringTable.Lookup(15653)}{node[StringTable.Lookup(16138)]}{StringTable.Lookup(16180)}{warning}");
        }
    }

    /// <summary>
    /// One target name maps to a fixed full name. Every other name is wrapped in a prefix and
    /// suffix to form the string passed to Type.GetType.
    /// </summary>
    private static string ResolveTypeName(string typeName)
    {
        if (typeName == StringTable.Lookup(370))
            return StringTable.Lookup(898);

        return StringTable.Lookup(525) + typeName + StringTable.Lookup(565);
    }

    private static string NormalizeType(string typeName)
    {
        // Keeps the trimmed text before the first separator character, then takes the part after
        // the last occurrence of a second character. When that second character is absent,
        // LastIndexOf gives -1 and the whole trimmed name is kept.
        string name = typeName.Split((char)NumericConstants.gnd(143), StringSplitOptions.None)[0].Trim();
        return name.Substring(name.LastIndexOf((char)NumericConstants.gnd(144)) + 1);
    }

    /// <summary>
    /// Builds a rule that skips RewriteNode logging and at most writes one property. A null key
    /// makes the rule only change the type.
    /// </summary>
    private static MigrationRule SetValueRule(string targetType, string? key, string? value)
    {
        return new MigrationRule(
            targetType,
            (node, context) =>
            {
                if (key is not null)
                    node[key] = value;
            });
    }

    /// <summary>
    /// Uses ordinal keys. Two pairs with the same From name make ToDictionary throw an
    /// ArgumentException while the static Rules table is being built.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PortMap(params (string From, string To)[] ports)
    {
        return ports.ToDictionary(port => port.From, port => port.To, StringComparer.Ordinal);
    }

    /// <summary>
    /// Writes three fixed properties and then removes three scalars. Each scalar that held a
    /// non-default value gets its own RecordLossyMigration call, so one node can gain up to three
    /// entries, each with its own snapshot.
    /// </summary>
    private static void ApplyLegacyDefaults(JObject node, Context context, string value)
    {
        node[StringTable.Lookup(1350)] = value;
        node[StringTable.Lookup(1558)] = StringTable.Lookup(1599);
        node[StringTable.Lookup(1656)] = StringTable.Lookup(1661);

        string[] scalarProperties =
        [
            StringTable.Lookup(1837),
            StringTable.Lookup(1825),
            StringTable.Lookup(1884),
        ];

        foreach (string property in scalarProperties)
        {
            if (GetDouble(node, property, NumericConstants.hqj(7)) != NumericConstants.hqj(7))
                RecordLossyMigration(node, context, property + StringTable.Lookup(1910));
            node.Remove(property);
        }
    }

    /// <summary>
    /// Copies the value under the new name, overwriting any value already stored there, and then
    /// removes the old name. A present JSON null is moved too.
    /// </summary>
    private static void RenameProperty(JObject node, string oldName, string newName)
    {
        if (node.TryGetValue(oldName, out JToken? value))
        {
            node[newName] = value.DeepClone();
            node.Remove(oldName);
        }
    }

    /// <summary>
    /// Names that are not present are skipped without error.
    /// </summary>
    private static void DropUnsupported(JObject node, params string[] properties)
    {
        foreach (string property in properties)
        {
            node.Remove(property);
        }
    }

    /// <summary>
    /// Both a missing property and a JSON null value give defaultValue.
    /// </summary>
    private static string GetString(JObject node, string name, string defaultValue)
    {
        return node[name]?.Value<string>() ?? defaultValue;
    }

    private static bool GetBool(JObject node, string name, bool defaultValue = false)
    {
        JToken? token = node[name];
        // Only a missing property gives the default. A present token is converted by Value<bool>,
        // and conversion failures propagate.
        return token is null ? defaultValue : token.Value<bool>();
    }

    private static double GetDouble(JObject node, string name, double defaultValue)
    {
        JToken? token = node[name];
        return token is null ? defaultValue : token.Value<double>();
    }

    /// <summary>
    /// Returns the canonical spelling from choices. A stored index is accepted, so with choices A,
    /// B, C the value "2" gives C. The value "b" matches B ignoring case. The value "5" fails the
    /// range check and every name match, so it throws. A missing value gives choices[0].
    /// </summary>
    private static string GetEnum(JObject node, string name, params string[] choices)
    {
        string chosen = GetString(node, name, choices[0]);
        if (int.TryParse(chosen, out int index) && index >= 0 && index < choices.Length)
            return choices[index];

        string? match = choices.FirstOrDefault(
            choice => string.Equals(choice, chosen, StringComparison.OrdinalIgnoreCase));
        if (match is null)
            throw NewSerializationError(node, StringTable.Lookup(2053) + name + StringTable.Lookup(2088) + chosen);

        return match;
    }

    /// <summary>
    /// Only builds the exception. Callers either throw it or use its Message as warning text.
    /// </summary>
    private static JsonSerializationException NewSerializationError(
        JObject node,
        string message)
    {
        return new JsonSerializationException(
            $"{StringTable.Lookup(2164)}{node[StringTable.Lookup(2145)]}{StringTable.Lookup(2491)}" +
            $"{node[StringTable.Lookup(2494)]}{StringTable.Lookup(2519)}{message}");
    }

    /// <summary>
    /// The snapshot is taken when this is called, so it already includes edits made earlier in the
    /// same action. The warning uses the same formatted text the exception would carry.
    /// </summary>
    private static void RecordLossyMigration(JObject node, Context context, string message)
    {
        AppendMigrationEntry(node, new JObject
        {
            [StringTable.Lookup(2541)] = message,
            [StringTable.Lookup(2328)] = true,
            [StringTable.Lookup(2318)] = CreateLegacySnapshot(node),
        });

        context.Warning?.Invoke(NewSerializationError(node, message).Message);
    }

    /// <summary>
    /// Works on a clone, so removing one property from the snapshot leaves the source unchanged.
    /// </summary>
    private static JObject CreateLegacySnapshot(JObject source)
    {
        JObject copy = (JObject)source.DeepClone();
        copy.Remove(StringTable.Lookup(2348));
        return copy;
    }

    /// <summary>
    /// Keeps the log as compact JSON text in one string property. An existing array is reused and a
    /// single parsed value is wrapped into a new array. Text that does not parse is kept inside a
    /// wrapper object, so earlier content is never discarded. A missing or blank value starts a new
    /// array.
    /// </summary>
    private static void AppendMigrationEntry(JObject node, JObject entry)
    {
        JArray entries = new();
        string? existing = node[StringTable.Lookup(2789)]?.Value<string>();
        if (!string.IsNullOrWhiteSpace(existing))
        {
            try
            {
                JToken parsed = JToken.Parse(existing);
                if (parsed is JArray array)
                    entries = array;
                else
                    entries.Add(parsed);
            }
            catch (JsonException)
            {
                entries.Add(new JObject
                {
                    [StringTable.Lookup(2568)] = StringTable.Lookup(2620),
                    [StringTable.Lookup(2595)] = existing,
                });
            }
        }

        entries.Add(entry);
        node[StringTable.Lookup(2789)] = entries.ToString(Formatting.None);
    }

    /// <summary>
    /// Compares each remaining property with the JSON contract of the target type. Properties the
    /// type does not accept, and enum values that do not map to a defined member, are moved into
    /// one additionalData object. That object is logged in a single entry with one warning.
    /// </summary>
    private static void Promote(
        JObject node,
        Type type,
        Context context)
    {
        // Types that are not resolved to an object contract, such as primitives, arrays or
        // dictionaries, are left unchecked.
        if (ContractResolver.ResolveContract(type) is not JsonObjectContract contract)
        {
            return;
        }

        JObject additionalData = new();

        // Uses a copied array because property.Remove changes the object during the loop.
        JProperty[] serializedProperties = node.Properties().ToArray();

        foreach (JProperty property in serializedProperties)
        {
            if (property.Name.StartsWith(StringTable.Lookup(3252)))
                continue;

            string name = property.Name;
            // These reserved names always stay on the node, whether or not the contract lists
            // them.
            if (name == StringTable.Lookup(3097) ||
                name == StringTable.Lookup(3092) ||
                name == StringTable.Lookup(3082) ||
                name == StringTable.Lookup(3130) ||
                name == StringTable.Lookup(3150))
            {
                continue;
            }

            // GetClosestMatchProperty tries an exact name match first and then a case-insensitive
            // one, so differences in casing alone do not move a property out.
            JsonProperty? contractProperty =
                contract.Properties.GetClosestMatchProperty(property.Name);

            if (contractProperty is null || contractProperty.Ignored)
            {
                additionalData[property.Name] = property.Value.DeepClone();
                property.Remove();
                continue;
            }

            // Unwraps nullable types so that a nullable enum property is checked like a plain
            // enum.
            Type propertyType = Nullable.GetUnderlyingType(contractProperty.PropertyType!) ??
                contractProperty.PropertyType!;

            // Only enum-typed values are validated, and other values stay as they are. A JSON null
            // on an enum property is kept.
            if (propertyType.IsEnum &&
                property.Value.Type != JTokenType.Null)
            {
                // ToString gives the raw text of a string token or the digits of a number, and
                // Enum.TryParse accepts both names and numbers. Any parsed value of a flags enum
                // is kept. For other enums, a number that parses but is not defined, such as 99,
                // is moved out.
                string rawValue = property.Value.ToString();
                if (Enum.TryParse(propertyType, rawValue, ignoreCase: true, out object? parsedValue))
                {
                    if (propertyType.IsDefined(typeof(FlagsAttribute), false))
                        continue;
                    if (Enum.IsDefined(propertyType, parsedValue!))
                        continue;
                }

                additionalData[property.Name] = property.Value.DeepClone();
                property.Remove();
            }
        }

        // When nothing was moved, no log entry and no warning are added.
        if (!additionalData.HasValues)
            return;

        AppendMigrationEntry(node, new JObject
        {
            [StringTable.Lookup(3184)] = StringTable.Lookup(3177),
            [StringTable.Lookup(3514)] = true,
            [StringTable.Lookup(3491)] = additionalData,
        });

        context.Warning?.Invoke(
            $"{StringTable.Lookup(3542)}{node[StringTable.Lookup(3097)]}{StringTable.Lookup(3570)}" +
            $"{additionalData.Count}{StringTable.Lookup(3567)}");
    }

    private static JProperty CloneProperty(JProperty property)
    {
        return new JProperty(property.Name, property.Value.DeepClone());
    }

    /// <summary>
    /// Clones the node before the inner action runs, so the entry holds the full pre-migration
    /// node. Any entries the inner action appends come before this one in the log.
    /// </summary>
    private static void RewriteNode(
        JObject node,
        Context context,
        Action<JObject, Context>? inner,
        string newType)
    {
        JObject original = (JObject)node.DeepClone();
        inner?.Invoke(node, context);

        JObject entry = new()
        {
            [StringTable.Lookup(60670)] = StringTable.Lookup(60426),
        };
        // Copies the original type token into the entry, which is null when the original has no
        // such property.
        entry[StringTable.Lookup(60461)] = original[StringTable.Lookup(60506)]?.DeepClone();
        entry[StringTable.Lookup(60533)] = newType;
        entry[StringTable.Lookup(60517)] = true;
        entry[StringTable.Lookup(60820)] = original;
        AppendMigrationEntry(node, entry);

        // The warning names the normalized old type and the new short type name.
        context.Warning?.Invoke(
            $"{StringTable.Lookup(60894)}{node[StringTable.Lookup(60885)]}{StringTable.Lookup(60872)}" +
            $"{NormalizeType(original[StringTable.Lookup(60506)]?.Value<string>() ?? string.Empty)}" +
            $"{StringTable.Lookup(60867)}{StringTable.Lookup(60698)}{newType}{StringTable.Lookup(60683)}");
    }

    /// <summary>
    /// Writes one boolean property. The ReplacementRule wrapper adds the logging.
    /// </summary>
    private static void SetFlagFalse(JObject node, Context context)
    {
        node[StringTable.Lookup(6563)] = true;
    }

    /// <summary>
    /// Sets one fixed value and drops four fields. The dropped values are kept only in
    /// RewriteNode's snapshot of the original.
    /// </summary>
    private static void RemoveLegacyFields(JObject node, Context context)
    {
        node[StringTable.Lookup(6655)] = StringTable.Lookup(6409);
        DropUnsupported(
            node,
            StringTable.Lookup(6458),
            StringTable.Lookup(6485),
            StringTable.Lookup(6476),
            StringTable.Lookup(6471));
    }

    /// <summary>
    /// Only drops fields. No lossy entry of its own is written, because the outer rewrite entry
    /// already holds the original node.
    /// </summary>
    private static void RemoveObsoleteFields(JObject node, Context context)
    {
        DropUnsupported(
            node,
            StringTable.Lookup(6795),
            StringTable.Lookup(6872),
            StringTable.Lookup(6858),
            StringTable.Lookup(6680),
            StringTable.Lookup(6675));
    }

    /// <summary>
    /// Runs the full PromoteLegacyClut step first, so its warnings and snapshot describe the node
    /// before the edits below. The outer rewrite entry then follows them in the log.
    /// </summary>
    private static void MigratePortsAndRemoveFields(JObject node, Context context)
    {
        PromoteLegacyClut(node, context);
        node[StringTable.Lookup(6747)] = StringTable.Lookup(6774);
        RenameProperty(node, StringTable.Lookup(6758), StringTable.Lookup(7088));
        DropUnsupported(
            node,
            StringTable.Lookup(7085),
            StringTable.Lookup(7077),
            StringTable.Lookup(7147),
            StringTable.Lookup(7139));
    }

    /// <summary>
    /// Sets two fixed values and then drops five fields, which are preserved only in the rewrite
    /// snapshot.
    /// </summary>
    private static void RemoveDeprecatedKeys(JObject node, Context context)
    {
        node[StringTable.Lookup(6988)] = StringTable.Lookup(6977);
        node[StringTable.Lookup(7025)] = StringTable.Lookup(7308);
        DropUnsupported(
            node,
            StringTable.Lookup(7300),
            StringTable.Lookup(7356),
            StringTable.Lookup(7375),
            StringTable.Lookup(7366),
            StringTable.Lookup(7191));
    }

    /// <summary>
    /// The rename runs before the drops, so the renamed value is not lost even if its old name is
    /// also on the list.
    /// </summary>
    private static void MigrateRenamedSettings(JObject node, Context context)
    {
        RenameProperty(node, StringTable.Lookup(7263), StringTable.Lookup(7278));
        DropUnsupported(
            node,
            StringTable.Lookup(7578),
            StringTable.Lookup(7560),
            StringTable.Lookup(7590),
            StringTable.Lookup(7644),
            StringTable.Lookup(7639),
            StringTable.Lookup(7451),
            StringTable.Lookup(7444));
    }

    /// <summary>
    /// Drops fourteen fields without checking their values. The RewriteNode entry is the only
    /// record of them.
    /// </summary>
    private static void RemoveUnusedSettings(JObject node, Context context)
    {
        DropUnsupported(
            node,
            StringTable.Lookup(7536),
            StringTable.Lookup(7542),
            StringTable.Lookup(7814),
            StringTable.Lookup(7849),
            StringTable.Lookup(7877),
            StringTable.Lookup(7932),
            StringTable.Lookup(7923),
            StringTable.Lookup(7743),
            StringTable.Lookup(7720),
            StringTable.Lookup(7769),
            StringTable.Lookup(7774),
            StringTable.Lookup(7756),
            StringTable.Lookup(7750),
            StringTable.Lookup(7798));
    }

    /// <summary>
    /// Renames one option and drops two fields. Its rule also renames one output port through
    /// PortMap.
    /// </summary>
    private static void RenameLegacyOption(JObject node, Context context)
    {
        RenameProperty(node, StringTable.Lookup(7779), StringTable.Lookup(8113));
        DropUnsupported(node, StringTable.Lookup(8097), StringTable.Lookup(8102));
    }

    /// <summary>
    /// Two renames, then one field is dropped.
    /// </summary>
    private static void ConvertExtraFields(JObject node, Context context)
    {
        RenameProperty(node, StringTable.Lookup(8178), StringTable.Lookup(7938));
        RenameProperty(node, StringTable.Lookup(7986), StringTable.Lookup(7981));
        DropUnsupported(node, StringTable.Lookup(8062));
    }

    private static void UpgradeSimpleNode(JObject node, Context context)
    {
        ApplyLegacyDefaults(node, context, StringTable.Lookup(57476));
    }

    /// <summary>
    /// The flag defaults to true when it is missing and picks one of two fixed strings. It is read
    /// before it is removed, so the order of these lines matters.
    /// </summary>
    private static void UpgradeWithFlagValue(JObject node, Context context)
    {
        ApplyLegacyDefaults(node, context, StringTable.Lookup(57546));
        node[StringTable.Lookup(57572)] = GetBool(node, StringTable.Lookup(57372), true)
            ? StringTable.Lookup(57437)
            : StringTable.Lookup(57347);
        node.Remove(StringTable.Lookup(57372));
    }

    private static void SetLegacyMarker(JObject node, Context context)
    {
        node[StringTable.Lookup(57444)] = StringTable.Lookup(57790);
    }

    private static void SetDefaultMarker(JObject node, Context context)
    {
        node[StringTable.Lookup(57772)] = StringTable.Lookup(57798);
    }

    /// <summary>
    /// GetEnum throws on an unrecognised value, which aborts the whole migration before the
    /// caller's node is changed.
    /// </summary>
    private static void MoveNestedSettings(JObject node, Context context)
    {
        node[StringTable.Lookup(57609)] = GetEnum(
            node,
            StringTable.Lookup(57680),
            StringTable.Lookup(57685),
            StringTable.Lookup(57679),
            StringTable.Lookup(57725));
        node.Remove(StringTable.Lookup(57680));
        RenameProperty(node, StringTable.Lookup(57716), StringTable.Lookup(57707));
        // Applies the default only when neither the old name nor the new name supplied a value.
        node[StringTable.Lookup(57707)] ??= NumericConstants.hqi(1);
        // Writes the integer 2 unconditionally, overwriting any stored value.
        node[StringTable.Lookup(58046)] = 2;
    }

    /// <summary>
    /// Sets one fixed value and renames one property. No log entry is written.
    /// </summary>
    private static void SetVersionAndRename(JObject node, Context context)
    {
        node[StringTable.Lookup(58016)] = StringTable.Lookup(57879);
        RenameProperty(node, StringTable.Lookup(57856), StringTable.Lookup(57913));
    }

    /// <summary>
    /// Same pattern as SetVersionAndRename, with different property names.
    /// </summary>
    private static void SetDefaultSettings(JObject node, Context context)
    {
        node[StringTable.Lookup(57920)] = StringTable.Lookup(57981);
        RenameProperty(node, StringTable.Lookup(58248), StringTable.Lookup(58241));
    }

    private static void UpgradeVersionField(JObject node, Context context)
    {
        node[StringTable.Lookup(58327)] = StringTable.Lookup(58337);
        RenameProperty(node, StringTable.Lookup(58136), StringTable.Lookup(58121));
    }

    /// <summary>
    /// Always overwrites the first property. The second is filled from NumericConstants.hqi(4) only
    /// when it is missing.
    /// </summary>
    private static void EnsureSeedValue(JObject node, Context context)
    {
        node[StringTable.Lookup(58505)] = StringTable.Lookup(58510);
        node[StringTable.Lookup(58497)] ??= NumericConstants.hqi(4);
    }

    /// <summary>
    /// Two defaults apply only when missing, and one flag is forced to false. A stored true on the
    /// checked property is logged as lossy, and the property is removed whether or not it was set.
    /// </summary>
    private static void UpgradeSeedAndFlags(JObject node, Context context)
    {
        node[StringTable.Lookup(58427)] = StringTable.Lookup(58453);
        node[StringTable.Lookup(58445)] ??= NumericConstants.hqi(69);
        node[StringTable.Lookup(58492)] ??= StringTable.Lookup(58775);
        node[StringTable.Lookup(58763)] = false;
        if (GetBool(node, StringTable.Lookup(58810), false))
            RecordLossyMigration(node, context, StringTable.Lookup(58829));
        node.Remove(StringTable.Lookup(58810));
    }

    /// <summary>
    /// Sets one fixed value and renames two properties, with no logging.
    /// </summary>
    private static void MigrateExposedPorts(JObject node, Context context)
    {
        node[StringTable.Lookup(58718)] = StringTable.Lookup(58720);
        RenameProperty(node, StringTable.Lookup(59032), StringTable.Lookup(59025));
        RenameProperty(node, StringTable.Lookup(59046), StringTable.Lookup(59092));
    }

    /// <summary>
    /// A missing value defaults to the first choice and writes no entry. The second choice, by name
    /// or by index 1, is recorded as lossy before being dropped.
    /// </summary>
    private static void MigrateDisplayLayout(JObject node, Context context)
    {
        if (GetEnum(node, StringTable.Lookup(58952), StringTable.Lookup(59003), StringTable.Lookup(58986)) ==
            StringTable.Lookup(58986))
        {
            RecordLossyMigration(node, context, StringTable.Lookup(59322));
        }

        node[StringTable.Lookup(59337)] = false;
        node[StringTable.Lookup(59340)] ??= StringTable.Lookup(59153);
        node[StringTable.Lookup(59144)] ??= NumericConstants.hqi(1);
        DropUnsupported(
            node,
            StringTable.Lookup(58952),
            StringTable.Lookup(59230),
            StringTable.Lookup(59220),
            StringTable.Lookup(59546),
            StringTable.Lookup(59540));
    }

    /// <summary>
    /// Writes true to one property. The rule performs no logging.
    /// </summary>
    private static void DisableLegacyFlag(JObject node, Context context)
    {
        node[StringTable.Lookup(59632)] = true;
    }

    private static void ClearLegacyFlag(JObject node, Context context)
    {
        node[StringTable.Lookup(59399)] = true;
    }

    /// <summary>
    /// A value that differs from NumericConstants.hqj(2) is logged, and a missing value takes that
    /// default and is not logged. The numeric property is removed after the boolean is written.
    /// </summary>
    private static void ReplaceBooleanFlag(JObject node, Context context)
    {
        if (GetDouble(node, StringTable.Lookup(59467), NumericConstants.hqj(2)) != NumericConstants.hqj(2))
            RecordLossyMigration(node, context, StringTable.Lookup(59458));
        node[StringTable.Lookup(59779)] = true;
        node.Remove(StringTable.Lookup(59467));
    }

    /// <summary>
    /// Copies two flat values into a new nested object, using NumericConstants.hqi defaults for any
    /// that are missing. The flat properties are dropped only after they are copied, so this order
    /// must be kept.
    /// </summary>
    private static void WrapSettingsObject(JObject node, Context context)
    {
        if (GetBool(node, StringTable.Lookup(59707), false))
            RecordLossyMigration(node, context, StringTable.Lookup(59700));

        node[StringTable.Lookup(59747)] = new JObject
        {
            [StringTable.Lookup(60056)] =
                node[StringTable.Lookup(60058)]?.DeepClone() ?? new JValue(NumericConstants.hqi(7)),
            [StringTable.Lookup(60062)] =
                node[StringTable.Lookup(60085)]?.DeepClone() ?? new JValue(NumericConstants.hqi(1)),
        };

        DropUnsupported(
            node,
            StringTable.Lookup(60058),
            StringTable.Lookup(60085),
            StringTable.Lookup(59707));
    }

    /// <summary>
    /// The second choice of the enum property is logged as lossy. Then one property is renamed and
    /// the enum property is removed.
    /// </summary>
    private static void RenameAndRemovePorts(JObject node, Context context)
    {
        if (GetEnum(node, StringTable.Lookup(59944), StringTable.Lookup(59949), StringTable.Lookup(60027)) ==
            StringTable.Lookup(60027))
        {
            RecordLossyMigration(node, context, StringTable.Lookup(60014));
        }

        RenameProperty(node, StringTable.Lookup(60324), StringTable.Lookup(60378));
        node.Remove(StringTable.Lookup(59944));
    }

    /// <summary>
    /// Applies the shared legacy defaults with their possible lossy entries, then renames one
    /// property and removes two others.
    /// </summary>
    private static void RemoveLegacyAttributes(JObject node, Context context)
    {
        ApplyLegacyDefaults(node, context, StringTable.Lookup(60162));
        RenameProperty(node, StringTable.Lookup(60167), StringTable.Lookup(60213));
        node.Remove(StringTable.Lookup(60225));
        node.Remove(StringTable.Lookup(60280));
    }
}
