/*
 * Finds installed .macro archives, registers each as a node that can be placed, and merges a
 * macro's graph into the current project after first loading the macros it depends on.
 * LoadMetadata reads only metadata.json to fill the shared NodeLibrary tables. LoadMacro reads the
 * compressed data.bin, checks the source project and version, and loads dependencies through
 * LoadDependentMacro, which calls LoadMacro again for each one. AddToProject then shifts node ids,
 * port records and automation bindings into a fresh block. CanExport checks the open graph's
 * MacroPort nodes, and ExportMacro stages metadata and data in a temp folder, zips them, and can
 * copy the result into the macro folder.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Swarm;
using System.IO.Compression;

namespace DalsaTec.Gaea;

static class MacroManager
{
    internal static void AddToProject(string macroId)
    {
        // When the id is already listed in the project, nothing is loaded; otherwise the installed
        // archive named after the id is read from the macro folder.
        if (!BuildSession.CurrentProject.Macros.Contains(macroId) && LoadMacro($"{Paths.Macros}\\{macroId}.macro") is MacroAsset asset)
            AddToProject(asset);
    }

    internal static void AddToProject(MacroAsset asset)
    {
        var existing = BuildSession.CurrentProject.GetMacro(asset.Id);
        // Returns early only when the project holds a macro with this id whose metadata id and
        // version object compare equal with ==; a different version goes through the full merge
        // again.
        if (existing is not null)
        {
            if (existing.Metadata.Id == asset.Metadata.Id)
            {
                if (existing.Metadata.VersionObject == asset.Metadata.VersionObject)
                    return;
            }
        }

        // Each macro gets its own block of 1000 ids: with 2 macros already in the project the
        // offset is 3000, so node 5 becomes 3005. This keeps blocks apart only while the asset's
        // own ids stay below 1000.
        var idOffset = 1000 * (BuildSession.CurrentProject.Macros.Count + 1);
        var tempNodes = new Dictionary<int, Engine.Fx.Node>();
        foreach (var node in asset.Terrain.Nodes)
        {
            var n = node.Value;
            // MacroDefinition nodes are left out of the rebuilt dictionary, so they never reach
            // the project.
            if (n is not Nodes.MacroDefinition)
            {
                BuildSession.DetachNode(n);
                n.Reconstruct();
                n.Id += idOffset;
                // Nodes are keyed under their shifted id; Add throws if two shifted ids collide.
                tempNodes.Add(n.Id, n);
            }
        }
        // The dictionary is swapped before connections are rebuilt, so the lookups below find
        // nodes by their new ids.
        asset.Terrain.Nodes = tempNodes;
        foreach (var node in asset.Terrain.Nodes)
        {
            var n = node.Value;
            // Both ends of each record move by the same offset, so every record points into the
            // renumbered dictionary.
            foreach (var port in n.Ins)
            {
                if (port?.Record is not null)
                {
                    port.Record.From += idOffset;
                    port.Record.To += idOffset;
                }
            }
            foreach (var port in n.Ins)
            {
                if (port?.Record is not null)
                {
                    // Target is the upstream port named by From/FromPort, and Parent is this
                    // node's port named by To/ToPort. A record that points at a dropped
                    // MacroDefinition node makes the indexer throw KeyNotFoundException.
                    port.Connection = new()
                    {
                        Target = BuildSession.GetPort(asset.Terrain.Nodes[port.Record.From], port.Record.FromPort),
                        Parent = BuildSession.GetPort(asset.Terrain.Nodes[port.Record.To], port.Record.ToPort),
                    };
                }
            }
        }
        // Bindings are shifted by the same offset so that automation still addresses the
        // renumbered nodes.
        foreach (var binding in asset.Automation.Bindings)
            binding.Node += idOffset;

        BuildSession.CurrentProject.AddMacro(asset);
    }

    internal static void LoadAllMetadata()
    {
        var macros = new List<string>();
        // A missing macro folder gives an empty list instead of an exception from GetFiles.
        if (Directory.Exists(Paths.Macros))
            macros.AddRange(Directory.GetFiles(Paths.Macros, "*.macro"));

        foreach (var macro in macros)
            LoadMetadata(macro);
    }

    internal static void LoadMetadata(string filename)
    {
        using ZipArchive zip = ZipFile.OpenRead(filename);
        MacroMetadata? metadata = null;
        // Only the entry name is compared, so the first metadata.json found in any folder of the
        // archive is used.
        var metaFile = zip.Entries.FirstOrDefault(x => x.Name == "metadata.json");
        if (metaFile is not null)
            using (var reader = new StreamReader(metaFile.Open()))
                metadata = Serializer.Deserialize<MacroMetadata>(reader.ReadToEnd(), null);

        // A file without metadata.json, and ids that are already registered, are skipped, so
        // running LoadAllMetadata again adds no duplicates.
        if (metadata is null || NodeLibrary.Macros.ContainsKey(metadata.Id))
        {
            //  No metadata, or the macro is already loaded, so we'll skip it
            return;
        }

        // A macro whose name is not available is left unregistered, and no message is raised.
        if (Helpers.IsNameAvailable(metadata.Name))
        {
            //  Generate fake NodeMetadata and add it to the global list of NodeMetadata and Macros so that it's visible/usable in Gaea.
            NodeLibrary.Macros.Add(metadata.Id, metadata);
            var macro = new Macro()
            {
                Name = metadata.Name,
                MacroId = metadata.Id,
            };
            // The short code is the first two hex characters of a new GUID, for example "3f". It
            // is drawn again until no registered node uses it, which leaves 256 possible codes.
            var shortCode = Guid.NewGuid().ToString("N")[..2];
            while (NodeLibrary.Metadata.Any(x => x.Value.ShortCode == shortCode))
                shortCode = Guid.NewGuid().ToString("N")[..2];

            var meta = new NodeMetadata(macro, metadata, shortCode);
            NodeLibrary.Metadata.Add(metadata.Id, meta);
            // A family's bucket is created the first time a macro of that family is registered.
            if (!NodeLibrary.Families.ContainsKey(meta.Family))
                NodeLibrary.Families.Add(meta.Family, new());
            NodeLibrary.Families[meta.Family].Add(metadata.Id, meta);
        }
    }

    public static void EnsureMacros()
    {
        // The previous engine state is saved so it can be put back after every listed macro has
        // been attempted.
        var previousState = State.Engine;
        State.Engine = EngineState.Working;
        if (BuildSession.CurrentProject.Macros is null)
            BuildSession.CurrentProject.Macros = new();

        // Each macro loads inside its own try block, so a failing archive only notifies the user
        // and the remaining macros still load.
        foreach (var macro in BuildSession.CurrentProject.Macros)
        {
            try
            {
                AddToProject(LoadMacro($"{Paths.Macros}\\{macro}.macro"));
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
        using ZipArchive zip = ZipFile.OpenRead(filename);
        MacroAsset? asset = null;
        var dataFile = zip.Entries.FirstOrDefault(x => x.Name == "data.bin");
        if (dataFile is not null)
            using (var reader = new StreamReader(dataFile.Open()))
                asset = Serializer.Deserialize<MacroAsset>(Serializer.Decompress(reader.ReadToEnd()), null);
        if (asset is not null)
        {
            if (BuildSession.CurrentProject.Id == asset.Metadata.Source)
                throw new Exception("You cannot add a Macro to its own source project.");

            var gaeaVersion = asset.Metadata.GaeaVersionObject;
            var macroVersion = VersionInfo.Full;
            // Only major version 3 that is not newer than the running build is accepted: with 3.2
            // running, 3.1 loads, while 3.4 or 2.x throws.
            if (gaeaVersion.Major != 3 || gaeaVersion.CompareTo(macroVersion) > 0)
                throw new Exception("This macro is not meant to be used with this version of Gaea.");

            // Dependencies are added before this macro is returned, so they take earlier id blocks
            // than the macro itself.
            foreach (var macro in LoadDependentMacro(asset))
                AddToProject(macro);

            return asset;
        }
        return null;
    }

    public static List<MacroAsset> LoadDependentMacro(MacroAsset asset)
    {
        List<MacroAsset> macros = [];
        //  If the macros in use are missing from the project
        //  load them and then load the macro.
        if (asset is null)
            throw new ArgumentNullException(nameof(asset));

        if (asset.Metadata.DependentMacros is not null)
        {
            if (asset.Metadata.DependentMacros.Any())
            {
                foreach (var item in asset.Metadata.DependentMacros)
                {
                    // A dependency must already be registered through LoadMetadata, or the whole
                    // load throws. A registered dependency that fails to load only notifies the
                    // user and the loop continues.
                    if (NodeLibrary.Macros.ContainsKey(item))
                    {
                        try
                        {
                            if (LoadMacro($"{Paths.Macros}\\{item}.macro") is MacroAsset dependent)
                                macros.Add(dependent);
                        }
                        catch (Exception ex)
                        {
                            Logging.RaiseNotifyUser(ex.Message, false);
                        }
                    }
                    else
                        throw new Exception($"Dependent macro [{item}] was not found. Install this macro first then try again.");
                }
            }
        }

        return macros;
    }

    public static (bool valid, string message) CanExport(MacroMetadata metadata)
    {
        // The checks run in order, and the first one that fails supplies the returned message.
        var nodes = BuildSession.Graph;
        //  Check for special ports
        var macroPorts = nodes.Where(x => x is MacroPort).Cast<MacroPort>().ToArray();
        if (!macroPorts.Any(x => x is not null && x.Name == "In" && x.Direction == TransferDirection.Input))
            return (false, "You must have at least one MacroPort node named \"In\" and set to Input mode.");

        if (!macroPorts.Any(x => x is not null && x.Name == "Out" && x.Direction == TransferDirection.Output))
            return (false, "You must have at least one MacroPort node named \"Out\" and set to Output mode.");

        if (nodes.Any(x => x is Macro))
            return (false, "You cannot have a Macro inside a Macro.");

        // A port that still carries its node type's default name counts as unnamed.
        if (macroPorts.Any(x => x.Name == x.Metadata.Name))
            return (false, "You must name your MacroPorts.");

        // Fewer distinct names than ports means a duplicate: the names In, Out, In give 2 distinct
        // names for 3 ports.
        if (macroPorts.Select(x => x.Name).Distinct().Count() < macroPorts.Length)
            return (false, "You cannot have duplicate MacroPort names.");

        return (true, "Ready to export");
    }

    internal static void ExportMacro(string filename, MacroMetadata metadata, bool installMacro)
    {
        // This stamps the running version that LoadMacro checks when the macro is imported.
        metadata.GaeaVersion = VersionInfo.Full.ToString();
        var asset = new MacroAsset
        {
            Metadata = metadata,
        };
        // The terrain is deep cloned so that clearing groups, notes and tabs below leaves the open
        // project's graph as it was.
        asset.Terrain = Cloner.DeepClone(BuildSession.CurrentProject.CurrentAsset.Terrain) as Terrain;
        asset.Automation = Cloner.DeepClone(BuildSession.CurrentProject.CurrentAsset.Automation) as Automation;
        asset.Type = AssetType.MacroTerrain;

        foreach (var item in asset.Automation.Variables)
        {
            var v = item.Value;
            // Each variable's current value becomes its default in the exported asset.
            v.Default = v.Value;
            v.RecastToType();
        }
        var macroIds = asset.Terrain.Nodes.Values.Where(x => x is Macro).Cast<Macro>().Select(y => y.MacroId).Distinct().ToList();
        // Distinct ids of the macros used in the graph become dependencies; when there are none,
        // whatever the caller set is kept.
        if (macroIds.Any())
            metadata.DependentMacros = macroIds;

        asset.Terrain.Groups.Clear();
        asset.Terrain.Notes.Clear();
        asset.Terrain.GraphTabs.Clear();
        asset.State = null;
        asset.BuildDefinition = null;
        asset.BuildProfiles = null;

        string? tempDir = null;
        try
        {
            // The files are staged in a temp folder and zipped without a base directory, so the
            // entries sit at the archive root where the name lookups find them.
            tempDir = Directory.CreateTempSubdirectory().FullName;
            Serializer.WriteFile($"{tempDir}\\metadata.json", asset.Metadata);
            var assetData = Serializer.Compress(Serializer.Serialize(asset));
            File.WriteAllText($"{tempDir}\\data.bin", assetData);
            Serializer.MakeFileWritable(filename);
            // CreateFromDirectory fails when the destination already exists, so any old file is
            // first made writable and then deleted.
            if (File.Exists(filename))
                File.Delete(filename);
            ZipFile.CreateFromDirectory(tempDir, filename, CompressionLevel.Fastest, false);
            if (installMacro)
            {
                Directory.CreateDirectory(Paths.Macros);
                // The installed copy is named after the metadata id, which matches the path that
                // AddToProject and dependency loading build; GetFileName removes any directory
                // parts from the id.
                var installed = $"{Paths.Macros}\\{Path.GetFileName(metadata.Id)}.macro";
                Serializer.MakeFileWritable(installed);
                File.Copy(filename, installed, true);
            }
        }
        catch (Exception ex)
        {
            Helpers.ShowMessageOnError(ex, "Failed to export Macro.");
        }
        finally
        {
            try
            {
                // If creating the temp folder failed, tempDir is still null, Directory.Exists
                // returns false, and nothing is deleted.
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch (Exception ex)
            {
                Helpers.ShowMessageOnError(ex, "Failed to clear temp directory after macro export.");
            }
        }
    }
}
