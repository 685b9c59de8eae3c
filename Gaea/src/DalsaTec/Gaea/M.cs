/*
 * Brings macro packages into the open project and writes them out. A macro file is a zip holding
 * metadata.json and data.bin, a base64 text of compressed JSON for the whole asset.
 * LoadAllMetadata and LoadMetadata register each installed macro as a node type. LoadMacro reads
 * the full asset, checks it and adds its dependents through LoadDependentMacro. AddToProject
 * renumbers the asset's nodes and links before handing it to the project, and EnsureMacros repeats
 * this for every macro id the project lists. CanExport checks the current graph, and ExportMacro
 * packs it into the zip layout the loaders read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Version = System.Version;

namespace DalsaTec.Gaea
{
	internal static class M
	{
		internal static void AddToProject(string macroId)
		{
			// Nothing happens when the project already lists the id; LoadMacro can still throw for
			// a self-sourced or version-mismatched macro, and it adds that macro's dependents
			// before this call adds the macro itself.
			if (!ProjectSession.project.Macros.Contains(macroId) && LoadMacro($"{Paths.Macros}\\{macroId}.macro") is MacroAsset asset)
				AddToProject(asset);
		}

		internal static void AddToProject(MacroAsset asset)
		{
			MacroAsset project = ProjectSession.project.GetMacro(asset.Id);
			// The same macro at an equal version is already in the project, so it is not added
			// twice; a differing version goes on to be added.
			if (project != null && project.Metadata.Id == asset.Metadata.Id)
			{
				if (project.Metadata.VersionObject == asset.Metadata.VersionObject)
					return;
			}


			// Add an offset to all nodes in the asset, otherwise the nodes will be stepping all over this graph
			int AssetIdJump = 1000 * (ProjectSession.project.Macros.Count + 1);
			// Node ids are shifted by a block of thousands per macro: with 2 macros already in the
			// project the jump is 3000, so node 5 becomes 3005. A new dictionary is built because
			// the keys must change with the ids.
			Dictionary<int, Node> nodes = new Dictionary<int, Node>();
			foreach ((int id, Node node) in asset.Terrain.Nodes)
			{
				if (node is MacroDefinition)
					continue; // a macro has a macro definition node. ignore the definition as we don't want it in the graph twice
				// Built-in variables are adjusted and the node reconstructed before its id
				// changes.
				MacroAsset.AjustBuiltInVariables(node);
				node.Reconstruct();
				node.Id += AssetIdJump;
				nodes.Add(node.Id, node);
			}
			asset.Terrain.Nodes = nodes;

			// Reconstruct all the port connections and correctly set the new node id
			foreach ((int id, Node node) in asset.Terrain.Nodes)
			{
				// All port records of this node are shifted first, so the next loop can look up
				// the linked nodes by their new ids.
				foreach (Port port in node.Ins)
				{
					if (port?.Record == null)
						continue;

					port.Record.From += AssetIdJump;
					port.Record.To += AssetIdJump;
				}

				foreach (Port port in node.Ins)
				{
					if (port?.Record == null)
						continue;

					// The lookup uses the renumbered dictionary; a record naming a node that is
					// not in it, such as the skipped definition, throws KeyNotFoundException.
					port.Connection = new Connection()
					{
						Target = asset.Terrain.Nodes[port.Record.From].GetPort(port.Record.FromPort),
						Parent = asset.Terrain.Nodes[port.Record.To].GetPort(port.Record.ToPort),
					};
				}
			}

			// Jump all the macro binding nodes to correct node ids
			foreach (VarBinding binding in asset.Automation.Bindings)
				binding.Node += AssetIdJump;

			// Bindings were shifted by the same jump just above, so they still point at the
			// renumbered nodes.
			ProjectSession.project.AddMacro(asset);
		}

		internal static void LoadAllMetadata()
		{
			List<string> macroFiles = new List<string>();
			// A missing macros folder leaves the list empty and nothing is registered.
			if (Directory.Exists(Paths.Macros))
				macroFiles.AddRange(Directory.GetFiles(Paths.Macros, "*.macro"));

			foreach (string filename in macroFiles)
				LoadMetadata(filename);
		}

		internal static void LoadMetadata(string filename)
		{
			using ZipArchive archive = ZipFile.OpenRead(filename);

			MacroMetadata metadata = null;
			ZipArchiveEntry metadataEntry = archive.Entries.FirstOrDefault(x => x.Name == "metadata.json");
			if (metadataEntry != null)
			{
				using (StreamReader metadataStream = new StreamReader(metadataEntry.Open()))
					metadata = IoHelpers.DeserializeJsonAs<MacroMetadata>(metadataStream.ReadToEnd());
			}

			// Files without metadata.json, with unreadable metadata, or whose id is already
			// registered are skipped, so repeated scans add nothing twice.
			if (metadata == null || PluginRegistry.Macros.ContainsKey(metadata.Id))
				return;

			if (WPF.NotEmpty(metadata.Name))
			{
				PluginRegistry.Macros.Add(metadata.Id, metadata);

				Node node = new Macro()
				{
					Name = metadata.Name,
					MacroId = metadata.Id
				};

				// The short code is the first two hex characters of a new GUID, drawn again until
				// no registered node metadata uses it.
				string code = Guid.NewGuid().ToString("N").Substring(0, 2);
				while (PluginRegistry.Metadata.Any(x => x.Value.ShortCode == code))
					code = Guid.NewGuid().ToString("N").Substring(0, 2);

				NodeMetadata c = new NodeMetadata(node, metadata, code);
				PluginRegistry.Metadata.Add(metadata.Id, c);
				// The family bucket is created on first use so the Add below has a dictionary to
				// go into.
				if (!PluginRegistry.MetadataByFamily.ContainsKey(c.Family))
					PluginRegistry.MetadataByFamily.Add(c.Family, new Dictionary<string, NodeMetadata>());
				PluginRegistry.MetadataByFamily[c.Family].Add(metadata.Id, c);
			}
		}

		public static void EnsureMacros()
		{
			// The engine is put into Reset while macros are loaded and set back to its earlier
			// state afterwards.
			var currentState = State.Engine;

			State.Engine = EngineState.Reset;
			Project project = ProjectSession.project;
			project.Macros ??= new List<string>();
			foreach (string macroId in ProjectSession.project.Macros)
			{
				try
				{
					AddToProject(LoadMacro($"{Paths.Macros}\\{macroId}.macro"));
				}
				catch (Exception e)
				{
					// A failing macro is reported to the user and the loop goes on with the next
					// id.
					Logging.RaiseNotifyUser(e.Message);
				}
			}

			State.Engine = currentState;
		}

		public static MacroAsset LoadMacro(string filename)
		{
			using ZipArchive archive = ZipFile.OpenRead(filename);

			MacroAsset asset = null;
			ZipArchiveEntry dataEntry = archive.Entries.FirstOrDefault(x => x.Name == "data.bin");
			if (dataEntry != null)
			{
				// data.bin is decoded from base64 and decompressed before the JSON is read, the
				// reverse of ExportMacro.
				using (StreamReader dataStream = new StreamReader(dataEntry.Open()))
					asset = IoHelpers.DeserializeJsonAs<MacroAsset>(IoHelpers.DecompressFromBase64(dataStream.ReadToEnd()));
			}

			if (asset != null)
			{
				if (ProjectSession.project.Id == asset.Metadata.Source)
					throw new Exception("You cannot add a Macro to its own source project.");

				Version macroVer = asset.Metadata.GaeaVersionObject;
				Version currentVer = BuildInfo.Version;
				// Only major version 3 is accepted, and nothing newer than the running build: a
				// 3.2 macro under 3.1, or any 2.x macro, is rejected.
				if (macroVer.Major != 3 || macroVer.CompareTo(currentVer) > 0)
					throw new Exception("This macro is not meant to be used with this version of Gaea.");

				// go do the dependents!
				foreach (MacroAsset dependentAsset in LoadDependentMacro(asset))
					AddToProject(dependentAsset);

				// Null is returned when data.bin is absent or deserializes to null.
				return asset;
			}

			return null;
		}

		public static List<MacroAsset> LoadDependentMacro(MacroAsset asset)
		{
			List<MacroAsset> dependents = new List<MacroAsset>();

			if (asset == null)
				throw new ArgumentNullException(nameof(asset));

			if (asset.Metadata.DependentMacros != null && asset.Metadata.DependentMacros.Any())
			{
				foreach (string dependentId in asset.Metadata.DependentMacros)
				{
					// A dependent must be registered by LoadMetadata first; an unregistered one
					// throws and stops the whole list, while a registered one that fails to load
					// is only reported and left out. Each LoadMacro here loads that dependent's
					// own dependents as well.
					if (PluginRegistry.Macros.ContainsKey(dependentId))
					{
						try
						{
							MacroAsset dependent = LoadMacro($"{Paths.Macros}\\{dependentId}.macro");
							if (dependent != null)
								dependents.Add(dependent);
						}
						catch (Exception e)
						{
							Logging.RaiseNotifyUser(e.Message);
						}
					}
					else
						throw new Exception($"Dependent macro [{dependentId}] was not found. Install this macro first then try again.");
				}
			}

			return dependents;
		}

		public static (bool Ready, string Message) CanExport(MacroMetadata md)
		{
			// Checks run in order and the first failure's message is returned.
			Node[] nodes = G.Nodes.ToArray();
			MacroPort[] nodePorts = nodes.Where(x => x is MacroPort).Cast<MacroPort>().ToArray();
			if (!nodePorts.Any(x => x != null && x.Name == "In" && x.Direction == TransferDirection.Input))
				return (false, "You must have at least one MacroPort node named \"In\" and set to Input mode.");

			if (!nodePorts.Any(x => x != null && x.Name == "Out" && x.Direction == TransferDirection.Output))
				return (false, "You must have at least one MacroPort node named \"Out\" and set to Output mode.");

			if (nodes.Any(x => x is Macro))
				return (false, "You cannot have a Macro inside a Macro.");

			if (nodePorts.Any(x => x.Name == x.Metadata.Name))
				return (false, "You must name your MacroPorts.");

			// Names In, Out, In give 2 distinct names for 3 ports, so the export is refused.
			if (nodePorts.Select(x => x.Name).Distinct().Count() < nodePorts.Length)
				return (false, "You cannot have duplicate MacroPort names.");

			return (true, "Ready to export");
		}

		internal static void ExportMacro(string filename, MacroMetadata metadata, bool installMacro)
		{
			metadata.GaeaVersion = BuildInfo.VersionBuild;

			MacroAsset asset = new MacroAsset()
			{
				Metadata = metadata,
			};
			asset.Terrain = ProjectSession.project.CurrentAsset.Terrain.CloneObjectThroughJson() as Terrain;
			asset.Automation = ProjectSession.project.CurrentAsset.Automation.CloneObjectThroughJson() as Automation;
			asset.Type = AssetType.MacroTerrain;

			// defaults == current value
			foreach ((string name, Variable variable) in asset.Automation.Variables)
			{
				// Each variable's current value becomes its default in the exported macro.
				variable.Default = variable.Value;
				variable.RecastToType();
			}

			// cache required macros so we can auto-load them when adding this macro
			List<string> dependentMacros = asset.Terrain.Nodes.Values
				.Where(x => x is Macro)
				.Cast<Macro>()
				.Select(y => y.MacroId)
				.Distinct()
				.ToList();

			// When no Macro nodes are found, DependentMacros is left as the metadata already had
			// it.
			if (dependentMacros.Any())
				metadata.DependentMacros = dependentMacros;

			// clear some things
			asset.Terrain.Groups.Clear();
			asset.Terrain.Notes.Clear();
			asset.Terrain.GraphTabs.Clear();
			asset.State = null;
			asset.BuildDefinition = null;
			asset.BuildProfiles = null;

			string tempDirectory = null;
			try
			{
				tempDirectory = Directory.CreateTempSubdirectory().FullName;

				// write metadata.json
				asset.Metadata.ToJson(Path.Combine(tempDirectory, "metadata.json"));

				// write data.bin
				string json = IoHelpers.CompressToBase64(IoHelpers.SerializeToJson(asset));
				File.WriteAllText(Path.Combine(tempDirectory, "data.bin"), json);

				filename.DeleteFile();
				// The zip is built without a base folder, so both entries sit at its root, where
				// the loaders look for them by name.
				ZipFile.CreateFromDirectory(tempDirectory, filename, CompressionLevel.Fastest, false);

				if (installMacro)
				{
					Directory.CreateDirectory(Paths.Macros);
					// Path.GetFileName keeps only the last part of the id, so the installed file
					// lands directly in the macros folder as the id plus .macro.
					string targetFilename = Paths.Macros + "\\" + Path.GetFileName(metadata.Id) + ".macro";
					targetFilename.DeleteFile();
					File.Copy(filename, targetFilename);
				}
			}
			catch (Exception e)
			{
				// Failures are logged rather than thrown, so the caller gets no signal that the
				// export failed.
				e.LogError("Failed to export Macro.");
			}
			finally
			{
				try
				{
					// When creating the temp folder failed, tempDirectory is still null,
					// Directory.Exists returns false, and nothing is deleted.
					if (Directory.Exists(tempDirectory))
						Directory.Delete(tempDirectory, true);
				}
				catch (Exception e)
				{
					e.LogError("Failed to clear temp directory after macro export.");
				}
			}
		}
	}
}
