/*
 * Moves graph content between the open project and files: it imports a terrain (a Torlet, or a
 * project being repaired) into new graph tabs, exports the current tab as a Torlet, installs
 * macros, and opens projects through dialogs, examples, templates and the recent-files menu.
 * ImportTerrain does the shared work. It renumbers the incoming tabs and re-adds their nodes. It
 * rewires inputs to the new node ids and builds connection elements. Then it adds groups and notes
 * and points group membership at the new ids. MRU_Click, CommandRepairFile and CommandOpenFile run
 * SavePrompt before replacing the project; they stop on Cancel and save on Save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using AvalonDock;
using AvalonDock.Layout.Serialization;
using Microsoft.Win32;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using Babel.Licensing;
using DalsaTec.Gaea.Areas;
using Process = System.Diagnostics.Process;
using ExecutionContext = DalsaTec.Gaea.Engine.ExecutionContext;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Main window.
    /// </summary>
    public partial class Shell : Window
    {
        /// <summary>
        ///     Import a terrain from a file and either repair or add as a new tab.
        /// </summary>
        /// <param name="importedTerrain">The terrain to import from.</param>
        /// <param name="fileName">The filename.</param>
        /// <param name="repair">False if importing new tab, true if repairing file.</param>
        internal void ImportTerrain(Terrain importedTerrain, string fileName, bool repair = false)
        {
            Log.Verbose("action-0B93D2");

            // Import state is held for the whole method and put back to Unknown (the engine's reset value) only at the end.
            // If an exception escapes on the way, the terrain stays in Importing.
            Terrain.State = ExecutionContext.Importing;

            // local hashset of taken tab indexes
            var tabIndexes = ProjectSession.Terrain.GraphTabs.Select(x => x.Index).ToHashSet();

            // a dictionary mapping original tab index to new tab index
            var mapping = new Dictionary<int, int>();

            // Tab indexes are handed out starting at 1. For each imported tab nextTabIndex moves up
            // past every taken index. Because every assigned index joins tabIndexes, tabs that
            // arrive later never reuse it. Example: taken {1,2,4} and three imported tabs get 3, 5
            // and 6.
            var nextTabIndex = 1;

            // we have to change imported graph tabs because there may be collisions
            foreach (var importedTab in importedTerrain.GraphTabs)
            {
                // Skips every index already taken by an existing tab or by a tab assigned earlier
                // in this loop.
                while (tabIndexes.Contains(nextTabIndex))
                {
                    nextTabIndex++;
                }

                // create mapping
                mapping.Add(importedTab.Index, nextTabIndex);

                // update index
                importedTab.Index = nextTabIndex;

                // update the name but only if we aren't repairing
                if (!repair)
                {
                    // The tab name gets the source file's name as a prefix; for example, tab
                    // "Main" from "Cliffs.tor" becomes "Cliffs - Main". A repair keeps the
                    // original names.
                    importedTab.Name = $"{Path.GetFileNameWithoutExtension(fileName)} - {importedTab.Name}";
                }

                // add graph tab
                ProjectSession.Terrain.GraphTabs.Add(importedTab);

                // track we added this tab
                tabIndexes.Add(nextTabIndex);
            }

            // create the imported tabs
            O.GraphArea.CreateGraphTabs();

            // disable events during this period
            O.AreEventsDisabled = true;

            // for establishing connections
            var nodeIdRemapping = new Dictionary<int, int>();
            // Holds imported group ids mapped to the ids the graph gives them. The children fixup
            // below uses this map. Notes get no such map, so note ids are used as they come.
            var groupIdRemapping = new Dictionary<int, int>();

            // first we must create nodes
            foreach (var node in importedTerrain.Nodes.Values)
            {
                // this is the index to change the imported node to
                var index = node.GraphIndex;

                // Nodes whose tab was not among the imported tabs are skipped, so they get no
                // entry in nodeIdRemapping and no element.
                if (!mapping.ContainsKey(index))
                {
                    continue;
                }

                // The id is captured before AddNode runs. The graph may give the new element a
                // different id, and the connection pass needs both ids.
                var originalId = node.Id;

                var nodeElement = AddNode(node, node.Position);
                // Every node added here gets an entry. The later passes reach these nodes through
                // this map, by their new ids.
                nodeIdRemapping.Add(originalId, nodeElement.Id);

                // change it
                nodeElement.SetGraphIndex(mapping[index]);

                // Applies the element's template right away, after it has been placed on its new
                // tab.
                nodeElement.ApplyTemplate();

                // Clears the override and cache flags on the imported node, so the copy in the
                // graph does not carry cached results or forced states from the file.
                node.StateOverride = StateOverride.None;
                node.CacheStatus = NodeCacheStatus.None;
            }

            // connections
            foreach (var node in nodeIdRemapping.Select(x => O.Graph.Source[x.Value].Node))
            {
                // Each input's Record still names node ids from the file. This loop moves those
                // ids into the graph's id space before any connection element is built.
                foreach (var @in in node.Ins)
                {
                    // Inputs with no record have nothing to rewire.
                    if (@in.Record is null)
                    {
                        continue;
                    }

                    // can happen if a portal is being written
                    var connectionValid = nodeIdRemapping.ContainsKey(@in.Record.From) && nodeIdRemapping.ContainsKey(@in.Record.To);

                    // update connection to new node id's only if they map properly
                    if (connectionValid)
                    {
                        // Both new ids must also be present in the graph's node source before the
                        // record is rewritten. If not, the record keeps its old ids.
                        if (O.Graph.Source.ContainsKey(nodeIdRemapping[@in.Record.From]) &&
                            O.Graph.Source.ContainsKey(nodeIdRemapping[@in.Record.To]))
                        {
                            // Example: a record from 5 to 9, with 5→21 and 9→22 in
                            // nodeIdRemapping, becomes 21 to 22.
                            @in.Record.From = nodeIdRemapping[@in.Record.From];
                            @in.Record.To = nodeIdRemapping[@in.Record.To];

                            // Only a record that reports itself valid is turned into a live
                            // Connection. Otherwise the input keeps whatever Connection it already
                            // had.
                            if (@in.Record is {IsValid: true})
                            {
                                // The connection object is rebuilt from the rewritten record, so
                                // it points at the new node ids.
                                @in.Connection = @in.Record.ToConnection();
                            }
                        }
                    }

                    // A portal input whose other end was not imported becomes a portal write
                    // target. The state is set both on the model input and on the port element,
                    // and then the graph is refreshed.
                    if (!connectionValid && @in.IsPortal)
                    {
                        // transform port to portal

                        @in.PortalState = PortalState.WriteTarget;
                        // The element is found by the node's new id, because node here comes from
                        // the graph source.
                        O.Graph.Source[node.Id].GetPort(@in.Name).SetPortalState(PortalState.WriteTarget);
                        O.Graph.Refresh();
                    }
                }
            }

            // Events come back on before connection elements are created. Only the id rewiring
            // above runs with events off.
            O.AreEventsDisabled = false;

            // queue up connection creation
            foreach (var node in nodeIdRemapping.Select(x => O.Graph.Source[x.Value].Node))
            {
                // This pass turns every connected input into a ConnectionElement that the graph
                // can draw.
                foreach (var @in in node.Ins)
                {
                    // This covers inputs whose Connection was rebuilt above and any input that was
                    // already connected.
                    if (!@in.IsConnected)
                    {
                        continue;
                    }

                    // The Pairing is built from the target port and node, then the source node and
                    // port. Each is looked up in the graph by the ids held in the rewritten
                    // Connection.
                    var connection = new ConnectionElement
                    {
                        Graph = O.Graph,
                        Pairing = new Pairing(O.Graph.Source[@in.Connection.Target.Parent.Id].GetPort(@in.Connection.Target.Name), O.Graph.Source[@in.Connection.Target.Parent.Id], O.Graph.Source[@in.Connection.Parent.Parent.Id], O.Graph.Source[@in.Connection.Parent.Parent.Id].GetPort(@in.Connection.Parent.Name)),
                        Connection = @in.Connection
                    };

                    // A connection gets a tab index only when both ends sit on the same tab. A
                    // connection that crosses tabs keeps the default index.
                    if (connection.Pairing.FromNode.Node.GraphIndex == connection.Pairing.ToNode.Node.GraphIndex)
                    {
                        connection.GraphIndex = connection.Pairing.FromNode.Node.GraphIndex;
                    }

                    // The element is added to the connection list and also added to the graph.
                    O.Graph.Connections.Add(connection);
                    // The element is placed into the graph itself here.
                    O.Graph.AddToGraph(connection);
                }
            }

            // groups
            foreach (var group in importedTerrain.Groups.Values)
            {
                // Groups are not filtered by mapping the way nodes are. The indexer below needs
                // the group's tab to be one of the imported tabs.
                var index = group.GraphIndex;
                var originalId = group.Id;

                // The group's size is recomputed against the imported terrain before the group is
                // placed, so its bounds fit the imported members.
                group.AutomaticResize(importedTerrain);

                // The graph gives the group a new id. The original id goes into groupIdRemapping
                // for the children fixup below.
                var newGroup = O.Graph.AddGroup(group, group.Position, group.Size, GroupMode.Group);
                groupIdRemapping.Add(originalId, newGroup.Id);

                // Moves the group onto the tab it was mapped to, then applies its template.
                newGroup.SetGraphIndex(mapping[index]);

                // Applies the template after the group has been moved to its new tab.
                newGroup.ApplyTemplate();
            }

            // notes
            foreach (var note in importedTerrain.Notes.Values)
            {
                // A note, like a group, must sit on an imported tab for mapping[index] to find its
                // new tab.
                var index = note.GraphIndex;

                // The note is placed at its stored position, then moved to its mapped tab.
                var newNote = O.Graph.AddNote(note, note.Position);

                // The note's tab index is mapped in the same way as for nodes and groups.
                newNote.SetGraphIndex(mapping[index]);
                newNote.ApplyTemplate();
            }

            // update group children
            foreach (var importedGroup in groupIdRemapping)
            {
                // The group element is found by its new id.
                var groupElement = O.Graph.Groups.FirstOrDefault(x => x.Id == importedGroup.Value);

                // Entries whose element does not carry a Group in its DataContext are skipped.
                if (groupElement.DataContext is not Group group)
                {
                    continue;
                }

                // Scans every connection in the graph, including those that were there before the
                // import. Group marks the connection's target node as a member, and Group2 marks
                // its source node.
                foreach (var connectionElement in O.Graph.Connections)
                {
                    // Checks whether the connection's target node is one of the group's children.
                    if (group.Children.Any(i => i == connectionElement.Connection.Target.Parent.Id))
                    {
                        connectionElement.Group = groupElement.Id;
                    }

                    // Checks whether the connection's source node is one of the group's children.
                    if (group.Children.Any(i => i == connectionElement.Connection.Parent.Parent.Id))
                    {
                        connectionElement.Group2 = groupElement.Id;
                    }
                }

                // The child ids from the file are gathered first, and the list is changed
                // afterwards. The list cannot be changed while foreach is walking it.
                var updatedNodeIds = new List<int>();
                var removedNodeIds = new List<int>();

                // Every child id must have an entry in nodeIdRemapping. The indexer below throws
                // for any child that was not imported as a node.
                foreach (int child in groupElement.Group.Children)
                {
                    // Collects the new id of this child node.
                    updatedNodeIds.Add(nodeIdRemapping[child]);
                    // Collects the old id so it can be removed after the new ids are added.
                    removedNodeIds.Add(child);
                }

                // fixup group children
                if (updatedNodeIds.Any())
                {
                    // The new ids are appended before the old ones are removed. With List.Remove
                    // dropping the first match, this also works when the ids overlap. Example:
                    // children {3,7} mapped to {7,8} become {3,7,7,8}. Removing 3 and then 7
                    // leaves {7,8}.
                    groupElement.Group.Children.AddRange(updatedNodeIds);
                }

                if (removedNodeIds.Any())
                {
                    // Each removal drops one occurrence of an old id.
                    foreach (var id in removedNodeIds)
                    {
                        // Removes the first occurrence of the old id from the children list.
                        groupElement.Group.Children.Remove(id);
                    }
                }

                // update child nodes to have a reference to the group
                foreach (var nodeElement in O.Graph.Source.Values.Where(nodeElement => groupElement.Group.Children.Contains(nodeElement.Id)))
                {
                    // Membership is written both on the element and on its model node, so the two
                    // stay in step.
                    nodeElement.Group = groupElement.Id;
                    // Writes the group id onto the model node as well.
                    nodeElement.Node.Group = groupElement.Id;
                }

                // Notes are matched by their unchanged ids, because note ids are not remapped.
                foreach (var noteElement in O.Graph.Notes.Where(noteElement => groupElement.Group.Children.Contains(noteElement.Id)))
                {
                    // Membership is written both on the note element and on its model note.
                    noteElement.Group = groupElement.Id;
                    // Writes the group id onto the model note as well.
                    noteElement.Note.Group = groupElement.Id;
                }
            }

            // After the loop, nextTabIndex holds the last index assigned to an imported tab. When nothing
            // was imported it stays at the first free index, or at 1.
            O.GraphArea.SelectGraphTab(nextTabIndex);

            // restore state
            Terrain.State = ExecutionContext.Unknown;
        }

        /// <summary>
        ///     Imports a Torlet into the graph
        /// </summary>
        private void CommandImportTorlet()
        {
            // Imports a Torlet file into new tabs of the open project, then shows the last tab and
            // fits the view to it.
            Log.Verbose("action-074E59");

            // TorletFilter limits the dialog to Torlet files.
            var dialog = new OpenFileDialog {Filter = TorletFilter};

            // Opens the dialog in the last folder stored under "open".
            dialog.InitialDirectory = MRULocations.GetLocation("open");
            // The dialog result is not checked here. A cancel leaves FileName empty, and the
            // File.Exists check below rejects it.
            dialog.ShowDialog();

            // FileName is empty when the dialog was cancelled.
            var file = dialog.FileName;

            // This check covers both a cancelled dialog and a file that does not exist.
            if (!File.Exists(file))
            {
                return;
            }

            // The folder is stored only once a real file was chosen.
            MRULocations.SetLocation("open", Path.GetDirectoryName(file));

            // A file that does not load as a Terrain gives null, and the import stops without any
            // change to the project.
            var terrain = IoHelpers.TryLoadJson<Terrain>(file, null) as Terrain;

            // Nothing is imported when loading failed.
            if (terrain is null)
            {
                // Returns before any change has been made to the project.
                return;
            }

            // The terrain is imported as new tabs whose names are prefixed with the file's name.
            ImportTerrain(terrain, file);

            // ImportTerrain appends the imported tabs to GraphTabs, so the last tab is the last
            // one imported when the file had any tabs.
            var tab = ProjectSession.Terrain.GraphTabs.Last();

            // Switches to that tab.
            O.GraphArea.SelectGraphTab(tab.Index);
            // Fits the view to the content of the selected tab.
            O.Graph.ZoomExtents();
        }

        /// <summary>
        ///     Exports the current graph as a Torlet.
        /// </summary>
        private void CommandExportGraph()
        {
            // Builds a new Terrain from the nodes, groups and notes on the current tab, then
            // writes it as JSON to a file the user picks.
            Log.Verbose("action-0C5DF1");

            // don't save everything, just get nodes that belong to the current graph
            var terrain = new Terrain();

            // Only nodes on the current tab (G.GraphTabIndex) are exported, each under its current
            // id.
            foreach (var node in O.Graph.Source.Values)
            {
                // Nodes on other tabs are left out.
                if (node.GraphIndex != G.GraphTabIndex)
                {
                    // Moves on to the next node.
                    continue;
                }

                // Adds the node's model under its element id.
                terrain.Nodes.Add(node.Id, node.Node);
                // The exported node is stored with tab index 0, so the Torlet holds all its
                // content on tab 0.
                terrain.Nodes[node.Id].GraphIndex = 0;
            }

            // Groups on the current tab are exported in the same way.
            foreach (var groupElement in O.Graph.Groups)
            {
                // Groups on other tabs are left out.
                if (groupElement.GraphIndex != G.GraphTabIndex)
                {
                    // Moves on to the next group.
                    continue;
                }

                // Adds the group's model under its element id.
                terrain.Groups.Add(groupElement.Id, groupElement.Group);
                // The exported group is stored with tab index 0.
                terrain.Groups[groupElement.Id].GraphIndex = 0;
            }

            // Notes on the current tab are exported in the same way.
            foreach (var noteElement in O.Graph.Notes)
            {
                // Notes on other tabs are left out.
                if (noteElement.GraphIndex != G.GraphTabIndex)
                {
                    // Moves on to the next note.
                    continue;
                }

                // Adds the note's model under its element id.
                terrain.Notes.Add(noteElement.Id, noteElement.Note);
                // The exported note is stored with tab index 0.
                terrain.Notes[noteElement.Id].GraphIndex = 0;
            }

            // The save dialog uses the same Torlet filter as the import.
            var dialog = new SaveFileDialog {Filter = TorletFilter};

            // Opens the dialog in the last folder stored under "save".
            dialog.InitialDirectory = MRULocations.GetLocation("save");
            // The dialog result is not checked; an empty FileName stands for a cancel.
            dialog.ShowDialog();

            // FileName is empty when the dialog was cancelled.
            var file = dialog.FileName;

            // A cancelled dialog leaves FileName empty, and nothing is written.
            if (string.IsNullOrEmpty(file))
            {
                // Returns without writing a file.
                return;
            }

            // Stores the chosen folder under "save".
            MRULocations.SetLocation("save", Path.GetDirectoryName(file));

            // Writes the exported terrain as JSON through IoHelpers.WriteJsonAtomically.
            IoHelpers.WriteJsonAtomically(file, terrain);
        }

        /// <summary>
        ///     Recreates the most recent files menu.
        /// </summary>
        private void RecreateMRU()
        {
            // Rebuilds the recent-files menu: a disabled heading, one entry for each existing file
            // in the MRU list, a separator, and an entry to open an autosave.
            Log.Verbose("DF8DCB62343B05F0839CBDD62C8C4FB0C598170123ADA9DE0EE9D689AF5EA768");

            // Numbers the "number-N-small" icons by position in the MRU list.
            var index = 1;
            // One context menu is shared by all entries. WPF gives a context menu the DataContext
            // of the element it opens on, so the handlers read that entry's MRUItem.
            var contextMenu = new ContextMenu();

            // This context menu entry opens the file with the LowResolution loading mode.
            var miLowRes = new MenuItem {Header = "Force low resolution"};
            miLowRes.Click += MiLowRes_Click;

            // This context menu entry opens the file with the SuspendEngine loading mode.
            var miOpenSuspendEngine = new MenuItem {Header = "Open and suspend engine"};
            miOpenSuspendEngine.Click += MiOpenSuspendEngine_Click;

            // This context menu entry shows the file's folder in Explorer.
            var miOpenFolder = new MenuItem {Header = "Open Folder"};
            miOpenFolder.Click += MiOpenFolder_Click;

            // This context menu entry runs the file in the build tool.
            var miBuild = new MenuItem {Header = "Build..."};
            miBuild.Click += MiBuild_Click;

            // The two loading options come first, followed by a separator.
            contextMenu.Items.Add(miLowRes);
            // Adds the option that opens the file with the engine suspended.
            contextMenu.Items.Add(miOpenSuspendEngine);
            // The separator splits the loading options from the folder and build entries.
            contextMenu.Items.Add(new Separator());

            // Adds the entry that opens the folder.
            contextMenu.Items.Add(miOpenFolder);
            // Adds the entry that runs the build.
            contextMenu.Items.Add(miBuild);


            // Old entries are cleared before the menu is built again.
            mnuMRU.Items.Clear();

            // The heading is disabled, so it shows as a label and cannot be clicked.
            mnuMRU.Items.Add(new MenuItem {Header = "Recent Files", IsEnabled = false});

            // Dispatcher processing is suspended while the menu is filled and resumes when the
            // using block ends.
            using (Dispatcher.DisableProcessing())
            {
                // Walks the paths in the MRU list in order.
                foreach (var filepath in User.MRU_TOR.GetMRUArray())
                {
                    // A failure on one path is logged, and the loop goes on to the next path.
                    try
                    {
                        // Files that no longer exist are skipped, but the index still moves up, so
                        // the icon numbers keep their MRU positions. Example: when the second of
                        // three files is missing, the icons read 1 and 3.
                        if (File.Exists(filepath))
                        {
                            // The file's last write time appears in the tooltip.
                            var date = File.GetLastWriteTime(filepath);

                            // Tag holds the full path that MRU_Click opens. DataContext holds the
                            // MRUItem that the context menu handlers read.
                            var menuItem = new MenuItem
                            {
                                Icon = $"number-{index}-small",
                                Tag = filepath,
                                Header = Path.GetFileNameWithoutExtension(filepath),
                                ToolTip = $"{filepath}\nModified: {date}",
                                ContextMenu = contextMenu,
                                DataContext = new MRUItem(filepath)
                            };

                            // A left click opens the file through MRU_Click.
                            menuItem.Click += MRU_Click;

                            // Adds the entry to the menu.
                            mnuMRU.Items.Add(menuItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged at verbose level before the error line.
                        Log.Verbose($"{ex}");
                        // Logs an error that names the path.
                        Log.Error("Loading mru list, file " + filepath + " not found.");
                    }

                    // The index moves up for every path, whether or not an entry was added.
                    index++;
                }

                // The separator splits the recent files from the autosave entry.
                mnuMRU.Items.Add(new Separator());

                // This entry opens an autosave through OpenAutoSave.
                var miAutosaves = new MenuItem {Header = "Open Autosave..."};
                miAutosaves.Click += OpenAutoSave;
                // Adds the autosave entry at the end of the menu.
                mnuMRU.Items.Add(miAutosaves);
            }
        }

        /// <summary>
        ///     Opens the location of a project on disk in the explorer.
        /// </summary>
        private void MiOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Runs only when the sender carries an MRUItem as its DataContext.
            if (sender is not FrameworkElement {DataContext: MRUItem item})
            {
                // Returns when the sender has no MRUItem.
                return;
            }

            // Shows the project's location in Explorer.
            FileUtils.OpenInExplorer(item.Path);
        }

        /// <summary>
        ///     Runs a project in the build tool
        /// </summary>
        private void MiBuild_Click(object sender, RoutedEventArgs e)
        {
            // Runs only when the sender carries an MRUItem.
            if (sender is not FrameworkElement {DataContext: MRUItem item})
            {
                // Returns when the sender has no MRUItem.
                return;
            }

            // disable topmost on windows to allow focus change
            Topmost = false;
            // Starts a second Gaea.exe from Paths.Root with the -build switch and the project's
            // full file name in quotes, so a path with spaces stays one argument.
            Process.Start(new ProcessStartInfo($"{Paths.Root}\\Gaea.exe", $@"-build ""{item.FullFilename}"""));
        }

        /// <summary>
        /// Opens a recent project with the engine suspended. Unlike MRU_Click, no save prompt runs
        /// here.
        /// </summary>
        private void MiOpenSuspendEngine_Click(object sender, RoutedEventArgs e)
        {

            // Runs only when the sender carries an MRUItem.
            if (sender is not FrameworkElement {DataContext: MRUItem item})
            {
                // Returns when the sender has no MRUItem.
                return;
            }
            
            // The loading mode is set on the session before OpenFile runs.
            ProjectSession.loadingMode = LoadingMechanism.SuspendEngine;

            // Opens the project by its full file name.
            this.OpenFile(item.FullFilename);
        }

        /// <summary>
        /// Opens a recent project at low resolution. Unlike MRU_Click, no save prompt runs here.
        /// </summary>
        private void MiLowRes_Click(object sender, RoutedEventArgs e)
        {
            // Runs only when the sender carries an MRUItem.
            if (sender is not FrameworkElement {DataContext: MRUItem item})
            {
                // Returns when the sender has no MRUItem.
                return;
            }
            
            // The loading mode is set on the session before OpenFile runs.
            ProjectSession.loadingMode = LoadingMechanism.LowResolution;

            // Opens the project by its full file name.
            this.OpenFile(item.FullFilename);
        }

        /// <summary>
        ///     Opens a file from the Most Recently Used Files (MRU) list.
        /// </summary>
        private void MRU_Click(object sender, RoutedEventArgs e)
        {
            // Opens the recent file stored in the clicked entry's Tag, after the save prompt.
            Log.Verbose("DA8600336C8E022FC5DC0CB6707597BADC68CCC36AC0651DB239F22ECD8212E6");

            // Cancel stops the open, Save saves and then opens, and Discard opens without saving.
            var saveResult = SavePrompt();

            // Any result other than Cancel lets the open go ahead.
            if (saveResult != SavePromptResult.Cancel)
            {
                // Saves only when the user picked Save.
                if (saveResult == SavePromptResult.Save)
                {
                    // Saves the current project before the other one opens.
                    SaveFile();
                }
            }
            else
            {
                // Cancel leaves the current project open.
                return;
            }

            // Tag holds the full path set in RecreateMRU.
            OpenFile((sender as MenuItem).Tag.ToString());
        }

        /// <summary>
        ///     Shows a prompt informing the user of unsaved changes.
        /// </summary>
        /// <returns>An enumerated type whose name represents the action the user selected, where their selection is either:Save, Discard (no save), or Cancel.</returns>
        internal SavePromptResult SavePrompt()
        {
            // Returns Save, Discard or Cancel. It shows a dialog only when the project has unsaved
            // changes.
            Log.Verbose("67B25155DF932FAA518B045B44EBAF599C794238F388190E6DCE698CBBB6E5DC");

            // Defaults to Discard, so an unmodified project returns Discard without showing a
            // dialog.
            var result = SavePromptResult.Discard;

            // Adds a footer about the preview cache when the user always saves the cache or the
            // runtime persists on save.
            var cacheInfo = User.Current.Cache.AlwaysSaveCache || EngineFacade.BuildDefinition.Runtime.PersistOnSave
                ? "Current previews have NOT been cached. You should save unless you want previews to be rebuilt next time."
                : null;

            // Asks only when there are unsaved changes.
            if (ProjectSession.IsModified)
            {
                // Shows a Yes/No/Cancel dialog and waits for the answer through Result.
                var response = MboxService.MBox(this, Messages.Shell_SaveUnsavedChanges_Msg, Messages.Shell_SaveUnsavedChanges_Title, MessageBoxButton.YesNoCancel, tdi: QTaskDialogIcon.Question, footer: cacheInfo, icon: QTaskDialogIcon.Information).Result;

                // Yes maps to Save, No to Discard and Cancel to Cancel. Any other response keeps
                // Discard.
                result = response switch
                {
                    QTaskDialogButtonResult.Cancel => SavePromptResult.Cancel,
                    QTaskDialogButtonResult.Yes => SavePromptResult.Save,
                    QTaskDialogButtonResult.No => SavePromptResult.Discard,
                    _ => result
                };
            }

            // Returns the chosen action.
            return result;
        }

        private static void RecoverOldFile()
        {
            // Keeps a copy of the recovery file, named with that file's last write time.
            Log.Verbose("E42656446E92EF077E329EC5DC430C9EF9C18E3B46D8597CEAC60FA83C0B77A1");

            // The recovery file is Recovery.terrain in the autosave folder.
            var recoverFile = $@"{Paths.Autosaves}\Recovery.terrain";

            // Does nothing when there is no recovery file.
            if (File.Exists(recoverFile))
            {
                // The copy is named "Recovery" followed by the last write time in
                // yyyy-MM-dd_HH-mm-ss format and ".terrain".
                var filename = $@"{Paths.Autosaves}\Recovery" + new FileInfo(recoverFile).LastWriteTime.ToString("yyyy-MM-dd_HH-mm-ss") + ".terrain";

                // When a copy with that timestamp already exists, no second copy is made for the
                // same unchanged file.
                if (!File.Exists(filename))
                {
                    // Copies the recovery file under its timestamped name.
                    File.Copy(recoverFile, filename);
                }
            }
        }

        /// <summary>
        ///     Repairs a corrupted file.
        /// </summary>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Rogue exceptions.")]
        private void CommandRepairFile()
        {
            // Loads a damaged project file and imports its current terrain into a freshly set up
            // project.
            Log.Verbose("ECFC0B1D76B994E6FA42323965DD26EF4A434A4DAD445FEEC354BA0F937CA1CB");

            // Runs the same save prompt as opening a file.
            var saveResult = SavePrompt();

            // Any result other than Cancel lets the repair go ahead.
            if (saveResult != SavePromptResult.Cancel)
            {
                // Saves only when the user picked Save.
                if (saveResult == SavePromptResult.Save)
                {
                    // Saves the current project before it is closed.
                    SaveFile();
                }
            }
            else
            {
                // Cancel leaves the current project open.
                return;
            }

            // The current project is closed and a new one is set up before the dialog opens. A
            // cancelled dialog or a failed load still leaves the new project in place.
            CloseFile();
            SetupNewFile();

            // Any exception while loading or importing ends up in the failure alert below.
            try
            {
                // Limits the dialog to project files.
                var dialog = new OpenFileDialog {Filter = "Gaea Project File (*.terrain)|*.terrain"};

                // Opens the dialog in the last folder stored under "open".
                dialog.InitialDirectory = MRULocations.GetLocation("open");

                // The dialog result is not checked here.
                dialog.ShowDialog();

                // FileName is empty when the dialog was cancelled.
                var file = dialog.FileName;
                // The file's text is read and handed to TryLoadJson. Anything that does not come
                // back as a Project gives null.
                var project = IoHelpers.TryLoadJson<Project>(File.ReadAllText(file), null) as Project;

                // Stops when the file did not load as a Project.
                if (project is null)
                {
                    // Returns with the new empty project still open.
                    return;
                }

                // Only the project's current terrain is repaired.
                var terrain = project.CurrentTerrain.Terrain;

                // Ports are linked on every node before import, so the connection pass in
                // ImportTerrain can read the inputs' records.
                foreach (var node in terrain.Nodes)
                {
                    // Links the ports of this node.
                    node.Value.LinkPorts();
                }

                // repair is true, so the tab names are kept.
                ImportTerrain(terrain, file, true);

                // Imported tabs are numbered from 1, so tab 0 is never one of them, and deleting
                // it leaves all repaired content.
                O.GraphArea.DeleteGraphTab(0);

                // Shows a success alert once the import is done.
                ShowAlert("Repaired", "Repair attempt was successful.", AlertType.Success);
            }
            catch (Exception ex)
            {
                // The exception is logged at verbose level.
                Log.Verbose($"{ex}");
                // Logs an error for the failed repair.
                Log.Error("Failed to repair file.");
                // Logs the full exception text as an error.
                Log.Error(ex.ToString());
                // Shows a failure alert.
                ShowAlert("Fail", "Repair attempt failed.", AlertType.Error);
            }
        }

        /// <summary>
        ///     Displays the start page.
        /// </summary>
        private void CommandShowStartPage()
        {
            // Shows the start page as a modeless window owned by the shell and keeps it in the
            // start field.
            Log.Verbose("49841E6B7269307BE2B214E11A76454B7D3699287AA23C47C7916EAFD93C5E00");

            // Creates the start page with the shell as its owner.
            start = new Dialogs.StartEx {Owner = this};
            // Show returns at once, so the start page stays open beside the shell.
            start.Show();
        }

        /// <summary>
        ///     Exports a macro.
        /// </summary>
        private void CommandExportMacro()
        {
            // Saves the project first, then opens the export dialog.
            Log.Verbose("C69E6E13DC2750D84484FEAC030FD02C960D18F7AC087BD2C3C4B73C373EAB0D");

            // The project is saved before the export dialog opens.
            SaveFile();

            // The export dialog is owned by the shell.
            Dialogs.ExportMacroDialog dialog = new() {Owner = this};
            // Shows the export dialog modally.
            dialog.ShowDialog();
        }

        /// <summary>
        ///     Imports a macro into the program.
        /// </summary>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Rogue exceptions.")]
        private void CommandImportMacro()
        {
            // Loads a chosen macro, asks the user to confirm version and details, then copies it
            // into the macro folder and reloads macro metadata.
            Log.Verbose("5B4605C60D8A6AA273F2264A2A1E90B349A3AA31036D2E22424BA4A0E51F16D8");

            // Sets up the dialog for choosing a macro file.
            var dialog = new OpenFileDialog();

            // The dialog title reads "Install Macro".
            dialog.Title = "Install Macro";
            // Limits the dialog to .macro files.
            dialog.Filter = "Gaea Macro (.macro)|*.macro";

            // Applies the user's custom locations to the dialog.
            User.AssignCustomLocations(dialog);

            // A cancelled dialog returns false, and nothing happens.
            if (dialog.ShowDialog(this) == false)
            {
                // Returns without installing anything.
                return;
            }

            // Keeps the path of the chosen file.
            var initialFile = dialog.FileName;

            // A load error, or an error while building the prompts, shows an error box, and the
            // install stops.
            try
            {
                // Loads the macro's data through M.LoadMacro.
                var data = M.LoadMacro(initialFile);

                // Asks when the macro needs a newer Gaea than the one running or is built for a
                // major version other than 2.
                if (data.Metadata.GaeaVersionObject > App.GaeaVersion ||
                    data.Metadata.GaeaVersionObject.Major != 2)
                {
                    // The user can continue or stop here.
                    var result = MboxService.MBox(this, $"This specific macro requires Gaea Version {data.Metadata.GaeaVersion} or higher.\n\nAre you sure you want to continue?", "Version Mismatch", MessageBoxButton.YesNo, icon: QTaskDialogIcon.Information).Result;

                    // Cancel or No stops the install.
                    if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No)
                    {
                        // Returns before anything is copied.
                        return;
                    }
                }

                // Builds the text for the install prompt.
                var details = new StringBuilder();

                // The text starts with a heading line.
                details.AppendLine("Macro details:\n");
                // Adds the macro's name.
                details.AppendLine($"Name: {data.Metadata.Name}");
                // Adds the macro's version.
                details.AppendLine($"Version: {data.Metadata.Version}");
                // Adds the author and URL.
                details.AppendLine($"Author: {data.Metadata.Author} ({data.Metadata.URL})");

                // Dependent macros are listed only when there are any.
                if (data.Metadata.DependentMacros.Any())
                {
                    // Adds a heading for the dependent macros.
                    details.AppendLine("\nDependent Macros:");
                    // Joins the names of the dependent macros with commas.
                    details.AppendJoin(',',data.Metadata.DependentMacros);
                    // Adds a note that the dependent macros must be installed too.
                    details.AppendLine("These must be installed as well or this macro will not function.");
                }

                // Shows the macro's details and waits for a Yes or No.
                var installResult = MboxService.MBox(this, details.ToString(), $"Install Macro {data.Metadata.Name}?", MessageBoxButton.YesNo, tdi: QTaskDialogIcon.Shield, footer: "WARNING: Do not install macros from sources you do not trust.", icon: QTaskDialogIcon.Warning).Result;

                // Cancel or No stops the install before anything is copied.
                if (installResult == QTaskDialogButtonResult.Cancel || installResult == QTaskDialogButtonResult.No)
                {
                    // Returns without copying the file.
                    return;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged at verbose level.
                Log.Verbose($"{ex}");
                // Takes the exception's message for the error box.
                var message = ex.Message;

                // Errors that mention Base32 or an invalid character are reported as an older
                // configuration that needs a new export.
                if (message.Contains("Base32") || message.Contains("Invalid character"))
                {
                    // Replaces the message with advice to export the macro again.
                    message = "Older configuration. Re-export your macro from the original project.";
                }

                // Shows the error in a message box.
                MboxService.MBox(this, $"The macro could not be loaded.\n\nError: {message}.", "Gaea", MessageBoxButton.OK);

                // Returns without installing anything.
                return;
            }

            // The installed copy keeps the chosen file's name inside Paths.Macros.
            var localFile = $@"{Paths.Macros}\{Path.GetFileName(initialFile)}";

            // remove if exists
            IoHelpers.DeleteFileIfExists(localFile);

            // always recopy
            File.Copy(initialFile, localFile);

            // Metadata is reloaded so the new macro is picked up.
            M.LoadAllMetadata();
        }

        /// <summary>
        ///     Opens a project file chosen by the user.
        /// </summary>
        private void CommandOpenFile()
        {
            // Opens a project chosen by the user, unless a build is running, after the save
            // prompt.
            Log.Verbose("B758D7F9BB22864C8ABAF087C3423456949C1360D5514B090BB5B0E7F4B95355");

            // Stops when PreventCloseWhileBuilding says a build blocks closing.
            if (PreventCloseWhileBuilding())
            {
                // Returns while the build is running.
                return;
            }

            // Runs the save prompt before a project is chosen.
            var saveResult = SavePrompt();

            // Any result other than Cancel lets the open go ahead.
            if (saveResult != SavePromptResult.Cancel)
            {
                // Saves only when the user picked Save.
                if (saveResult == SavePromptResult.Save)
                {
                    // Saves the current project before the dialog opens.
                    SaveFile();
                }
            }
            else
            {
                // Cancel leaves the current project open.
                return;
            }

            // Opens the file dialog with the last-used folder.
            OpenFileDialog();
        }

        /// <summary>
        ///     Opens the project examples.
        /// </summary>
        private void CommandOpenExamples()
        {
            // Closes the project after a prompt, then opens the example browser on Paths.Examples.
            Log.Verbose("86F1BE398A3B1923C125E86EE5C3E1DECEC7748B43799B0D3C3FC72B0C7080E1");

            // Stops when CloseFileWithPrompt returns false.
            if (!O.Shell.CloseFileWithPrompt())
            {
                // Returns with the current project still open.
                return;
            }

            // The same ExamplesWindow class serves both examples and templates; only the root
            // folder and title differ.
            var window = new Gaea.Dialogs.ExamplesWindow
            {
                Owner = this,
                RootDirectory = Paths.Examples,
                Title = "Examples"
            };

            // Shows the example browser modally.
            window.ShowDialog();
        }
        
        /// <summary>
        ///     Opens the project templates.
        /// </summary>
        private void CommandOpenTemplates()
        {
            // Closes the project after a prompt, then opens the template browser on
            // Paths.Templates.
            Log.Verbose("8B00462E76D9961E7ABBC4C77024C53E8492570FD4E30E5D884F3CB9CAE76D8F");

            // Stops when CloseFileWithPrompt returns false.
            if (!O.Shell.CloseFileWithPrompt())
            {
                // Returns with the current project still open.
                return;
            }

            // Uses the same window as for examples, pointed at the templates folder.
            var window = new Gaea.Dialogs.ExamplesWindow
            {
                Owner = this,
                RootDirectory = Paths.Templates,
                Title = "Templates"
            };

            // Shows the template browser modally.
            window.ShowDialog();
        }

        /// <summary>
        ///     Opens a file chosen by the user.
        /// </summary>
        /// <param name="location">Folder to initially default to. Inherits last opened location if null.</param>
        internal void OpenFileDialog(string location = null)
        {
            // Shows the open dialog for terrain files and opens the chosen file. It records the
            // file's folder as the last "open" location.
            Log.Verbose("B1D9D08574BA2920C0D301FC024E9DC70262F2A88912ADDEE7E099BE0C0EEAA0");

            // Limits the dialog to the terrain file filters.
            var dialog = new OpenFileDialog { Filter = FileDialogs.Filters.Terrains };

            // inherit last location on the system or default to Gaea 5 Projects folder
            dialog.InitialDirectory = location ?? MRULocations.GetLocation("open");

            // Paths.Projects is the default folder for the dialog.
            dialog.DefaultDirectory = Paths.Projects;

            // windows API changed condition
            if (!string.IsNullOrEmpty(User.Current.Locations.Custom))
            {
                // Custom locations are applied only when the user has set one.
                User.AssignCustomLocations(dialog);
            }

            // The dialog result is not checked here.
            dialog.ShowDialog();

            // FileName is empty when the dialog was cancelled.
            var file = dialog.FileName;

            // An empty name from a cancelled dialog fails this check, and nothing opens.
            if (!File.Exists(file))
            {
                // Returns without opening anything.
                return;
            }

            // Stores the file's folder as the last "open" location.
            MRULocations.SetLocation("open", Path.GetDirectoryName(file));

            // Opens the chosen project.
            OpenFile(file);
        }
    }
}
