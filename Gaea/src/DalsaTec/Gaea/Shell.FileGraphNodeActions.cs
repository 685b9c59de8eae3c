/*
 * Declares the main window's file, graph and node commands and holds their handlers. Each
 * declaration passes R an id, a label, a category, a handler and sometimes a key with modifiers.
 * Most handlers hand straight off to O.Graph or O.GraphArea. Others act on the current selection:
 * group elements, selected nodes or selected connections. The grid and snap toggles write both the
 * live graph and User.Options. The metrics handlers build per-node text from build times, memory
 * use, orphan status and baking state, and write it into every graph element.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Ookii.CommandLine;
using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using AvalonDock.Themes;
using MdXaml;
using Microsoft.Win32;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Connection;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Nodes.V3;
using Humanizer;
using Serilog;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Main Gaea Standalone Application Window
    /// </summary>
    public partial class Shell
    {
        #region Toolbar Icons

        /// <summary>
        /// Register File Actions
        /// </summary>
        private void RegisterFileActions()
        {
			// File Menu
            R("file.new", "New File", "File", NewFile, Key.N, ModifierKeys.Control);
            // The File entries pass a key and modifiers only where a shortcut exists; entries such
            // as this one pass the handler alone.
            R("file.new-template", "New from Template", "File", CommandOpenTemplates);
            R("file.open", "Open File", "File", CommandOpenFile, Key.O, ModifierKeys.Control);
            R("file.open-last", "Open Last File", "File", CommandOpenLastFile, Key.O, ModifierKeys.Control | ModifierKeys.Shift);
            R("file.open-last-state-debug", "Open Last Debug State", "File", CommandOpenLastStateDebug);
            R("file.open-examples", "Open Examples", "File", CommandOpenExamples);
            R("file.start-page", "Start Page", "File", CommandShowStartPage);
            R("file.save", "Save File", "File", SaveFile, Key.S, ModifierKeys.Control);
            R("file.save-as", "Save File As", "File", SaveFileAs, Key.S, ModifierKeys.Control | ModifierKeys.Shift);
            R("file.save-incremental", "Save Incremental", "File", CommandSaveIncremental);
            R("file.repair", "Repair File", "File", CommandRepairFile);
            R("file.import-macro", "Import Macro", "File", CommandImportMacro);
            R("file.import-graph", "Import Graph", "File", CommandImportGraph);
            R("file.import-torlet", "Import Torlet", "File", CommandImportTorlet);
            R("file.import-image", "Import Image", "File", CommandImportImage);
            R("file.export-template", "Export Template", "File", CommandExportTemplate);
            R("file.export-macro", "Export Macro", "File", CommandExportMacro);
            R("file.export-graph", "Export Graph", "File", CommandExportGraph);
            R("file.share", "Share", "File", CommandShareFile);
            // Alt+F4 is bound to CommandCloseWindow here, while plain F4 is used by
            // node.auto-layout further down.
            R("file.exit", "Exit", "File", CommandCloseWindow, Key.F4, ModifierKeys.Alt);
        }

        private void CommandShareFile()
        {
            // Share only shows an information message box; no file is written or sent.
            MboxService.MBox(this, "This functionality available soon.", "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
        }

        private void CommandExportTemplate()
        {
            // The current project path is kept here so it can be put back once the template copy
            // has been written.
            var last = ProjectSession.ProjectPath;

            // The dialog opens in the templates folder with the terrain filter, and the lambda
            // receives the path chosen as f.
            FileDialogs.Save(
                new FileDialogOptions
                {
                    Filter = FileDialogs.Filters.Terrains,
                    Title = "Save Terrain Template",
                    InitialDirectory = Paths.Templates
                },
                f =>
                {
                    // The order matters here: SaveFile writes to ProjectSession.ProjectPath,
                    // so the path must be swapped in first and restored straight after.
                    ProjectSession.ProjectPath = f;
                    SaveFile();
                    ProjectSession.ProjectPath = last;
                    // UpdateProjectName runs after the original path is restored, so it sees the
                    // project path and not the template path.
                    UpdateProjectName();
                });

        }

        private void CommandOpenLastFile()
        {
            // The current file must close first; if CloseFileWithPrompt returns false, the command
            // stops and nothing is opened.
            if (!O.Shell.CloseFileWithPrompt())
                return;

            // The first MRU entry is treated as the last file; an empty list gives null, and the
            // method then returns without opening anything.
            var lastFile = User.MRU_TOR.GetMRUArray().FirstOrDefault();
            if (string.IsNullOrEmpty(lastFile))
                return;

            OpenFile(lastFile);
        }


        private void CommandOpenLastStateDebug()
        {
        }

        #endregion

        /// <summary>
        /// Register Graph Commands
        /// </summary>
        private void RegisterGraphActions()
        {
			// Graph menu
            R("graph.new-tab", "New Graph Tab", "Graph", CommandNewGraphTab);
            // Graph entries registered through R<bool>, R<int> or R<NudgeDirection> take handlers
            // that receive one argument of that type.
            R("graph.add-note", "Add Note", "Graph", CommandGraphAddNote);
            R("graph.zoom-extents", "Zoom Extents", "Graph", CommandGraphZoomExtents, Key.D0, ModifierKeys.Control);
            R("graph.zoom-100", "Zoom 100%", "Graph", CommandGraphZoom100, Key.D1, ModifierKeys.Control);
            R("graph.zoom-selection", "Zoom Selection", "Graph", CommandGraphZoomSelection, Key.D2, ModifierKeys.Control);
            R("graph.zoom-in", "Zoom In", "Graph", CommandGraphZoomIn);
            R("graph.zoom-out", "Zoom Out", "Graph", CommandGraphZoomOut);
            // The three grid and snap entries hand a bool to handlers that store it as the new on
            // or off state.
            R<bool>("graph.show-grid", "Show Grid", "Graph", CommandSetShowGrid);
            R<bool>("graph.snap-to-grid", "Snap To Grid", "Graph", CommandSetSnapToGrid);
            R<bool>("graph.snap-to-items", "Snap To Items", "Graph", CommandSetSnapToItems);
            R("graph.create-group", "Create Group", "Graph", CommandCreateGroup, Key.G, ModifierKeys.Control);
            R("graph.create-stack", "Create Stack", "Graph", CommandCreateStack, Key.H, ModifierKeys.Control);
            // Group colour and icon arrive as plain ints and are applied to the selected group
            // element.
            R<int>("group.set-color", "Set Group Color", "Graph", CommandSetGroupColor);
            R<int>("group.set-icon", "Set Group Icon", "Graph", CommandSetGroupIcon);
            R("graph.select-all", "Select All", "Graph", CommandGraphSelectAll, Key.A, ModifierKeys.Control);
            R("graph.convert-selected-connections-to-portals", "Convert Selected Connections To Portals", "Graph", CommandConvertSelectedConnectionsToPortals, Key.P, ModifierKeys.Control);
            R("graph.navigate-existing-nodes", "Navigate Existing Nodes", "Graph", CommandNavigateExistingNodes);
            // The four arrow-key entries that follow call the same nudge routine, each with a
            // fixed direction, because key-bound handlers take no argument.
            R<NudgeDirection>("graph.nudge-nodes", "Nudge Nodes", "Graph", CommandNudgeNodes);
            R("graph.nudge-nodes.up", "Nudge Nodes Up", "Graph", NudgeNodeUp, Key.Up);
            R("graph.nudge-nodes.down", "Nudge Nodes Down", "Graph", NudgeNodeDown, Key.Down);
            R("graph.nudge-nodes.left", "Nudge Nodes Left", "Graph", NudgeNodeLeft, Key.Left);
            R("graph.nudge-nodes.right", "Nudge Nodes Right", "Graph", NudgeNodeRight, Key.Right);
            // Passing O.Graph.ExecuteDelete as a method group reads O.Graph at registration time,
            // so O.Graph must already be set when this method runs.
            R("graph.connection-delete", "Delete connection", "Graph", O.Graph.ExecuteDelete);
            R("graph.connection-interjectnode", "Insert node in connection", "Graph", CommandInterjectNode);
            R("graph.connection-insertchokepoint", "Insert chokepoint in connection", "Graph", CommandInsetChokepoint);
            // Plain C with ModifierKeys.None opens the popup for whichever connection is under the
            // mouse.
            R("graph.show-connection-popup", "Connection Popup", "Graph", CommandShowConnectionPopup, Key.C, ModifierKeys.None);
        }

        private void CommandShowConnectionPopup()
        {
            // The popup is shown only while a connection is hovered; otherwise the key press does
            // nothing.
            if (Globals.HoveredConnectionView == null)
                return;

            ConnectionView.ShowPopup(Globals.HoveredConnectionView);
        }

        private void CommandSetGroupIcon(int icon)
        {
            // The pattern match requires the selected item to be a GroupElement; any other
            // selection, or none, leaves things unchanged.
            if (O.Graph.SelectedItem is not GroupElement groupElement)
                return;
            
            // The int is cast straight to GroupIcon, so callers pass the enum's underlying value.
            // Refresh follows so the element shows the new icon.
            groupElement.Group.GroupIcon = (GroupIcon)icon;
            groupElement.Refresh();
        }

        private static void CommandSetGroupColor(int color)
        {
            if (O.Graph.SelectedItem is not GroupElement groupElement)
                return;
            
            // The colour is stored as the raw int it was given, then the element is refreshed.
            groupElement.Group.Color = color;
            groupElement.Refresh();
        }


        private static void CommandCreateStack()
        {
            O.GraphArea.CreateStack();
        }

        private void CommandSetShowGrid(bool enabled)
        {
            // The chained assignment gives the live graph and the saved user option the same value
            // before the command UI is refreshed. The two snap setters below follow the same
            // pattern.
            O.Graph.ShowGrid = User.Options.Graph.ShowGrid = enabled;
            RefreshGraphCommandUi();
        }

        private void CommandSetSnapToGrid(bool enabled)
        {
            O.Graph.SnapToGrid = User.Options.Graph.SnapToGrid = enabled;
            RefreshGraphCommandUi();
        }

        private void CommandSetSnapToItems(bool enabled)
        {
            O.Graph.SnapToItems = User.Options.Graph.SnapToItems = enabled;
            RefreshGraphCommandUi();
        }
        private static void CommandCreateGroup()
        {
            O.GraphArea.CreateGroup(GroupMode.Group);
        }

        private static void CommandGraphSelectAll()
        {
            O.Graph.SelectAll();
        }

        private static void CommandConvertSelectedConnectionsToPortals()
        {
            O.Graph.ConvertSelectedConnectionsToPortals();
        }

        /// <summary>
        /// Allows users to quickly switch between connected nodes
        /// </summary>
        private static void CommandNavigateExistingNodes()
        {
            // The mouse position is taken relative to GraphCanvas, so navigation starts from the
            // pointer's place in graph coordinates.
            var pos = Mouse.GetPosition(O.Graph.GraphCanvas);
            O.Graph.SearchX.NavigateExistingNodes(pos);
        }

        private void CommandGraphZoomSelection()
        {
            O.Graph.ZoomSelection();
        }

        private void CommandGraphZoomExtents()
        {
            O.Graph.ZoomExtents();
        }

        private void CommandGraphZoom100()
        {
            O.Graph.Zoom100();
        }

        private void CommandGraphZoomIn()
        {
            O.GraphArea.GraphZoomIn();
        }

        private void CommandGraphZoomOut()
        {
            O.GraphArea.GraphZoomOut();
        }

        private static void CommandGraphAddNote()
        {
            O.Graph.AddNoteElement();
        }

        private void CommandMutateAll()
        {
            // A fresh random seed from Global.GetRandomSeed is passed on each call, so every
            // Mutate All uses a new seed.
            NodeGraphHub.RefreshNodeScale(Global.GetRandomSeed());
        }

        private void CommandInterjectNode()
        {
            O.Graph.InterjectNodeInConnection();
        }

        private void CommandInsetChokepoint()
        {
            O.Graph.InsertChokepointInConnection();
        }

        private void CommandToggleEngineButton()
        {
            B.ToggleSuspend();
        }

        private static void NudgeNodeUp()
        {
            // These four wrappers exist so the arrow keys can bind parameterless handlers to the
            // shared direction-based routine.
            CommandNudgeNodes(NudgeDirection.Up);
        }

        private static void NudgeNodeDown()
        {
            CommandNudgeNodes(NudgeDirection.Down);
        }

        private static void NudgeNodeLeft()
        {
            CommandNudgeNodes(NudgeDirection.Left);
        }

        private static void NudgeNodeRight()
        {
            CommandNudgeNodes(NudgeDirection.Right);
        }

        private static void CommandNudgeNodes(NudgeDirection direction)
        {
            // Holding either Shift key makes the step 50 instead of 10. For example, Shift+Up on a
            // node at Y=200 moves it to Y=150, while plain Up moves it to Y=190.
            double step = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? 50 : 10;

            // Only the selected nodes move; selected connections or groups are not touched by this
            // loop.
            foreach (var nodeElement in O.Graph.Selection.Nodes)
            {
                switch (direction)
                {
                    case NudgeDirection.Up:
                        // Up subtracts from Y and Down adds to it, so the graph's Y axis grows
                        // downward.
                        nodeElement.Position = new Float2(nodeElement.Position.X, nodeElement.Position.Y - step);
                        break;
                    case NudgeDirection.Down:
                        nodeElement.Position = new Float2(nodeElement.Position.X, nodeElement.Position.Y + step);
                        break;
                    case NudgeDirection.Left:
                        nodeElement.Position = new Float2(nodeElement.Position.X - step, nodeElement.Position.Y);
                        break;
                    case NudgeDirection.Right:
                        nodeElement.Position = new Float2(nodeElement.Position.X + step, nodeElement.Position.Y);
                        break;
                }

                // After each move the element's UpdatePosition runs and its canvas position is set
                // from the new Position, so both follow the same value.
                nodeElement.UpdatePosition();
                WPF.SetCanvasPosition(nodeElement, nodeElement.Position);
            }

            // Connections are redrawn once, after every selected node has moved, rather than once
            // per node.
            O.Graph.RedrawConnections();
        }

        #region Node Actions

        /// <summary>
        /// Register Node Actions
        /// </summary>
        private void RegisterNodeActions()
        {
            // Node Menu
            R("node.rename", "Rename", "Node", RenameNode, Key.F2);
            // Node entries follow the same pattern. Several keys are reused with different
            // modifiers, such as plain G and P here against Ctrl+G and Ctrl+P in the graph
            // entries.
            R("node.duplicate", "Duplicate", "Node", DuplicateNode, Key.D, ModifierKeys.Control);
            R("node.delete", "Delete", "Node", DeleteNode, Key.Delete);
            R("node.disconnect", "Disconnect", "Node", DisconnectNode);
            R("node.bypass", "Bypass", "Node", BypassNode, Key.B);
            R("node.bookmark", "Bookmark", "Node", BookmarkNode);
            R("node.lock", "Lock Node", "Node", LockNode);
            R("node.lock-preview-toggle", "Lock Preview to Node", "Node", LockNodePreviewToggle, Key.F);
            R<bool>("node.lock-preview", "Lock Node Preview", "Node", LockNodePreview);
            R("node.toggle-save", "Mark for Export", "Node", MarkToggleSave, Key.F3);
            R<bool>("node.mark-for-save", "Mark Node For Save", "Node", MarkNodeForSave);
            R("node.reset-defaults", "Reset", "Node", ResetNodeToDefaultSettings, Key.R, ModifierKeys.Control);
            R("node.show-viewport", "Show Node Viewport", "Node", ShowNodeViewport);
            R("node.select-ancestors", "Select Ancestors", "Node", SelectAncestors);
            R("node.select-descendants", "Select Descendants", "Node", SelectDescendants);
            R("node.group-or-ungroup", "Group / Ungroup", "Node", GroupUngroup);
            R("node.combine-inputs", "Combine As Inputs", "Node", MultiCombine);
            R("node.combine-mixer", "Combine As Mixer", "Node", MultiMixer);
            R("node.combine-layers", "Combine As Layers", "Node", MultiLayers);
            R("node.chokepoint", "Insert Chokepoint", "Node", InsertChokepoint);
            R("node.refresh", "Refresh", "Node", RefreshNode, Key.F5);
            R("node.mutate", "Mutate", "Node", MutateNode);
            R("node.mutate-all", "Mutate All", "Node", CommandMutateAll);
            R("node.refresh-all", "Refresh All", "Node", RefreshAllNodes);
            R("node.add-modifier-menu", "Add Modifier Menu", "Node", CommandOpenAddModifierMenu, Key.M);
            R("node.search", "Node Search", "Node", CommandShowNodeSearch, Key.Tab);
            R("node.replace", "Replace", "Node", CommandReplaceNode, Key.Q, ModifierKeys.Control);
            R("node.cycle-render-intent", "Cycle Render Intent", "Node", CommandCycleRenderIntent, Key.T);
            R("node.toggle-expansion", "Toggle Node Expansion", "Node", CommandToggleNodeExpansion);
            R("node.toggle-underlay", "Toggle Underlay", "Node", CommandToggleUnderlay, Key.G);
            R("node.ignore-underlay", "Ignore Underlay", "Node", CommandIgnoreUnderlay);
            R("node.portal-menu", "Portals", "Node", CommandShowPortalMenu, Key.P);
            R("node.auto-layout", "Auto Layout", "Node", CommandAutoLayout, Key.F4);
            R("node.toggle-gizmo", "Toggle Gizmo", "Node", CommandToggleGizmo, Key.Z);
            // The F8 variants bind the same handlers as the three combine entries above, so both
            // ids run identical code.
            R("node.multi-combine", "Multi Combine", "Node", MultiCombine, Key.F8);
            R("node.multi-mixer", "Multi Mixer", "Node", MultiMixer, Key.F8, ModifierKeys.Control);
            R("node.multi-layers", "Multi Layers", "Node", MultiLayers, Key.F8, ModifierKeys.Control | ModifierKeys.Shift);
            R("node.stack-or-unstack", "Stack / Unstack", "Node", StackUnstack);
            // The align and distribute entries bind O.Graph methods directly, so they too need
            // O.Graph set at registration time.
            R("node.align-left", "Align Left", "Node", O.Graph.AlignLeft);
            R("node.align-middle-vertical", "Align Middle", "Node", O.Graph.AlignMiddleVertical);
			R("node.align-right", "Align Right", "Node", O.Graph.AlignRight);
            R("node.align-top", "Align Top", "Node", O.Graph.AlignTop);
            R("node.align-center-horizontal", "Align Center", "Node", O.Graph.AlignCenterHorizontal);
            R("node.align-bottom", "Align Bottom", "Node", O.Graph.AlignBottom);
			R("node.distribute-horizontal", "Distribute Horizontal", "Node", O.Graph.DistributeHorizontal);
            R("node.distribute-vertical", "Distribute Vertical", "Node", O.Graph.DistributeVertical);
            // These last entries use the category string "Nodes", not "Node", and take bool or int
            // arguments.
            R<bool>("node.toggle-metrics", "Toggle Node Metrics", "Nodes", ToggleNodeMetrics);
            R("node.show-metrics", "Show Node Metrics", "Nodes", ShowNodeMetrics);
            R("node.hide-metrics", "Hide Node Metrics", "Nodes", HideNodeMetrics);
            R<int>("node.set-connection-color", "Set Connection Color", "Nodes", SetNodeConnectionColor);
            R<int>("node.set-node-color", "Set Node Color", "Nodes", SetNodeColor);
        }

        private static void SetNodeConnectionColor(int i)
        {
            // Colour is applied only when Selection.AllConnections is true. The explorer and
            // export view refresh inside the loop, once per connection.
            if (O.Graph.Selection.AllConnections)
            {
                foreach (var connectionElement in O.Graph.Selection.Connections)
                {
                    connectionElement.SetColor(i);
                    O.Explorer?.RefreshDataView();
                    O.AssetArea?.RecreateExportView();
                }
            }
        }

        private static void SetNodeColor(int i)
        {
            // Colour is applied only when Selection.AllNodes is true. It is written to both the
            // node model and its graph element.
            if (O.Graph.Selection.AllNodes)
            {
                foreach (var nodeElement in O.Graph.Selection.Nodes)
                {
                    nodeElement.Node.CustomColor = i;
                    nodeElement.CustomColor = i;
                    O.Explorer?.RefreshDataView();
                    O.AssetArea?.RecreateExportView();
                    // A Colorize node with ColorByID set is rebuilt through SafelyBuildNode(true)
                    // after its colour changes.
                    if (nodeElement.Node is Colorize {ColorByID: true} colorize)
                        colorize.SafelyBuildNode(true);
                }
            }
        }

		/// <summary>
		/// The argument defaults to true; true shows metrics and false hides them.
		/// </summary>
		private static void ToggleNodeMetrics(bool show = true)
        {
            if (!show)
            {
                HideNodeMetrics();
                return;
            }
            
            ShowNodeMetrics();
        }

        private static void HideNodeMetrics()
        {
            Globals.ShowMetrics = false;
            // ToArray iterates a snapshot of the element values while each element's metrics are
            // cleared.
            foreach (var nodeElement in O.Graph.Source.Values.ToArray())
            {
                nodeElement.ShowMetrics = false;
                nodeElement.MetricsText = string.Empty;
            }
        }

        private static void ShowNodeMetrics()
        {
            // Globals.ShowMetrics is set before the per-node text is built.
            Globals.ShowMetrics = true;

            // Only nodes with a positive BuildTime count toward the average, so unbuilt nodes do
            // not drag it down.
            var times = Global.GlobalNodes.Values
                .ToArray()
                .Where(x => x.BuildTime > 0).Select(x => x.BuildTime)
                .ToArray();

            // With no positive build times the average is 0. Any node with BuildTime above 0 would
            // then exceed the threshold below.
            var average = times.Length > 0 ? times.Average() : 0;

            // Each node that holds maps reports their bytes in memory and in its baked copy (NodeMemory).
            var memoryMaps = NodeMemory();
            
            // The IDs of the orphans (nodes on no graph tab) are collected so each one can be
            // flagged below.
            var removableNodeIDs = U.GetOrphans().Select(x => x.Id).ToHashSet();
            
            foreach (var nodeElement in O.Graph.Source.Values)
            {
                var node = nodeElement.Node;
                var state = new List<string>();
                var data = string.Empty;
                
                // A node with an entry gets its two byte counts as "in/baked" text with spaces
                // removed. For example, "12 MB" and "3 MB" become "12MB/3MB".
                if (memoryMaps.TryGetValue(node.Id, out var mem))
                    data = $"{mem.Item1.Bytes()}/{mem.Item2.Bytes()}".Replace(" ", "");

                // Heavy means a build time strictly above 1.5 times the average. With times 100,
                // 200 and 300 the average is 200 and the threshold 300, so 300 is not Heavy but
                // 301 is.
                if (node.BuildTime > average * 1.5f)
                    state.Add("Heavy");

                if (removableNodeIDs.Contains(node.Id))
                    state.Add("Orphan");

                // A node is flagged as needing baking only when its metadata requires baking and
                // its state override is not Baked.
                if (node.Metadata.RequiresBaking && node.StateOverride != StateOverride.Baked)
                    state.Add("Needs Baking");

                // Flags go on a new line below the memory text when there is any, joined with " |
                // ", for example "12MB/3MB\nHeavy | Orphan".
                if (state.Count > 0)
                {
                    if (data.Length > 0)
                        data += "\n";
                    
                    data += string.Join("|", state).Replace("|", " | ");
                }

                nodeElement.MetricsText = data;
                // Metrics show only when some text was produced. A node with no memory entry and
                // no flags keeps its metrics hidden.
                nodeElement.ShowMetrics = data.Length > 0;
            }
        }

        /// <summary>
        /// This variant writes only the memory text, and only for nodes present in the memory map.
        /// It leaves Globals.ShowMetrics and all other elements unchanged.
        /// </summary>
        private static void CalculateNodeMetrics()
        {
            var memoryMaps = NodeMemory();

            foreach (var map in memoryMaps)
            {
                // The dictionary key is the node id, which looks up the graph element for that node.
                var element = O.Graph.GetNodeElement(map.Key);
                // The text uses the same "in/baked" byte format as ShowNodeMetrics, without any
                // state flags.
                element.MetricsText = $"{map.Value.Item1.Bytes()}/{map.Value.Item2.Bytes()}".Replace(" ", "");
                element.ShowMetrics = true;
            }
        }

        #endregion
    }
}
