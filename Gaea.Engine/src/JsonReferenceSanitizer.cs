/*
 * Repairs a loaded JSON metadata tree in place, so that objects whose recorded type can no longer
 * be bound are kept as data instead of failing deserialization. The constructor first collects the
 * runtime root entries. Flatten then runs four passes in a fixed order: root entries with
 * unbindable types are rewritten in place, other unbindable typed objects are cut out and their
 * ids recorded, objects that reference those ids are cut out in turn, and every removed object is
 * finally stored as JSON text on its nearest runtime root or on a fallback object. All passes
 * share the root set, the id set and the per-container recovery lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

internal static partial class JsonReferenceSanitizer
{
   /// <summary>
   /// Holds the state for one cleaning run. Use one instance per document, since its caches, id set
   /// and recovery lists are never cleared.
   /// </summary>
   private sealed class ReferenceFlattener
   {
      /// <summary>
      /// The document being changed in place. IsInDocument compares each token's root against it to
      /// tell detached nodes apart.
      /// </summary>
      private readonly JObject rootMetadata;
      private readonly DefaultSerializationBinder binder = new();
      /// <summary>
      /// Memoizes bind results per exact type string, failures included, so each distinct name is
      /// resolved at most once per run.
      /// </summary>
      private readonly Dictionary<string, bool> typeNameCache = new(StringComparer.Ordinal);
      /// <summary>
      /// Identity-based, so two structurally equal entries stay distinct. BuildRuntimeRootMap fills
      /// it once, and every later pass reads it.
      /// </summary>
      private readonly HashSet<JObject> runtimeRootMetadataObjects = new(ReferenceEqualityComparer.Instance);
      /// <summary>
      /// Recoveries grouped by the object that will receive them. Only
      /// AddOrphanedReferenceRecoveries, the last pass, writes them out.
      /// </summary>
      private readonly Dictionary<JObject, JArray> orphanedReferenceRecoveries = new(ReferenceEqualityComparer.Instance);
      /// <summary>
      /// Ids found anywhere inside removed subtrees. RecoverOrphanedPropertyValues removes every
      /// in-document object that references one of them.
      /// </summary>
      private readonly HashSet<string> recoveredIds = new(StringComparer.Ordinal);

      internal ReferenceFlattener(JObject metadata)
      {
         rootMetadata = metadata;
         // The root set must exist before Flatten, because every pass and IsProtected consult it.
         BuildRuntimeRootMap();
      }

      internal void Flatten()
      {
         // Order matters: the second pass fills recoveredIds, the third pass does nothing while
         // that set is empty, and the fourth pass writes out what the earlier passes collected.
         RecoverInvalidSourcedObjects();
         RecoverMissingTypedObjects();
         RecoverOrphanedPropertyValues();
         AddOrphanedReferenceRecoveries();
      }

      private void BuildRuntimeRootMap()
      {
         // Walks each project entry under the root's looked-up key. GetObjects yields nothing when
         // that key is missing or not array-shaped.
         foreach (JObject projectData in GetObjects(rootMetadata[ResourceStrings.LookupString(17970)]))
         {
            JToken runtimeToken = projectData[ResourceStrings.LookupString(20527)]?[ResourceStrings.LookupString(20558)];

            if (runtimeToken is not JObject runtime)
               continue;

            foreach (JProperty property in runtime.Properties())
            {
               // Prefixed properties are skipped. Only object values that carry the looked-up key
               // count as runtime roots.
               if (property.Name.StartsWith(ResourceStrings.LookupString(20888)))
                  continue;

               if (property.Value is not JObject rootMetadataEntry)
                  continue;

               if (rootMetadataEntry[ResourceStrings.LookupString(20923)] == null)
                  continue;

               runtimeRootMetadataObjects.Add(rootMetadataEntry);
            }
         }
      }

      private static IEnumerable<JObject> GetObjects(JToken token)
      {
         // Accepts either a bare array or an object that wraps the array under a looked-up key.
         // Anything else gives an empty sequence, and array items that are not objects are
         // dropped.
         if (token is JObject metadataObject)
            token = metadataObject[ResourceStrings.LookupString(20823)];

         if (token is not JArray metadataArray)
            return [];

         return metadataArray.OfType<JObject>();
      }

      private bool TryGetType(string typeName)
      {
         if (typeNameCache.TryGetValue(typeName, out bool cached))
            return cached;

         bool result;

         // Any exception from splitting or binding counts as an unresolvable type instead of
         // aborting the run. The result is cached either way.
         try
         {
            SplitType(typeName, out string assemblyName, out string fullName);
            result = binder.BindToType(assemblyName, fullName) != null;
         }
         catch
         {
            result = false;
         }

         typeNameCache[typeName] = result;
         return result;
      }

      private static void SplitType(string typeName, out string assemblyName, out string fullName)
      {
         // Tracks bracket depth so that commas inside generic arguments are ignored. For example,
         // "Ns.List`1[[A.B, Lib]], Core" splits at the first comma outside brackets, giving the
         // full name "Ns.List`1[[A.B, Lib]]" and the assembly "Core". A name with no such comma
         // gets a null assembly.
         int depth = 0;

         for (int i = 0; i < typeName.Length; i++)
         {
            char current = typeName[i];

            switch (current)
            {
               case '[':
                  depth++;
                  break;
               case ']':
                  depth--;
                  break;
               case ',' when depth == 0:
                  fullName = typeName[..i].Trim();
                  assemblyName = typeName[(i + 1)..].Trim();
                  return;
            }
         }

         fullName = typeName.Trim();
         assemblyName = null;
      }

      private void RecoverInvalidSourcedObjects()
      {
         foreach (JObject metadata in runtimeRootMetadataObjects)
         {
            // Only runtime roots are handled here. IsProtected forbids removing them, so an
            // unbindable root is rewritten in place instead.
            string typeName = metadata[ResourceStrings.LookupString(20853)]?.Value<string>();

            if (string.IsNullOrWhiteSpace(typeName) || TryGetType(typeName))
               continue;

            ReplaceSourcedData(metadata, typeName);
         }
      }

      private void ReplaceSourcedData(JObject metadata, string typeName)
      {
         // Snapshots the entry's own data, leaving out prefixed properties, runtime identity
         // properties and the reserved keys. The keys written below are among the excluded ones,
         // so repeating this on an entry that was already rewritten does not nest the old snapshot
         // inside the new one.
         JObject original = [];

         foreach (JProperty property in metadata.Properties())
         {
            if (property.Name.StartsWith(ResourceStrings.LookupString(22701)))
               continue;

            if (RuntimeIdentityNames.Contains(property.Name))
               continue;

            string name = property.Name;
            bool reserved = name == ResourceStrings.LookupString(22703) ||
                            name == ResourceStrings.LookupString(22743) ||
                            name == ResourceStrings.LookupString(23941);

            if (!reserved)
               original[property.Name] = property.Value.DeepClone();
         }

         // Nothing is removed from the entry. It gains the original type name, the indented
         // snapshot and a marker value, and a message goes to the sink.
         metadata[ResourceStrings.LookupString(22703)] = typeName;
         metadata[ResourceStrings.LookupString(22743)] = original.ToString(Formatting.Indented);
         metadata[ResourceStrings.LookupString(24563)] = ResourceStrings.LookupString(24556);

         Write(ResourceStrings.LookupString(24375) + typeName);
      }

      private void RecoverMissingTypedObjects()
      {
         // Materialized with ToArray, because the removals below would otherwise change the tree
         // while it is being enumerated.
         JObject[] candidates = rootMetadata
             .Descendants()
             .OfType<JObject>()
             .Where(x => x[ResourceStrings.LookupString(15183)] != null)
             .ToArray();

         foreach (JObject metadata in candidates)
         {
            // An earlier removal in this loop may have detached a candidate along with its
            // ancestor. The detached candidate's root is no longer the document, so it is skipped.
            if (!IsInDocument(metadata))
               continue;

            // Runtime roots were already handled by the previous pass and cannot be removed.
            if (runtimeRootMetadataObjects.Contains(metadata))
               continue;

            string typeName = metadata[ResourceStrings.LookupString(8643)]?.Value<string>();

            if (string.IsNullOrWhiteSpace(typeName) || TryGetType(typeName))
               continue;

            ClearRecoveredMetadataObject(metadata, ResourceStrings.LookupString(9452), typeName);
         }
      }

      private void RecoverOrphanedPropertyValues()
      {
         // Nothing has been removed, so no reference can point at a recovered id.
         if (recoveredIds.Count == 0)
            return;

         bool changed;

         // Each removal can add more ids from the removed subtree, so the scan repeats until a
         // full pass removes nothing. Removed objects are detached and are never matched again, so
         // every repeat shrinks the document and the loop ends.
         do
         {
            changed = false;

            // Rescanned on every repeat, because the previous repeat changed the tree.
            JObject[] references = rootMetadata
                .Descendants()
                .OfType<JObject>()
                .Where(x => x[ResourceStrings.LookupString(79)] != null)
                .ToArray();

            foreach (JObject metadata in references)
            {
               if (!IsInDocument(metadata))
                  continue;

               string reference = metadata[ResourceStrings.LookupString(9633)]?.Value<string>();

               if (reference == null)
                  continue;

               if (!recoveredIds.Contains(reference))
                  continue;

               ClearRecoveredMetadataObject(metadata, ResourceStrings.LookupString(10498) + reference, null);
               changed = true;
            }
         } while (changed);
      }

      private void CollectExistingRecoveredData(JObject token)
      {
         // Includes the object itself and every nested object, so that references to anything
         // inside a removed subtree are cleared as well.
         foreach (JObject metadata in token.DescendantsAndSelf().OfType<JObject>())
         {
            string id = metadata[ResourceStrings.LookupString(12623)]?.Value<string>();

            if (string.IsNullOrEmpty(id))
               continue;

            recoveredIds.Add(id);
         }
      }

      private void ClearRecoveredMetadataObject(JObject metadata, string recoveryReason, string detail)
      {
         // Finds the nearest enclosing runtime root, or a fallback object, to receive the recovery
         // entry.
         JObject recoveryPoint = FindRecoveryPoint(metadata);

         // A protected object is never removed. Instead, the whole run stops with an exception
         // that names its path, reason and detail.
         if (IsProtected(metadata, recoveryPoint))
            throw new JsonSerializationException($"{ResourceStrings.LookupString(12964)}{ResourceStrings.LookupString(14063)}{metadata.Path}{ResourceStrings.LookupString(13881)}{recoveryReason}{ResourceStrings.LookupString(13906)}{detail}");

         // The path is read before removal, because afterwards it no longer describes where the
         // object sat in the document.
         string path = metadata.Path;
         JObject recovered = new()
         {
            [ResourceStrings.LookupString(13920)] = path,
            [ResourceStrings.LookupString(14266)] = detail,
            [ResourceStrings.LookupString(14292)] = recoveryReason,
            [ResourceStrings.LookupString(14304)] = metadata.DeepClone()
         };

         if (!orphanedReferenceRecoveries.TryGetValue(recoveryPoint, out JArray recoveries))
         {
            recoveries = new JArray();
            orphanedReferenceRecoveries[recoveryPoint] = recoveries;
         }

         recoveries.Add(recovered);

         // Records the ids in the removed subtree for the orphaned-reference pass.
         CollectExistingRecoveredData(metadata);

         JContainer parentContainer = metadata.Parent;

         // A property value is removed together with its property. An array item becomes null, so
         // its siblings keep their indices. Any other parent, or no parent at all, is an error.
         if (parentContainer is JProperty parentProperty)
         {
            parentProperty.Remove();
         }
         else if (parentContainer is JArray)
         {
            metadata.Replace(JValue.CreateNull());
         }
         else
         {
            throw new JsonSerializationException(ResourceStrings.LookupString(14138) + path + ResourceStrings.LookupString(14205));
         }

         // When no detail is given, a looked-up fallback text is used in the message.
         Write($"{recoveryReason}{ResourceStrings.LookupString(14485)}{path}{ResourceStrings.LookupString(14509)}{detail ?? ResourceStrings.LookupString(14533)}{ResourceStrings.LookupString(14356)}");
      }

      private JObject FindRecoveryPoint(JObject metadata)
      {
         // Ancestors come nearest first, so the closest enclosing runtime root wins. With none,
         // the root's looked-up child is used if it is an object, and otherwise the root itself.
         foreach (JObject ancestor in metadata.Ancestors().OfType<JObject>())
         {
            if (runtimeRootMetadataObjects.Contains(ancestor))
               return ancestor;
         }

         return rootMetadata[ResourceStrings.LookupString(15090)] as JObject ?? rootMetadata;
      }

      private bool IsProtected(JObject metadata, JObject recoveryPoint)
      {
         // The document root and every runtime root are always protected.
         if (ReferenceEquals(metadata, rootMetadata) || runtimeRootMetadataObjects.Contains(metadata))
            return true;

         // Walking outward, whichever is met first decides. Reaching the recovery point or any
         // runtime root means not protected, while passing through a property named in
         // RuntimeIdentityNames means protected. For example, an object under an identity property
         // inside a runtime root is protected, but one under ordinary properties of that root is
         // not.
         foreach (JToken ancestor in metadata.Ancestors())
         {
            if (ReferenceEquals(ancestor, recoveryPoint))
               return false;

            if (ancestor is JObject ancestorMetadata && runtimeRootMetadataObjects.Contains(ancestorMetadata))
               return false;

            if (ancestor is JProperty property && RuntimeIdentityNames.Contains(property.Name))
               return true;
         }

         return false;
      }

      private bool IsInDocument(JToken token)
      {
         // A detached token heads its own tree, so its root differs from the document.
         return ReferenceEquals(token.Root, rootMetadata);
      }

      private void AddOrphanedReferenceRecoveries()
      {
         foreach ((JObject container, JArray recoveries) in orphanedReferenceRecoveries)
         {
            // A container removed after recoveries were filed under it no longer belongs to the
            // document, so its entries go to the fallback object instead.
            JObject target = IsInDocument(container)
                ? container
                : rootMetadata[ResourceStrings.LookupString(14902)] as JObject ?? rootMetadata;

            AddRecoveredData(target, recoveries);
         }
      }

      private static void AddRecoveredData(JObject metadata, JArray recoveredData)
      {
         JArray updatedData = new();
         string originalRecoveredData = metadata[ResourceStrings.LookupString(14975)]?.Value<string>();

         // Existing content is kept. An array is spread entry by entry, any other JSON value
         // becomes one entry, and text that fails to parse is wrapped in an object that holds the
         // raw string. For example, an existing two-entry array plus three new recoveries gives
         // five entries.
         if (!string.IsNullOrWhiteSpace(originalRecoveredData))
         {
            try
            {
               JToken parsed = JToken.Parse(originalRecoveredData);

               if (parsed is JArray existingData)
               {
                  foreach (JToken entry in existingData)
                     updatedData.Add(entry.DeepClone());
               }
               else
               {
                  updatedData.Add(parsed.DeepClone());
               }
            }
            catch
            {
               updatedData.Add(new JObject
               {
                  [ResourceStrings.LookupString(14945)] = ResourceStrings.LookupString(15256),
                  [ResourceStrings.LookupString(15280)] = originalRecoveredData
               });
            }
         }

         foreach (JToken entry in recoveredData)
            updatedData.Add(entry.DeepClone());

         // Replaces the field with compact JSON text holding old and new entries together.
         metadata[ResourceStrings.LookupString(14975)] = updatedData.ToString(Formatting.None);
      }
   }
}
