/*
 * Moves macros between disk and the open project. An exported macro is a zip archive with a
 * metadata.json entry and a data.bin entry holding Base64 text of the asset's JSON; ExportMacro
 * writes it, and LoadMetadata and LoadMacro read it back. LoadAllMetadata registers installed
 * macros as node types in the global metadata tables, and LoadDependentMacro requires that
 * registration before it loads a dependency. LoadMacro checks an archive and pulls in its
 * dependent macros through AddToProject, which shifts the macro's node ids by an offset that grows
 * with the project's macro count. EnsureMacros reloads every macro the project lists while the
 * engine is flagged as loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Modules;

namespace DalsaTec.Gaea
{
    internal static class M
    {
        /// <summary>
        /// Only loads from the installed macros folder when the id is not already listed in the
        /// project; a file with no data.bin entry yields null and nothing is added.
        /// </summary>
        internal static void AddToProject(string macroId)
        {
            if (Proj.Macros.Contains(macroId))
                return;
            
            var path = $@"{Paths.Macros}\{macroId}.macro";
            var asset = LoadMacro(path);
            if (asset != null)
                AddToProject(asset);
        }
        
        internal static void AddToProject(MacroAsset asset)
        {
            // An existing macro with the same id is kept only when both metadata id and version
            // match; any other case falls through and the asset is processed and passed to
            // Proj.AddMacro.
            var macro = Proj.GetMacro(asset.Id);
            if (macro != null)
            {
                if (macro.Metadata.Id == asset.Metadata.Id)
                {
                    if (macro.Metadata.VersionObject == asset.Metadata.VersionObject)
                        return;
                }
            }
            
            // Offset for every node id in this macro, one thousand per macro slot: with two macros
            // already in the project, inc is 3000 and node 5 becomes 3005.
            var inc = 1000 * (Proj.Macros.Count + 1);
            
            // The node dictionary is rebuilt rather than edited in place because its keys change;
            // MacroDefinition nodes are left out of the copy.
            var nodes = new Dictionary<int, Node>();
            foreach (var (_, item) in asset.Terrain.Nodes)
            {
                if (item is not MacroDefinition)
                {
                    // Validate and Reconstruct run before the id shift, so they see the ids stored
                    // in the file.
                    item.Validate();
                    item.Reconstruct();
                    item.Id += inc;
                    nodes.Add(item.Id, item);
                }
            }
            asset.Terrain.Nodes = nodes;
            
            // Port records still hold the file's ids, so both ends get the same offset; this must
            // finish before the next loop looks nodes up by the shifted keys.
            foreach (var (_, item) in asset.Terrain.Nodes)
            {
                foreach (var port in item.Ins)
                {
                    if (port?.Record != null)
                    {
                        port.Record.From += inc;
                        port.Record.To += inc;
                    }
                }                
            }

            foreach (var (_, item) in asset.Terrain.Nodes)
            {
                foreach (var port in item.Ins)
                {
                    if (port?.Record != null)
                    {
                        // Target is the port at FromPort on the From node and Parent the port at
                        // ToPort on the To node, both looked up with the shifted ids.
                        port.Connection = new Connection()
                        {
                            Target = asset.Terrain.Nodes[port.Record.From].GetPortByIdx(port.Record.FromPort),
                            Parent = asset.Terrain.Nodes[port.Record.To].GetPortByIdx(port.Record.ToPort)
                        };
                    }
                }
            }
            
            // Automation bindings refer to nodes by id, so they take the same offset to keep
            // pointing at the renumbered nodes.
            foreach (var variableBinding in asset.Automation.Bindings)
            {
                variableBinding.Node += inc;
            }
            
            Proj.AddMacro(asset);
        }

        /// <summary>
        /// A missing macros folder leaves the list empty, so nothing is registered.
        /// </summary>
        internal static void LoadAllMetadata()
        {
            var filenames = new List<string>();
            if (Directory.Exists(Paths.Macros))
            {
                filenames.AddRange(Directory.GetFiles(Paths.Macros, "*.macro"));
            }
            
            foreach (var filename in filenames)
                LoadMetadata(filename);
        }

        internal static void LoadMetadata(string filename)
        {
            using var archive = ZipFile.OpenRead(filename);
            
            MacroMetadata? md = null;
            var entry = archive.Entries.FirstOrDefault(x => x.Name == "metadata.json");
            if (entry != null)
            {
                using var reader = new StreamReader(entry.Open());
                md = reader.ReadToEnd().DeserializeFromJson<MacroMetadata>();
            }
            
            // If metadata.json is absent, md stays null and the file is skipped.
            if (md == null || Metadata.MacroMetadata.ContainsKey(md.Id))
                return;

            // Only names accepted by Nd.IsItemMacro are registered; macro metadata, node metadata
            // and the family lookup are all keyed by the macro id.
            if (Nd.IsItemMacro(md.Name))
            {
                Metadata.MacroMetadata.Add(md.Id, md);

                var mnode = new Macro()
                {
                    Name = md.Name,
                    MacroId = md.Id
                };
                
                // Short codes are the first two hex characters of a fresh Guid, redrawn until no
                // registered node metadata uses the same code.
                var sc = Guid.NewGuid().ToString("N").Substring(0, 2);
                while (Metadata.Metadata.Any(pair => pair.Value.ShortCode == sc))
                    sc = Guid.NewGuid().ToString("N").Substring(0, 2);
                    
                var meta = new NodeMetadata(mnode, md, sc);
                Metadata.Metadata.Add(md.Id, meta);

                // Creates the family bucket on first use so the Add below has a dictionary to go
                // into.
                if (!Metadata.FamilyLookup.ContainsKey(meta.Family))
                    Metadata.FamilyLookup.Add(meta.Family, new Dictionary<string, NodeMetadata>());
                
                Metadata.FamilyLookup[meta.Family].Add(md.Id, meta);
            }
        }

        public static void EnsureMacros()
        {
            // The previous engine state is saved and put back after the loop; each macro's failure
            // is caught and shown to the user, so one bad file does not stop the rest.
            var previousState = State.Engine;
            State.Engine = EngineState.Loading;

            // A project with no macro list gets an empty one, making the loop a no-op.
            Proj.Macros ??= new List<string>();

            foreach (var macroId in Proj.Macros)
            {
                try
                {
                    AddToProject(LoadMacro($@"{Paths.Macros}\{macroId}.macro"));
                }
                catch (Exception ex)
                {
                    Logging.RaiseNotifyUser(ex.Message, false);
                }
            }

            State.Engine = previousState;
        }
        
        public static MacroAsset? LoadMacro(string filename)
        {
            // The archive must contain a data.bin entry in the form ExportMacro writes; without it
            // the method returns null.
            using var archive = ZipFile.OpenRead(filename);
            
            MacroAsset? asset = null;
            var entry = archive.Entries.FirstOrDefault(x => x.Name == "data.bin");
            if (entry != null)
            {
                using var reader = new StreamReader(entry.Open());
                asset = reader.ReadToEnd().Base64Decode().DeserializeFromJson<MacroAsset>();
            }

            if (asset != null)
            {
                // Rejects a macro exported from the project now open, and any macro whose Gaea
                // version has a major number other than 3 or is newer than the running engine.
                if (Proj.Id == asset.Metadata.Source)
                    throw new Exception("You cannot add a Macro to its own source project.");
                
                var v1 = asset.Metadata.GaeaVersionObject;
                var v2 = Engine.Version;
                
                if (v1.Major != 3 || v1.CompareTo(v2) > 0)
                    throw new Exception("This macro is not meant to be used with this version of Gaea.");

                // Dependencies are added to the project before this asset is returned, and each
                // one is read through LoadMacro again, so nested dependencies are handled
                // recursively.
                var deps = LoadDependentMacro(asset);
                foreach (var dep in deps)
                    AddToProject(dep);
                
                return asset;
            }

            return null;
        }

        public static List<MacroAsset> LoadDependentMacro(MacroAsset asset)
        {
            var results = new List<MacroAsset>();
            
            if (asset == null)
                throw new ArgumentNullException(nameof(asset));

            if (asset.Metadata.DependentMacros != null)
            {
                if (asset.Metadata.DependentMacros.Any())
                {
                    foreach (var id in asset.Metadata.DependentMacros)
                    {
                        // A dependency must already have its metadata registered by LoadMetadata
                        // or the whole load fails, whereas an error while reading a registered
                        // dependency is only reported and that dependency is left out.
                        if (!Metadata.MacroMetadata.ContainsKey(id))
                            throw new Exception($"Dependent macro [{id}] was not found. Install this macro first then try again.");
                        
                        try
                        {
                            var dep = LoadMacro($@"{Paths.Macros}\{id}.macro");
                            if (dep != null)
                                results.Add(dep);
                        }
                        catch (Exception ex)
                        {
                            Logging.RaiseNotifyUser(ex.Message, false);
                        }
                    }
                }
            }

            return results;
        }

        public static (bool Ok, string Message) CanExport(MacroMetadata md)
        {
            // Checks run in order against every node of the current Swarm project, and the first
            // failing check's message is returned.
            var nodes = Swarm.Proj.AllNodes.ToArray();
            
            var macroPorts = nodes.Where(x => x is MacroPort).Cast<MacroPort>().ToArray();
            if (!macroPorts.Any(x => x != null && x.Name == "In" && x.Direction == TransferDirection.Input))
                return (false, "You must have at least one MacroPort node named \"In\" and set to Input mode.");
            
            if (!macroPorts.Any(x => x != null && x.Name == "Out" && x.Direction == TransferDirection.Output))
                return (false, "You must have at least one MacroPort node named \"Out\" and set to Output mode.");
            
            if (nodes.Any(x => x is Macro))
                return (false, "You cannot have a Macro inside a Macro.");

            // A MacroPort whose name still equals its metadata name counts as unnamed.
            if (macroPorts.Any(x => x.Name == x.Metadata.Name))
                return (false, "You must name your MacroPorts.");

            // Fewer distinct names than ports means at least two ports share a name.
            if (macroPorts.Select(x => x.Name).Distinct().Count() < macroPorts.Length)
                return (false, "You cannot have duplicate MacroPort names.");

            return (true, "Ready to export");
        }
        
        internal static void ExportMacro(string filename, MacroMetadata metadata, bool installMacro)
        {
            // The automation is copied by serializing and deserializing a throwaway MacroAsset, so
            // changing variable defaults below works on the copy.
            metadata.GaeaVersion = Engine.Version;
            var asset = new MacroAsset
            {
                Metadata = metadata, 
                Terrain = Swarm.Proj.CurrentAsset.Terrain.Clone() as Terrain,
                Automation = new MacroAsset { Automation = Swarm.Proj.CurrentAsset.Automation }.Serialize().DeserializeFromJson<MacroAsset>()!.Automation,
                Type = AssetType.Macro
            };

            // Each variable's current value becomes its default in the exported macro before
            // RecastToType is applied.
            foreach (var (key, value) in asset.Automation.Variables)
            {
                value.Default = value.Value;
                value.RecastToType();
            }
            
            // Distinct ids of Macro nodes become the dependency list LoadDependentMacro checks on
            // import; with none, DependentMacros keeps whatever the caller set.
            var ids = asset.Terrain.Nodes.Values.Where(x => x is Macro).Cast<Macro>().Select(y => y.MacroId).Distinct()
                .ToList();
            if (ids.Any())
            {
                metadata.DependentMacros = ids;
            }
            
            asset.Terrain.Groups.Clear();
            asset.Terrain.Notes.Clear();
            asset.Terrain.GraphTabs.Clear();

            asset.State = null;
            asset.BuildDefinition = null;
            asset.BuildProfiles = null;

            string? tempPath = null;
            try
            {
                // Both entries go into a fresh temp folder that is zipped without a base
                // directory, so metadata.json and data.bin sit at the archive root.
                tempPath = Directory.CreateTempSubdirectory().FullName;

                var path = $@"{tempPath}\metadata.json";
                metadata.Serialize(path);
                var data = asset.Serialize().Base64Encode();
                File.WriteAllText($@"{tempPath}\data.bin", data);

                // An existing file at the target is made writable and deleted first, since
                // ZipFile.CreateFromDirectory throws when the destination file already exists.
                filename.MakeWritable();
                if (File.Exists(filename))
                    File.Delete(filename);
                ZipFile.CreateFromDirectory(tempPath, filename, CompressionLevel.Fastest, false);

                if (installMacro)
                {
                    Directory.CreateDirectory(Paths.Macros);
                    // The installed copy is named from the macro id, the name
                    // AddToProject(string), EnsureMacros and LoadDependentMacro look for.
                    var mpath = Paths.Macros + "\\" + Path.GetFileName(metadata.Id) + ".macro";
                    mpath.MakeWritable();
                    // File.Copy overwrites a macro that is already installed under the same id.
                    File.Copy(filename, mpath, true);
                }
            }
            catch (Exception ex)
            {
                // Export errors are logged and not rethrown, so the caller sees no exception.
                ex.Log("Failed to export Macro.");
            }
            finally
            {
                try
                {
                    // Directory.Exists returns false for a null path, so if the temp folder was
                    // never created the cleanup is skipped.
                    if (Directory.Exists(tempPath))
                        Directory.Delete(tempPath, true);
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to clear temp directory after macro export.");
                }
            }
        }
    }
}
