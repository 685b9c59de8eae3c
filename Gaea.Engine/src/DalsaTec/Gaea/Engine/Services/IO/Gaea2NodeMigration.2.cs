/*
 * Rewrites one serialized node, a JSON object, from an older node type to a target type in place,
 * driven by a table keyed on the normalized old type name. Migrate looks up a MigrationRule, runs
 * its Upgrade delegate on a deep clone, and resolves the target CLR type by reflection. It then
 * moves any properties the target contract cannot accept into stub metadata and copies the clone's
 * properties back into the caller's node. Losses are recorded by PreserveStubMetadata, which
 * appends entries to a JSON array stored as a string, and reported through Context.Warning. The
 * returned Result carries the port-name maps that callers use to rename connections.
 */
namespace DalsaTec.Gaea.Engine.Services.IO;

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using static ResourceStrings;

/// <summary>
/// Migrates nodes serialized by Gaea 2 to Gaea 3 node types.
/// </summary>
public static class Gaea2NodeMigration
{
    /// <summary>
    /// Each rule names a target type and a delegate that mutates the node clone; rules built with
    /// Approximate also record the whole pre-upgrade node and raise a warning. Several keys can
    /// share one target. The initializer uses indexer syntax, so a repeated key would replace the
    /// earlier entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, MigrationRule> Migrations = new(StringComparer.Ordinal)
    {
        [LookupString(4016)] = new(LookupString(4012), MigrateBlur),
        [LookupString(4007)] = new(LookupString(4012), MigrateBlur),

        [LookupString(4045)] = Approximate(LookupString(5044), delegate(JObject node, Context _)
        {
            // Approximate clones the node before invoking this delegate, so the original it
            // records does not contain this flag.
            node[LookupString(31118)] = true;
        }),

        [LookupString(5027)] = Approximate(LookupString(5082), delegate(JObject node, Context _)
        {
            // Remove ignores names that are absent, so older nodes lacking some of these
            // properties still migrate.
            node[LookupString(31159)] = LookupString(31195);
            Remove(
                node,
                LookupString(31230),
                LookupString(30996),
                LookupString(31029),
                LookupString(31091));
        }),

        [LookupString(5075)] = Approximate(LookupString(5058), delegate(JObject node, Context _)
        {
            Remove(
                node,
                LookupString(31364),
                LookupString(31449),
                LookupString(31432),
                LookupString(31425),
                LookupString(31484));
        }),

        [LookupString(5114)] = Approximate(LookupString(5098), delegate(JObject node, Context context)
        {
            // MigrateClut runs first, so any stub snapshot it stores is taken before the
            // assignment and rename below.
            MigrateClut(node, context);
            node[LookupString(31354)] = LookupString(31332);
            // Rename does nothing when the old name is absent and overwrites the new name when
            // both exist.
            Rename(node, LookupString(31644), LookupString(31633));
            Remove(
                node,
                LookupString(31630),
                LookupString(31622),
                LookupString(31705),
                LookupString(31697));
        }),

        [LookupString(4880)] = Approximate(LookupString(5098), delegate(JObject node, Context _)
        {
            node[LookupString(31960)] = LookupString(31998);
            node[LookupString(31784)] = LookupString(16494);
            Remove(
                node,
                LookupString(16486),
                LookupString(16798),
                LookupString(17574),
                LookupString(18004),
                LookupString(18016));
        }),

        [LookupString(5910)] = Approximate(LookupString(5939), delegate(JObject node, Context _)
        {
            Rename(node, LookupString(18347), LookupString(18397));
            Remove(
                node,
                LookupString(18377),
                LookupString(18383),
                LookupString(18424),
                LookupString(19299),
                LookupString(19614),
                LookupString(20797),
                LookupString(20779));
        }),

        [LookupString(5974)] = Approximate(LookupString(5957), delegate(JObject node, Context _)
        {
            Remove(
                node,
                LookupString(20815),
                LookupString(20843),
                LookupString(21139),
                LookupString(21171),
                LookupString(21162),
                LookupString(21153),
                LookupString(21196),
                LookupString(21218),
                LookupString(21023),
                LookupString(20992),
                LookupString(21042),
                LookupString(21028),
                LookupString(21068),
                LookupString(21102));
        }),

        [LookupString(6003)] = Approximate(
            LookupString(5984),
            delegate(JObject node, Context _)
            {
                // The port map below is passed as the output map (inputs are null), so only output
                // connection names are remapped.
                Rename(node, LookupString(21468), LookupString(21461));
                Remove(node, LookupString(21453), LookupString(21442));
            },
            null,
            PortMap((LookupString(6301), LookupString(6281)))),

        [LookupString(6279)] = Approximate(LookupString(6326), delegate(JObject node, Context _)
        {
            Rename(node, LookupString(21497), LookupString(21492));
            Rename(node, LookupString(21484), LookupString(22367));
            Remove(node, LookupString(22390));
        }),

        [LookupString(6310)] = SetProperty(LookupString(6349), LookupString(6398), LookupString(6379)),
        [LookupString(6170)] = SetProperty(LookupString(6349), LookupString(6398), LookupString(6145)),
        [LookupString(6192)] = SetProperty(LookupString(6349), LookupString(6398), LookupString(6192)),
        [LookupString(6189)] = SetProperty(LookupString(6349), LookupString(6398), LookupString(6189)),

        [LookupString(6224)] = new(LookupString(5098), delegate(JObject node, Context context)
        {
            // MigrateLegacyPorts writes fixed mode properties and records an Unsupported entry for
            // each of three values that differs from its default.
            MigrateLegacyPorts(node, context, LookupString(22727));
        }),

        [LookupString(6221)] = new(LookupString(5098), delegate(JObject node, Context context)
        {
            MigrateLegacyPorts(node, context, LookupString(22765));
            // ReadBool defaults to true here, so a node without the property takes the first
            // branch; the source property is then dropped.
            node[LookupString(22559)] = ReadBool(node, LookupString(22551), true) ? LookupString(22655) : LookupString(22620);
            node.Remove(LookupString(22551));
        }),

        [LookupString(6268)] = new(LookupString(5098), MigrateClut),
        [LookupString(6251)] = SetProperty(LookupString(6247), null, null),
        [LookupString(6550)] = SetProperty(LookupString(6535), LookupString(6579), LookupString(6560)),

        [LookupString(6622)] = new(
            LookupString(6535),
            delegate(JObject node, Context _)
            {
                // Unlike Approximate, this rule type writes no stub metadata and raises no
                // warning; the third constructor argument is the input port map.
                node[LookupString(22958)] = LookupString(23010);
            },
            PortMap(
                (LookupString(6607), LookupString(6650)),
                (LookupString(6646), LookupString(6626)),
                (LookupString(6430), LookupString(6410)))),

        [LookupString(6406)] = new(
            LookupString(6535),
            delegate(JObject node, Context _)
            {
                node[LookupString(22811)] = LookupString(22805);
            },
            PortMap(
                (LookupString(6607), LookupString(6650)),
                (LookupString(6646), LookupString(6626)),
                (LookupString(6430), LookupString(6410)),
                (LookupString(6452), LookupString(6432)))),

        [LookupString(6492)] = SetProperty(LookupString(6492), LookupString(6521), LookupString(6499)),

        [LookupString(6809)] = new(
            LookupString(6492),
            delegate(JObject node, Context _)
            {
                // RequireInt returns one of the three names: a numeric index selects by position,
                // a name matches case-insensitively, and an absent property yields the first name.
                node[LookupString(22795)] = RequireInt(
                    node,
                    LookupString(22789),
                    LookupString(22847),
                    LookupString(22825),
                    LookupString(22875));
                node.Remove(LookupString(22789));
                Rename(node, LookupString(22856), LookupString(22852));
                // ??= fills the value only when the renamed property is missing; a property
                // holding JSON null is a JValue rather than a C# null, so it is kept.
                node[LookupString(22852)] ??= ResourceArrays.GetSingle(1);
                node[LookupString(24139)] = 2;
            },
            PortMap((LookupString(6803), LookupString(6818)))),

        [LookupString(7386)] = SetProperty(LookupString(7386), LookupString(6398), LookupString(7377)),
        [LookupString(7407)] = SetProperty(LookupString(7386), LookupString(6398), LookupString(7377)),

        [LookupString(7222)] = new(LookupString(7386), delegate(JObject node, Context _)
        {
            node[LookupString(24493)] = LookupString(8933);
            Rename(node, LookupString(10176), LookupString(10239));
        }),

        [LookupString(7237)] = SetProperty(LookupString(7386), LookupString(6398), LookupString(7281)),
        [LookupString(7726)] = SetProperty(LookupString(7726), LookupString(6579), LookupString(7726)),
        [LookupString(7801)] = SetProperty(LookupString(7726), LookupString(6579), LookupString(7801)),

        [LookupString(8084)] = new(LookupString(57793), delegate(JObject node, Context _)
        {
            node[LookupString(10072)] = LookupString(10061);
            Rename(node, LookupString(10051), LookupString(10428));
        }),

        [LookupString(57834)] = new(LookupString(57793), delegate(JObject node, Context _)
        {
            node[LookupString(10453)] = LookupString(10437);
            Rename(node, LookupString(10480), LookupString(10470));
        }),

        [LookupString(57628)] = SetProperty(LookupString(57628), LookupString(6579), LookupString(57609)),

        [LookupString(57612)] = new(LookupString(57628), delegate(JObject node, Context _)
        {
            node[LookupString(11829)] = LookupString(11841);
            node[LookupString(11844)] ??= ResourceArrays.GetSingle(4);
        }),

        [LookupString(57645)] = new(LookupString(57645), delegate(JObject node, Context context)
        {
            node[LookupString(11903)] = LookupString(12697);
            node[LookupString(12689)] ??= ResourceArrays.GetSingle(65);
            node[LookupString(12672)] ??= LookupString(12678);
            node[LookupString(12730)] = false;
            // Unsupported does not stop the migration; it records the reason and a snapshot, and
            // the remaining steps still run.
            if (ReadBool(node, LookupString(12706), false))
                Unsupported(node, context, LookupString(12758));

            node.Remove(LookupString(12706));
        }),

        [LookupString(57682)] = new(LookupString(4012), delegate(JObject node, Context _)
        {
            node[LookupString(12819)] = LookupString(12800);
            Rename(node, LookupString(12861), LookupString(12843));
            Rename(node, LookupString(12880), LookupString(12876));
        }),

        [LookupString(57667)] = new(LookupString(57713), delegate(JObject node, Context context)
        {
            // With two names, either index 1 or the second name selects the unsupported case;
            // anything else that matches neither throws a MigrationError.
            if (RequireInt(node, LookupString(12917), LookupString(13213), LookupString(13232)) == LookupString(13232))
                Unsupported(node, context, LookupString(14998));

            node[LookupString(15098)] = false;
            node[LookupString(16363)] ??= LookupString(16355);
            node[LookupString(16222)] ??= ResourceArrays.GetSingle(1);
            Remove(
                node,
                LookupString(12917),
                LookupString(1979),
                LookupString(3217),
                LookupString(3247),
                LookupString(3326));
        }),

        [LookupString(57704)] = new(LookupString(6247), delegate(JObject node, Context _)
        {
            node[LookupString(3160)] = true;
        }),

        [LookupString(58013)] = new(LookupString(6247), delegate(JObject node, Context _)
        {
            node[LookupString(3154)] = true;
        }),

        [LookupString(57988)] = new(LookupString(6247), delegate(JObject node, Context context)
        {
            // An absent property reads as the default itself, so only an explicit, different value
            // is reported; the comparison is exact double equality.
            if (ReadDouble(node, LookupString(3149), ResourceArrays.GetDouble(2)) != ResourceArrays.GetDouble(2))
                Unsupported(node, context, LookupString(3140));

            node[LookupString(3168)] = true;
            node.Remove(LookupString(3149));
        }),

        [LookupString(58026)] = new(LookupString(6247), delegate(JObject node, Context context)
        {
            if (ReadBool(node, LookupString(4277), false))
                Unsupported(node, context, LookupString(5271));

            // Both source values are deep-cloned into the new nested object, and each falls back
            // to a resource default when it is missing.
            node[LookupString(5326)] = new JObject
            {
                [LookupString(5144)] = node[LookupString(5183)]?.DeepClone() ?? new JValue(ResourceArrays.GetSingle(7)),
                [LookupString(5195)] = node[LookupString(5218)]?.DeepClone() ?? new JValue(ResourceArrays.GetSingle(1)),
            };
            Remove(node, LookupString(5183), LookupString(5218), LookupString(4277));
        }),

        [LookupString(57873)] = new(LookupString(6247), delegate(JObject node, Context context)
        {
            if (RequireInt(node, LookupString(5463), LookupString(5443), LookupString(5484)) == LookupString(5484))
                Unsupported(node, context, LookupString(5783));

            Rename(node, LookupString(5803), LookupString(5793));
            node.Remove(LookupString(5463));
        }),

        [LookupString(57868)] = new(LookupString(5098), delegate(JObject node, Context context)
        {
            MigrateLegacyPorts(node, context, LookupString(5850));
            Rename(node, LookupString(5838), LookupString(5885));
            node.Remove(LookupString(5869));
            node.Remove(LookupString(5663));
        }),
    };

    /// <summary>
    /// Types listed here make Migrate throw a JsonSerializationException carrying the stored
    /// reason, while RequiresMigration still reports them as needing migration.
    /// </summary>
    private static readonly Dictionary<string, string> MigrationOptOuts = new(StringComparer.Ordinal)
    {
        [LookupString(57915)] = LookupString(58524),
    };

    /// <summary>
    /// One resolver instance is shared by every call to MigrateUnknownPropertyNames.
    /// </summary>
    private static readonly DefaultContractResolver ContractResolver = new();

    /// <summary>
    /// Shared by two table entries: it sets one property and renames two others.
    /// </summary>
    private static void MigrateBlur(JObject node, Context context)
    {
        node[LookupString(30719)] = LookupString(30708);
        Rename(node, LookupString(32024), LookupString(32016));
        Rename(node, LookupString(32000), LookupString(32050));
    }

    /// <summary>
    /// Wraps an optional upgrade delegate so that every approximated node also gets a stub entry
    /// holding its full original and a warning naming the old and target types. Without an upgrade
    /// delegate, only the metadata and warning are added.
    /// </summary>
    private static MigrationRule Approximate(
        string targetType,
        Action<JObject, Context>? upgrade = null,
        IReadOnlyDictionary<string, string>? inputPorts = null,
        IReadOnlyDictionary<string, string>? outputPorts = null)
    {
        return new MigrationRule(
            targetType,
            delegate(JObject node, Context context)
            {
                // The snapshot is taken before the upgrade runs, so it preserves the pre-migration
                // values; any stub metadata already on the node is carried inside it.
                JObject original = (JObject)node.DeepClone();
                upgrade?.Invoke(node, context);

                PreserveStubMetadata(node, new JObject
                {
                    [LookupString(30856)] = LookupString(30851),
                    [LookupString(30912)] = original[LookupString(30966)]?.DeepClone(),
                    [LookupString(30956)] = targetType,
                    [LookupString(30723)] = true,
                    [LookupString(30802)] = original,
                });

                // The warning is skipped when no listener is set; a missing property interpolates
                // as empty text.
                context.Warning?.Invoke(
                    $"{LookupString(30847)}{node[LookupString(30822)]}{LookupString(31131)}{NormalizeTypeName(original[LookupString(30966)]?.Value<string>() ?? string.Empty)}{LookupString(31109)}{LookupString(32325)}{targetType}{LookupString(32653)}");
            },
            inputPorts,
            outputPorts);
    }

    /// <summary>
    /// Both lookups use the normalized name, so qualified or decorated type strings match the same
    /// keys as bare names.
    /// </summary>
    public static bool RequiresMigration(string typeName)
    {
        return Migrations.ContainsKey(NormalizeTypeName(typeName))
            || MigrationOptOuts.ContainsKey(NormalizeTypeName(typeName));
    }

    /// <summary>
    /// Returns null when the type property is missing, blank or has no rule, and throws for opt-out
    /// types or an unresolvable target. Otherwise it mutates node in place and returns the old and
    /// new type names together with the port maps.
    /// </summary>
    public static Result? Migrate(JObject node, Context context, string typeProperty = "$type")
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(context);

        string? oldType = node[typeProperty]?.Value<string>();
        if (string.IsNullOrWhiteSpace(oldType))
            return null;

        string normalizedOldType = NormalizeTypeName(oldType);

        if (MigrationOptOuts.TryGetValue(normalizedOldType, out string? optOutReason))
            throw MigrationError(node, optOutReason);

        if (!Migrations.TryGetValue(normalizedOldType, out MigrationRule? migration))
            return null;

        // This one type has a table entry but is still passed through unchanged.
        if (normalizedOldType == LookupString(16941))
            return null;

        // All changes happen on a clone, so if an upgrade step or the type resolution throws, the
        // caller's node is left untouched.
        JObject currentNode = (JObject)node.DeepClone();
        migration.Upgrade(currentNode, context);

        string newTypeName = QualifiedTypeName(migration.TargetType);
        // With throwOnError false, an unknown name yields null instead of an exception, and this
        // is turned into a MigrationError.
        Type? newType = Type.GetType(newTypeName, throwOnError: false);
        if (newType is null)
            throw MigrationError(node, LookupString(16934) + newTypeName);

        currentNode[typeProperty] = newTypeName;
        // The type property is set before this step, so the property check runs against the target
        // type's contract.
        MigrateUnknownPropertyNames(currentNode, newType, context);

        // The existing object is refilled rather than replaced, so any parent container holding
        // node sees the migrated properties; the values are deep-cloned to detach them from
        // currentNode.
        node.ReplaceAll(currentNode.Properties().Select(property => new JProperty(property.Name, property.Value.DeepClone())).ToArray());
        // OldType is the normalized name and NewType is the unqualified target name, not the
        // qualified one written into the node.
        return new Result(normalizedOldType, migration.TargetType, migration.InputPorts2, migration.OutputPorts2);
    }

    // --- migration helpers ---

    private static void MigrateClut(JObject node, Context context)
    {
        // Snapshot without preview metadata; it is stored only when at least one warning is
        // produced.
        JObject original = RemovePreviewMetadata(node);
        node[LookupString(18703)] ??= LookupString(18734);

        // A missing resolver, a null result and Guid.Empty are all treated the same way: the
        // property is removed and a warning is queued.
        Guid? clut = context.ResolveCLUT?.Invoke(node);
        List<string> warnings = new();

        if (clut.HasValue && clut.Value != Guid.Empty)
        {
            node[LookupString(18761)] = clut.Value.ToString(LookupString(18806));
        }
        else
        {
            node.Remove(LookupString(18761));
            // The message reads node values that are removed below, so it must be built before
            // that removal.
            warnings.Add(
                $"{LookupString(18799)}{node[LookupString(18703)]}{LookupString(19114)}{node[LookupString(19167)] ?? 0}{LookupString(19136)}"
                + LookupString(19141));
        }

        node[LookupString(18973)] = LookupString(18965);
        node[LookupString(18948)] = LookupString(18984);

        // Each of the three properties is dropped regardless of its value; a value that differs
        // from the default only adds a warning.
        foreach (string name in new[] { LookupString(19039), LookupString(19352), LookupString(19338) })
        {
            if (ReadDouble(node, name, ResourceArrays.GetDouble(7)) != ResourceArrays.GetDouble(7))
                warnings.Add($"{name}{LookupString(19379)}{node[name]}{LookupString(19402)}" + LookupString(19444));

            node.Remove(name);
        }

        // The default equals the compared value, so an absent property produces no warning.
        if (ReadString(node, LookupString(19293), LookupString(19283)) != LookupString(19283))
            warnings.Add(LookupString(19272));

        if (ReadBool(node, LookupString(20942), false))
            warnings.Add(LookupString(20984));

        Remove(node, LookupString(18703), LookupString(19167), LookupString(19293), LookupString(20942));

        // When nothing was lost, no stub entry is written and no warning is raised.
        if (warnings.Count == 0)
            return;

        PreserveStubMetadata(node, new JObject
        {
            [LookupString(22182)] = LookupString(22271),
            [LookupString(22074)] = true,
            [LookupString(22057)] = new JArray(warnings),
            [LookupString(22048)] = original,
        });

        // Each warning is reported separately, after the metadata has been stored.
        foreach (string warning in warnings)
            context.Warning?.Invoke($"{LookupString(22416)}{node[LookupString(22463)]}{LookupString(22486)}{warning}");
    }

    /// <summary>
    /// Builds the name passed to Type.GetType: one target maps to a fixed string, and every other
    /// target is wrapped in a fixed prefix and suffix.
    /// </summary>
    private static string QualifiedTypeName(string typeName)
    {
        if (typeName == LookupString(23329))
            return LookupString(23696);

        return LookupString(23370) + typeName + LookupString(23403);
    }

    /// <summary>
    /// Keeps the text before the first occurrence of one separator character, trims it, and then
    /// keeps only what follows the last occurrence of a second character. When that second
    /// character is absent, LastIndexOf returns -1 and the whole trimmed text is kept; an empty
    /// input returns an empty string.
    /// </summary>
    private static string NormalizeTypeName(string typeName)
    {
        string name = typeName.Split((char)ResourceArrays.GetInt32(142), StringSplitOptions.None)[0].Trim();
        return name.Substring(name.LastIndexOf((char)ResourceArrays.GetInt32(143)) + 1);
    }

    /// <summary>
    /// With a null propertyName, the rule only changes the type and leaves the properties as they
    /// are.
    /// </summary>
    private static MigrationRule SetProperty(string targetType, string? propertyName, string? propertyValue)
    {
        return new MigrationRule(targetType, delegate(JObject node, Context _)
        {
            if (propertyName != null)
                node[propertyName] = propertyValue;
        });
    }

    /// <summary>
    /// ToDictionary throws on duplicate source names, and since it runs during static
    /// initialization, source names within one map must be unique.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PortMap(params (string, string)[] ports)
    {
        return ports.ToDictionary(port => port.Item1, port => port.Item2, StringComparer.Ordinal);
    }

    /// <summary>
    /// Unsupported is called before the offending property is removed, so the snapshot it stores
    /// still contains that value.
    /// </summary>
    private static void MigrateLegacyPorts(JObject node, Context context, string mode)
    {
        node[LookupString(23583)] = mode;
        node[LookupString(23572)] = LookupString(23552);
        node[LookupString(23638)] = LookupString(24488);

        foreach (string name in new[] { LookupString(8901), LookupString(9950), LookupString(9929) })
        {
            if (ReadDouble(node, name, ResourceArrays.GetDouble(7)) != ResourceArrays.GetDouble(7))
                Unsupported(node, context, name + LookupString(9981));

            node.Remove(name);
        }
    }

    /// <summary>
    /// The value is deep-cloned before the old property is removed, so the new property does not
    /// share the old token.
    /// </summary>
    private static void Rename(JObject node, string oldName, string newName)
    {
        if (node.TryGetValue(oldName, out JToken? value))
        {
            node[newName] = value.DeepClone();
            node.Remove(oldName);
        }
    }

    /// <summary>
    /// Names that are not present are ignored.
    /// </summary>
    private static void Remove(JObject node, params string[] names)
    {
        foreach (string name in names)
            node.Remove(name);
    }

    /// <summary>
    /// An absent property yields the default.
    /// </summary>
    private static string ReadString(JObject node, string name, string defaultValue)
    {
        return node[name]?.Value<string>() ?? defaultValue;
    }

    /// <summary>
    /// An absent property yields the default; a present value is converted with Value&lt;bool&gt;.
    /// </summary>
    private static bool ReadBool(JObject node, string name, bool defaultValue = false)
    {
        JToken? value = node[name];
        if (value is null)
            return defaultValue;

        return value.Value<bool>();
    }

    private static double ReadDouble(JObject node, string name, double defaultValue)
    {
        JToken? value = node[name];
        if (value is null)
            return defaultValue;

        return value.Value<double>();
    }

    /// <summary>
    /// Returns a name, not an integer. For example, with values ("A","B"), "1" gives "B" and "b"
    /// gives "B", while "2" is out of range and matches no name, so it throws a MigrationError.
    /// </summary>
    private static string RequireInt(JObject node, string name, params string[] values)
    {
        string? actual = node[name]?.Value<string>() ?? values[0];
        if (int.TryParse(actual, out int intValue) && intValue >= 0 && intValue < values.Length)
            return values[intValue];

        string? match = values.FirstOrDefault(value => string.Equals(value, actual, StringComparison.OrdinalIgnoreCase));
        if (match is null)
            throw MigrationError(node, LookupString(9766) + name + LookupString(9812) + actual);

        return match;
    }

    /// <summary>
    /// Builds the exception without throwing it; Migrate throws it, and Unsupported uses only its
    /// Message.
    /// </summary>
    private static JsonSerializationException MigrationError(JObject node, string message) =>
        new($"{LookupString(10168)}{node[LookupString(10165)]}{LookupString(10203)}{node[LookupString(10884)]}{LookupString(10938)}{message}");

    /// <summary>
    /// Appends a stub entry with the reason, a flag and a snapshot of the node without its preview
    /// metadata, then warns using the MigrationError text.
    /// </summary>
    private static void Unsupported(JObject node, Context context, string reason)
    {
        PreserveStubMetadata(
            node,
            new JObject
            {
                [LookupString(10963)] = reason,
                [LookupString(10957)] = true,
                [LookupString(10978)] = RemovePreviewMetadata(node),
            });
        context.Warning?.Invoke(MigrationError(node, reason).Message);
    }

    /// <summary>
    /// Works on a clone, so the node passed in keeps its preview metadata.
    /// </summary>
    private static JObject RemovePreviewMetadata(JObject node)
    {
        JObject clone = (JObject)node.DeepClone();
        clone.Remove(LookupString(12072));
        return clone;
    }

    /// <summary>
    /// The metadata is stored as compact JSON text, not as a nested token. An existing array is
    /// extended, any other parseable token becomes the array's first element, and unparseable text
    /// is kept verbatim inside a wrapper object so that earlier entries are never lost.
    /// </summary>
    private static void PreserveStubMetadata(JObject node, JObject data)
    {
        JArray nodes = [];
        string? existing = node[LookupString(14904)]?.Value<string>();
        if (!string.IsNullOrWhiteSpace(existing))
        {
            try
            {
                JToken parsed = JToken.Parse(existing);
                if (parsed is JArray array)
                    nodes = array;
                else
                    nodes.Add(parsed);
            }
            catch (JsonException)
            {
                nodes.Add(new JObject { [LookupString(14895)] = LookupString(14931), [LookupString(14970)] = existing });
            }
        }

        nodes.Add(data);
        node[LookupString(14904)] = nodes.ToString(Formatting.None);
    }

    /// <summary>
    /// Only object contracts are checked. Properties with no non-ignored member, and enum values
    /// that fail to parse or name no defined member, are moved into a stub entry instead of being
    /// left to fail deserialization.
    /// </summary>
    private static void MigrateUnknownPropertyNames(JObject node, Type type, Context context)
    {
        if (ContractResolver.ResolveContract(type) is not JsonObjectContract contract)
            return;

        JObject renamed = [];
        // The properties are copied to an array because matches are removed from node during the
        // loop.
        foreach (JProperty property in node.Properties().ToArray())
        {
            if (property.Name.StartsWith(LookupString(15285)) ||
                string.Equals(property.Name, LookupString(15287), StringComparison.Ordinal) ||
                string.Equals(property.Name, LookupString(236), StringComparison.Ordinal) ||
                string.Equals(property.Name, LookupString(1419), StringComparison.Ordinal) ||
                string.Equals(property.Name, LookupString(1468), StringComparison.Ordinal) ||
                string.Equals(property.Name, LookupString(1446), StringComparison.Ordinal))
            {
                continue;
            }

            // GetClosestMatchProperty tries an exact name first and then a case-insensitive match.
            JsonProperty? match = contract.Properties.GetClosestMatchProperty(property.Name);
            bool gaea3HasProperty = match is not null && !match.Ignored;
            if (!gaea3HasProperty)
            {
                renamed[property.Name] = property.Value.DeepClone();
                property.Remove();
                continue;
            }

            // Nullable enum members are unwrapped so that their values are validated like plain
            // enums.
            Type effectiveType = Nullable.GetUnderlyingType(match!.PropertyType!) ?? match.PropertyType!;
            if (effectiveType.IsEnum && property.Value.Type != JTokenType.Null)
            {
                // Parsing ignores case and also accepts numeric strings; for example, "99" may
                // parse yet fail the IsDefined check and be moved. Flags enums skip that check
                // because combined values are valid.
                if (Enum.TryParse(effectiveType, property.Value.ToString(), true, out object? parsedEnumValue))
                {
                    if (effectiveType.IsDefined(typeof(FlagsAttribute), false))
                        continue;

                    if (Enum.IsDefined(effectiveType, parsedEnumValue!))
                        continue;
                }

                renamed[property.Name] = property.Value.DeepClone();
                property.Remove();
            }
        }

        // When no property was moved, no metadata or warning is added.
        if (!renamed.HasValues)
            return;

        PreserveStubMetadata(node, new JObject
        {
            [LookupString(1478)] = LookupString(1533),
            [LookupString(2280)] = true,
            [LookupString(2070)] = renamed,
        });
        context.Warning?.Invoke($"{LookupString(2052)}{node[LookupString(15287)]}{LookupString(2088)}{renamed.Count}{LookupString(2087)}");
    }

    /// <summary>
    /// Both callbacks are optional; a null ResolveCLUT makes every CLUT migration take the warning
    /// path, and a null Warning silences all messages.
    /// </summary>
    public sealed class Context
    {
        public Func<JObject, Guid?>? ResolveCLUT { get; init; }
        public Action<string>? Warning { get; init; }
        public bool AllowLossyMigration { get; init; }
    }

    /// <summary>
    /// Returned by Migrate so callers can rename the connections attached to the migrated node.
    /// </summary>
    public sealed record Result(
        string OldType,
        string NewType,
        IReadOnlyDictionary<string, string>? InputPorts = null,
        IReadOnlyDictionary<string, string>? OutputPorts = null)
    {
        public string RemapInput(string name)
        {
            return Remap(InputPorts, name);
        }

        public string RemapOutput(string name)
        {
            return Remap(OutputPorts, name);
        }

        /// <summary>
        /// Returns the name unchanged when there is no map or no entry for it, so unmapped ports
        /// keep their names.
        /// </summary>
        private static string Remap(IReadOnlyDictionary<string, string>? ports, string name)
        {
            if (ports is null || !ports.TryGetValue(name, out string? mapped))
                return name;

            return mapped;
        }
    }

    /// <summary>
    /// The upgrade delegate mutates a node clone in place; the two optional maps are copied into
    /// Result unchanged.
    /// </summary>
    private sealed record MigrationRule(
        string TargetType,
        Action<JObject, Context> Upgrade,
        IReadOnlyDictionary<string, string>? InputPorts2 = null,
        IReadOnlyDictionary<string, string>? OutputPorts2 = null);
}
