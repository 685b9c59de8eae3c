/*
 * Walks a parsed project tree and repairs it in place in three passes. The scanner's constructor
 * first indexes the payload objects found under each anchor's data container. Recover then
 * rewrites payloads whose type will not bind, detaches other typed objects whose type will not
 * bind, and detaches references to ids that were removed, repeating until none remain. Each
 * detached object is queued under its owning payload and written back only at the end by
 * FlushRecoveries, merged into any recovery text the owner already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

/// <summary>
/// Recovers loaded node data whose stored types can no longer be resolved.
/// </summary>
internal static class JsonRecovery
{
	private const string RecoveredDataProperty = "RecoveredData";

	private const string DummyNodeType = "DalsaTec.Gaea.Nodes.Dummy, Gaea.Nodes";

	/// <summary>
	/// Optional callback; while it is null, ReportMessage drops every message.
	/// </summary>
	private static Action<string>? _messageSink;

	/// <summary>
	/// Compared case-insensitively. ReplaceWithDummy leaves these names out of the preserved copy,
	/// and IsProtected refuses to detach anything under a property with one of these names.
	/// </summary>
	private static readonly HashSet<string> ReservedPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		StringTable.Lookup(32240),
		StringTable.Lookup(32019),
		StringTable.Lookup(32009),
		StringTable.Lookup(32094),
		StringTable.Lookup(32099),
		StringTable.Lookup(32393),
		StringTable.Lookup(32389),
		StringTable.Lookup(16432),
		StringTable.Lookup(17591)
	};

	public static Action<string>? MessageSink
	{
		get
		{
			return _messageSink;
		}
		set
		{
			_messageSink = value;
		}
	}

	/// <summary>
	/// Only an object root is scanned; null, arrays and plain values return with nothing changed. A
	/// new scanner per call keeps the type cache, payload index and removed ids separate for each
	/// document.
	/// </summary>
	internal static void RecoverJson(JToken? root)
	{
		if (root is not JObject jObject)
		{
			return;
		}
		RecoveryScanner scanner = new RecoveryScanner(jObject);
		scanner.Recover();
	}

	internal static bool IsBlank(string? value)
	{
		return string.IsNullOrWhiteSpace(value);
	}

	/// <summary>
	/// Null or whitespace gives an empty string. Text that fails to parse is returned unchanged
	/// instead of throwing, so the caller always gets a string back.
	/// </summary>
	internal static string FormatJson(string? resultJson)
	{
		if (string.IsNullOrWhiteSpace(resultJson))
		{
			return string.Empty;
		}
		try
		{
			return JToken.Parse(resultJson).ToString(Formatting.Indented);
		}
		catch
		{
			return resultJson;
		}
	}

	private static void ReportMessage(string message)
	{
		// Copied to a local so the null check and the call use the same delegate.
		Action<string>? action = MessageSink;
		if (action == null)
		{
			return;
		}
		action(message);
	}

	/// <summary>
	/// Holds the state for one recovery run. Construct it and call Recover once: the payload index
	/// is built in the constructor and the pending queue is emptied only at the end.
	/// </summary>
	private sealed class RecoveryScanner
	{
		private readonly JObject _root;
		private readonly DefaultSerializationBinder _binder = new();
		/// <summary>
		/// Stores failed binds as well as successful ones, so a type name that repeats is probed
		/// only once.
		/// </summary>
		private readonly Dictionary<string, bool> _typeCache = new(StringComparer.Ordinal);
		/// <summary>
		/// Compared by instance, so two payloads with identical content stay distinct entries.
		/// </summary>
		private readonly HashSet<JObject> _payloadObjects = new(ReferenceEqualityComparer.Instance);
		private readonly Dictionary<JObject, JArray> _pendingRecoveries = new(ReferenceEqualityComparer.Instance);
		/// <summary>
		/// Ids of every object inside a detached subtree; RecoverDanglingReferences removes
		/// references that point to them.
		/// </summary>
		private readonly HashSet<string> _removedIds = new(StringComparer.Ordinal);

		internal RecoveryScanner(JObject root)
		{
			_root = root;
			IndexPayloadObjects();
		}

		/// <summary>
		/// The order matters. Payloads are rewritten first, so the embedded pass can skip them.
		/// Dangling references need the ids collected while detaching. Flushing runs last, after
		/// all detaching, so an owner that is no longer attached sends its entries to a fallback
		/// target.
		/// </summary>
		internal void Recover()
		{
			RecoverPayloadTypes();
			RecoverEmbeddedTypes();
			RecoverDanglingReferences();
			FlushRecoveries();
		}

		/// <summary>
		/// An object counts as a payload only if it sits directly in an anchor's data container and
		/// carries the marker property. Properties with the skipped name prefix, and values that
		/// are not objects, are ignored.
		/// </summary>
		private void IndexPayloadObjects()
		{
			foreach (JObject anchor in GetItems(_root[StringTable.Lookup(32450)]))
			{
				JObject? data = anchor[StringTable.Lookup(16776)]?[StringTable.Lookup(17546)] as JObject;

				if (data == null)
				{
					continue;
				}

				foreach (JProperty property in data.Properties())
				{
					if (property.Name.StartsWith(StringTable.Lookup(17568)))
					{
						continue;
					}

					if (property.Value is JObject payload && payload[StringTable.Lookup(17937)] != null)
					{
						_payloadObjects.Add(payload);
					}
				}
			}
		}

		/// <summary>
		/// Accepts either an array or an object that wraps the array under a fixed property.
		/// Anything else yields no items, and array elements that are not objects are skipped.
		/// </summary>
		private static IEnumerable<JObject> GetItems(JToken? token)
		{
			if (token is JObject container)
			{
				token = container[StringTable.Lookup(17986)];
			}

			if (token is not JArray array)
			{
				return Enumerable.Empty<JObject>();
			}

			return array.OfType<JObject>();
		}

		/// <summary>
		/// Any exception from splitting or binding counts as unresolvable, so one bad name does not
		/// stop recovery.
		/// </summary>
		private bool IsTypeResolvable(string typeName)
		{
			if (_typeCache.TryGetValue(typeName, out bool cached))
			{
				return cached;
			}

			bool resolvable;
			try
			{
				SplitTypeName(typeName, out string? assemblyName, out string shortTypeName);
				resolvable = _binder.BindToType(assemblyName, shortTypeName) != null;
			}
			catch
			{
				resolvable = false;
			}

			_typeCache[typeName] = resolvable;
			return resolvable;
		}

		/// <summary>
		/// Splits at the first comma outside square brackets, so generic arguments that carry their
		/// own assembly names stay inside the type name. For example, "A.List`1[[B.C, Lib]], Core"
		/// gives type "A.List`1[[B.C, Lib]]" and assembly "Core". With no top-level comma, the
		/// assembly is null.
		/// </summary>
		private static void SplitTypeName(string qualifiedName, out string? assemblyName, out string typeName)
		{
			int depth = 0;
			for (int i = 0; i < qualifiedName.Length; i++)
			{
				char c = qualifiedName[i];
				if (c == ',')
				{
					if (depth == 0)
					{
						typeName = qualifiedName.Substring(0, i).Trim();
						assemblyName = qualifiedName.Substring(i + 1).Trim();
						return;
					}
				}
				else if (c == '[')
				{
					depth++;
				}
				else if (c == ']')
				{
					depth--;
				}
			}

			typeName = qualifiedName.Trim();
			assemblyName = null;
		}

		private void RecoverPayloadTypes()
		{
			foreach (JObject payload in _payloadObjects)
			{
				string? typeName = payload[StringTable.Lookup(18297)]?.Value<string>();

				// A blank type name leaves the payload untouched.
				if (!string.IsNullOrWhiteSpace(typeName) && !IsTypeResolvable(typeName))
				{
					ReplaceWithDummy(payload, typeName);
				}
			}
		}

		/// <summary>
		/// The payload object stays in place, so its position in the tree and its identity in
		/// _payloadObjects survive. Original properties are kept, not removed. The three
		/// bookkeeping names are excluded from the copy, so running recovery again never nests
		/// earlier saved text inside the new text.
		/// </summary>
		private void ReplaceWithDummy(JObject payload, string typeName)
		{
			JObject preserved = new JObject();

			foreach (JProperty property in payload.Properties())
			{
				if (property.Name.StartsWith(StringTable.Lookup(18818)))
				{
					continue;
				}

				if (ReservedPropertyNames.Contains(property.Name))
				{
					continue;
				}

				string name = property.Name;
				bool skip = name == StringTable.Lookup(18864)
					|| name == StringTable.Lookup(18881)
					|| name == StringTable.Lookup(18926);

				if (!skip)
				{
					preserved[name] = property.Value.DeepClone();
				}
			}

			payload[StringTable.Lookup(18864)] = typeName;
			payload[StringTable.Lookup(18881)] = preserved.ToString(Formatting.Indented);
			payload[StringTable.Lookup(19862)] = StringTable.Lookup(19874);
			ReportMessage(StringTable.Lookup(19712) + typeName);
		}

		private void RecoverEmbeddedTypes()
		{
			// ToArray takes a snapshot before anything is detached, because removing nodes while
			// Descendants is still enumerating would break the loop.
			JObject[] candidates = _root.Descendants()
				.OfType<JObject>()
				.Where(static obj => obj[StringTable.Lookup(12166)] != null)
				.ToArray();

			foreach (JObject candidate in candidates)
			{
				// Skips candidates that were already removed along with an ancestor earlier in
				// this loop.
				if (!IsAttached(candidate))
				{
					continue;
				}

				if (_payloadObjects.Contains(candidate))
				{
					continue;
				}

				string? typeName = candidate[StringTable.Lookup(19978)]?.Value<string>();

				if (!string.IsNullOrWhiteSpace(typeName) && !IsTypeResolvable(typeName))
				{
					DetachUnresolved(candidate, StringTable.Lookup(20040), typeName);
				}
			}
		}

		/// <summary>
		/// Scans again until a pass detaches nothing, because detaching a reference collects the
		/// ids inside it, and those can orphan further references. Returns at once when no ids were
		/// removed.
		/// </summary>
		private void RecoverDanglingReferences()
		{
			if (_removedIds.Count == 0)
			{
				return;
			}

			bool changed;
			do
			{
				changed = false;

				JObject[] references = _root.Descendants()
					.OfType<JObject>()
					.Where(static obj => obj[StringTable.Lookup(12196)] != null)
					.ToArray();

				foreach (JObject reference in references)
				{
					if (!IsAttached(reference))
					{
						continue;
					}

					string? id = reference[StringTable.Lookup(21145)]?.Value<string>();

					if (id != null && _removedIds.Contains(id))
					{
						DetachUnresolved(reference, StringTable.Lookup(21150) + id, null);
						changed = true;
					}
				}
			}
			while (changed);
		}

		private void CollectRemovedIds(JObject subtree)
		{
			// Includes the subtree root itself. Missing or empty ids are skipped.
			foreach (JObject obj in subtree.DescendantsAndSelf().OfType<JObject>())
			{
				string? id = obj[StringTable.Lookup(21385)]?.Value<string>();

				if (!string.IsNullOrEmpty(id))
				{
					_removedIds.Add(id);
				}
			}
		}

		/// <summary>
		/// Throws rather than detach the root, a payload, or anything under a reserved property
		/// that is reached before the owner. Otherwise it queues a deep copy with path, type and
		/// reason and collects the ids inside the node, then removes the node.
		/// </summary>
		private void DetachUnresolved(JObject node, string reason, string? typeName)
		{
			JObject owner = FindOwner(node);

			if (IsProtected(node, owner))
			{
				throw new JsonSerializationException(
					$"{StringTable.Lookup(22429)}{StringTable.Lookup(22991)}{node.Path}{StringTable.Lookup(22980)}{reason}{StringTable.Lookup(23029)}{typeName}");
			}

			// Read before removal, because once the node is detached its path no longer describes
			// where it sat.
			string path = node.Path;

			var entry = new JObject
			{
				[StringTable.Lookup(24071)] = path,
				[StringTable.Lookup(8363)] = typeName,
				[StringTable.Lookup(8352)] = reason,
				[StringTable.Lookup(8563)] = node.DeepClone()
			};

			if (!_pendingRecoveries.TryGetValue(owner, out JArray? entries))
			{
				entries = new JArray();
				_pendingRecoveries[owner] = entries;
			}

			entries.Add(entry);
			CollectRemovedIds(node);

			JContainer? parent = node.Parent;

			if (parent is JProperty parentProperty)
			{
				// An object held by a property is removed together with its property.
				parentProperty.Remove();
			}
			else if (parent is JArray)
			{
				// An array element is replaced by null so that its siblings keep their indices.
				node.Replace(JValue.CreateNull());
			}
			else
			{
				throw new JsonSerializationException(StringTable.Lookup(8554) + path + StringTable.Lookup(8842));
			}

			ReportMessage($"{reason}{StringTable.Lookup(8833)}{path}{StringTable.Lookup(8865)}{typeName ?? StringTable.Lookup(8728)}{StringTable.Lookup(9897)}");
		}

		/// <summary>
		/// Returns the nearest enclosing payload. If there is none, it returns the object under a
		/// fixed root property, or else the root itself.
		/// </summary>
		private JObject FindOwner(JObject obj)
		{
			foreach (JObject ancestor in obj.Ancestors().OfType<JObject>())
			{
				if (_payloadObjects.Contains(ancestor))
				{
					return ancestor;
				}
			}

			return _root[StringTable.Lookup(10164)] as JObject ?? _root;
		}

		/// <summary>
		/// Walks ancestors from the nearest outward. Reaching the owner or any payload first ends
		/// the walk as unprotected, so reserved names above a payload never protect what is inside
		/// it.
		/// </summary>
		private bool IsProtected(JObject node, JObject owner)
		{
			if (ReferenceEquals(node, _root) || _payloadObjects.Contains(node))
			{
				return true;
			}

			foreach (JToken ancestor in node.Ancestors())
			{
				if (ReferenceEquals(ancestor, owner))
				{
					return false;
				}

				if (ancestor is JObject ancestorObject && _payloadObjects.Contains(ancestorObject))
				{
					return false;
				}

				if (ancestor is JProperty property && ReservedPropertyNames.Contains(property.Name))
				{
					return true;
				}
			}

			return false;
		}

		private bool IsAttached(JToken token)
		{
			// A removed token's Root is its own detached subtree, not _root.
			return ReferenceEquals(token.Root, _root);
		}

		private void FlushRecoveries()
		{
			foreach ((JObject owner, JArray entries) in _pendingRecoveries)
			{
				JObject target;

				if (IsAttached(owner))
				{
					target = owner;
				}
				else
				{
					// An owner that is no longer in the tree sends its entries to a fixed root
					// property object, or to the root, so the entries are not lost with it.
					target = _root[StringTable.Lookup(10847)] as JObject ?? _root;
				}

				AppendRecoveries(target, entries);
			}
		}

		/// <summary>
		/// Existing text is parsed first. An array keeps its items in order, any other JSON becomes
		/// a single item, and unparsable text is wrapped in an object holding a fixed marker and
		/// the raw text. New entries come after these.
		/// </summary>
		private static void AppendRecoveries(JObject target, JArray entries)
		{
			JArray merged = new JArray();
			string? existing = target[StringTable.Lookup(11238)]?.Value<string>();

			if (!string.IsNullOrWhiteSpace(existing))
			{
				try
				{
					JToken parsed = JToken.Parse(existing);

					if (parsed is JArray existingArray)
					{
						foreach (JToken item in existingArray)
						{
							merged.Add(item.DeepClone());
						}
					}
					else
					{
						merged.Add(parsed.DeepClone());
					}
				}
				catch
				{
					merged.Add(new JObject
					{
						[StringTable.Lookup(11016)] = StringTable.Lookup(11066),
						[StringTable.Lookup(11922)] = existing
					});
				}
			}

			foreach (JToken entry in entries)
			{
				merged.Add(entry.DeepClone());
			}

			// Stored as compact JSON text, not as a JSON array token.
			target[StringTable.Lookup(11238)] = merged.ToString(Formatting.None);
		}
	}
}
