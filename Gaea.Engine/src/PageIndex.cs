/*
 * Loads a JSON sidecar that maps source ids to slot-numbered GUIDs into a static registry, and
 * answers lookups from it. LoadPageIndex validates the file and builds a new map. It swaps the map
 * in only if at least one valid slot was found, so a failed load keeps the previous registry.
 * ResolvePageGuid reads sourceId and slotIndex from a JSON object and hands them to FindPageGuid.
 * FindPageGuid returns null for blank ids, negative slots or unknown entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Serilog;

internal static class PageIndex
{
	/// <summary>
	/// Starts empty and is replaced whole by LoadPageIndex, never mutated in place.
	/// </summary>
	static IReadOnlyDictionary<string, Dictionary<int, Guid>> s_Registry = new Dictionary<string, Dictionary<int, Guid>>(StringComparer.OrdinalIgnoreCase);

	internal static bool HasCachedPages
	{
		get { return s_Registry.Count > 0; }
	}

	internal static bool LoadPageIndex(String absolutePath)
	{
		// Set before any file check, so the resolver is installed even when loading returns false.
		NodeMigrationHelpers.ClutResolver = ResolvePageGuid;
		try
		{
			if (!File.Exists(absolutePath))
			{
				Log.Warning("PlanetEditorGuidRegistry: editor metadata sidecar not found at " + absolutePath);
				return false;
			}

			JObject root = JObject.Parse(File.ReadAllText(absolutePath));
			// A missing schemaVersion reads as 0 and then fails the comparison below.
			int schemaVersion = root["schemaVersion"]?.Value<int>() ?? 0;
			if (schemaVersion != ResourceArrays.GetInt32(3))
			{
				Log.Warning("PlanetEditorGuidRegistry: sidecar schemaVersion does not match expected version; skipping load");
				return false;
			}

			JObject editorGuids = root["editorGuidFootprint"] as JObject;
			if (editorGuids == null || !editorGuids.HasValues)
			{
				Log.Warning("PlanetEditorGuidRegistry: editorGuidFootprint section is empty; skipping load");
				return false;
			}

			Dictionary<string, Dictionary<int, Guid>> built = new Dictionary<string, Dictionary<int, Guid>>(StringComparer.OrdinalIgnoreCase);
			int entryCount = 0;
			int skippedCount = 0;
			foreach (JProperty pair in editorGuids.Properties())
			{
				String sourceId = pair.Name;
				JObject perSlotPair = pair.Value as JObject;
				if (perSlotPair == null)
				{
					Log.Warning("PlanetEditorGuidRegistry: skipping source, expected slot-keyed object: " + sourceId);
					skippedCount += 1;
					continue;
				}

				Dictionary<int, Guid> perSlot = new Dictionary<int, Guid>();
				foreach (JProperty slotPair in perSlotPair.Properties())
				{
					int slot;
					Guid guid;
					// A slot counts only if its key parses as a non-negative int and its value is
					// a string holding a non-empty GUID. TryAdd rejects repeats: keys "1" and "01"
					// both parse to 1, so the second is skipped and logged.
					if (int.TryParse(slotPair.Name, out slot) && slot >= 0
						&& slotPair.Value.Type == JTokenType.String
						&& Guid.TryParse(slotPair.Value.Value<String>(), out guid)
						&& guid != Guid.Empty
						&& perSlot.TryAdd(slot, guid))
					{
						entryCount += 1;
						continue;
					}

					Log.Warning("PlanetEditorGuidRegistry: skipping source " + sourceId + " slot " + slotPair.Name);
					skippedCount += 1;
				}

				// Sources left with no valid slots are dropped from the map.
				if (perSlot.Count > 0)
				{
					built[sourceId] = perSlot;
				}
			}

			if (entryCount == 0)
			{
				Log.Warning("PlanetEditorGuidRegistry: sidecar contained no valid editor GUID slots; skipping load");
				return false;
			}

			s_Registry = built;
			Log.Debug($"PlanetEditorGuidRegistry: loaded {entryCount} editor GUID slots across {built.Count} sources (skipped {skippedCount})");
			return true;
		}
		catch (Exception ex)
		{
			Log.Warning("PlanetEditorGuidRegistry: failed to load editor metadata sidecar: " + ex.Message);
			return false;
		}
	}

	internal static Guid? ResolvePageGuid(Newtonsoft.Json.Linq.JObject obj)
	{
		try
		{
			string sourceId = obj["sourceId"]?.Value<string>() ?? String.Empty;
			// A missing slotIndex defaults to 0, and a missing sourceId becomes empty, which
			// FindPageGuid turns into null. A non-numeric slotIndex throws and is caught below.
			int slotIndex = obj["slotIndex"]?.Value<int>() ?? 0;
			return FindPageGuid(sourceId, slotIndex);
		}
		catch (Exception ex)
		{
			Log.Warning("PlanetEditorGuidRegistry: malformed payload → " + ex.Message);
			return null;
		}
	}

	internal static Guid? FindPageGuid(String sourceId, int slotIndex)
	{
		if (String.IsNullOrWhiteSpace(sourceId) || slotIndex < 0)
		{
			return null;
		}

		Dictionary<int, Guid> perSlot;
		// Lookup ignores case, because the registry uses OrdinalIgnoreCase keys.
		if (!s_Registry.TryGetValue(sourceId, out perSlot))
		{
			return null;
		}

		Guid guid;
		if (!perSlot.TryGetValue(slotIndex, out guid))
		{
			return null;
		}

		if (guid == Guid.Empty)
		{
			return null;
		}

		return guid;
	}
}
