/*
 * Runs graph-editor commands on the selected node elements: bypass, reset, mutate, refresh, export
 * toggling, preview locking, and copying or cutting to a paste buffer. Most commands first
 * snapshot SelectedItems into an array. They then change each underlying Node and copy its
 * resulting state back onto the NodeElement. Mutate and refresh do nothing but post a status
 * message while B reports a waiting or busy build. Copy and cut clear and refill the shared
 * CopiedNodes, SourceNodes and Ids buffers, then set IsPasteActive so a later paste can pair
 * originals with duplicates.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Gaea.UI.Controls.Ookii;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Graph.Shapes;
using DalsaTec.Gaea.UI.Graph.Shapes.Edges;
using DalsaTec.Gaea.UI.Graph.Shapes.Sockets;
using DalsaTec.Gaea.UI.Helpers;

using static DalsaTec.Gaea.UI.MainWindow;
using Log = DalsaTec.Gaea.UI.Helpers.Log;

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl : Control
{
    #region Public methods
    /// <summary>
    /// Toggles bypass on each selected node and marks every node in the graph dirty, not just the
    /// node's parents as mutate does.
    /// </summary>
    internal void BypassNode()
    {
        var selectedNodes = SelectedItems.OfType<NodeElement>().ToArray();
        for (int i = 0; i < selectedNodes.Length; i++)
        {
            var ne = selectedNodes[i];

            ne.Node.ToggleBypass();
            // The element's state is read back from the node rather than toggled on its own, so
            // the two cannot fall out of step.
            if (ne.Node.NodeState == NodeState.Bypassed)
                ne.NodeState = NodeState.Bypassed;
            else
                ne.NodeState = NodeState.Normal;
            App.Busy(true);
            ne.Node.MarkEveryNodeDirty();
        }
    }

    internal void ResetNode()
    {
        var selectedNodes = SelectedItems.OfType<NodeElement>().ToArray();
        Log.WriteLine(selectedNodes.Length == 1 ? $"{selectedNodes[0].Node}: Resetting" : "Resetting nodes...");
        for (int i = 0; i < selectedNodes.Length; i++)
        {
            var ne = selectedNodes[i];
            // This is an exact type match, so a subclass of Macro takes the synchronous branch.
            // The macro task is discarded, so OnNodeReset and App.Busy run before a macro reset
            // has finished.
            if (ne.Node.GetType() == typeof(Macro))
                _ = ResetMacro(ne);
            else
                ne.Reset();

            this.OnNodeReset();
            App.Busy(true);
        }
    }

    /// <summary>
    /// Wraps the element's Reset in Task.Run so it runs on a thread-pool thread instead of the
    /// calling thread.
    /// </summary>
    internal async Task ResetMacro(NodeElement ne)
    {
        await Task.Run(() =>
        {
            ne.Reset();
        });
    }

    internal void MutateNode()
    {
        // Nothing is queued here: the command is dropped and the user has to run it again.
        if (B.IsWaiting || B.Status == BuildStatus.Busy)
        {
            O.UpdateStatus("One task at a time. Please try again later!");
            return;
        }

        var selectedNodes = SelectedItems.OfType<NodeElement>().ToArray();
        Log.WriteLine(selectedNodes.Length == 1 ? $"{selectedNodes[0].Node}: Mutating" : "Mutating nodes...");
        for (int i = 0; i < selectedNodes.Length; i++)
        {
            var ne = selectedNodes[i];
            // Each node is reseeded and then only its parents are marked dirty.
            ne.Node.Seed();
            this.OnNodeMutate();
            ne.Node.MarkParentsDirty();
            App.Busy(true);
        }
    }

    internal void RefreshNode()
    {
        if (B.IsWaiting || B.Status == BuildStatus.Busy)
        {
            O.UpdateStatus("One task at a time. Please try again later!");
            return;
        }

        var selectedNodes = SelectedItems.OfType<NodeElement>().ToArray();
        for (int i = 0; i < selectedNodes.Length; i++)
        {
            var ne = selectedNodes[i];
            // Unlike mutate, refresh does not call App.Busy; it only marks nodes dirty and reports
            // each one.
            ne.Node.MarkParentsDirty();
            O.UpdateStatus($"{ne.DisplayName} dirty");
        }
    }

    internal void MarkNodeExport()
    {
        var selectedNodes = SelectedItems.OfType<NodeElement>().ToArray();
        // The prompt can appear only when no selected node is exported yet and no variable has
        // type ExportedString. All is true for an empty selection, so the prompt can appear then
        // too. Answering No cancels the toggle for every node.
        if (selectedNodes.All(x => x.Node.Export == null))
        {
            if (!DB.Variables.Values.Any(v => v._Type == PortValueType.ExportedString) && MboxService.MBox(O.Shell, "No exportable parameters were found in the graph. Continue?", "Confirm", MessageBoxButton.YesNo, TaskDialogIcon.Warning, "", TaskDialogIcon.Warning).ButtonType == ButtonType.No)
                return;
        }

        Log.WriteLine("Toggling export mode...");
        for (int i = 0; i < selectedNodes.Length; i++)
        {
            var ne = selectedNodes[i];
            ne.Node.ToggleExport();
            // IsSaving reflects whether the node ended up with an Export after the toggle.
            ne.IsSaving = ne.Node.Export != null;
            App.Busy(true);

            O.UpdateStatus($"{ne.DisplayName} {(ne.IsSaving ? "is" : "is not")} an exportable node");
        }
    }

    internal void LockNodePreview()
    {
        // Works only when SelectedItem is a NodeElement; any other selection does nothing.
        if (SelectedItem is not NodeElement ne)
            return;
        LockPreview(ne);
    }

    internal void LockPreview(NodeElement ne, bool skipUndo = false)
    {
        // Here skipUndo only suppresses the log lines.
        if (!skipUndo)
        {
            if (!ne.IsLocked)
                Log.WriteLine($"Locking {ne.Node} preview...");
            else
                Log.WriteLine($"Temporarily unlocking {ne.Node} preview...");
        }


        // Every other node is unlocked first, so at most one node can hold the preview lock. The
        // target keeps its own state so that Lock can act on it.
        var nodes = DB.AllNodes;
        for (var i = 0; i < nodes.Length; i++)
        {
            var locked = nodes[i];
            if (locked.Id != ne.Id)
            {
                locked.Locked = false;
                Source[locked.Id].IsLocked = false;
                App.Busy(true);
            }
        }

        // A LockedId of 0 means no node is locked; both ids are cleared before the target is
        // handled.
        B.LockedId = 0;
        O.Preview.LockedId = 0;
        ne.Node.Lock();
        ne.IsLocked = ne.Node.Locked;
        // This branch follows the Locked value that Lock leaves, and writes it to the node, the
        // element and both LockedId fields together.
        if (ne.Node.Locked)
        {
            ne.Node.Locked = true;
            ne.IsLocked = true;
            B.LockedId = ne.Id;
            O.Preview.LockedId = ne.Id;
            O.UpdateStatus($"{ne.DisplayName} is now the main preview.");
        }
        else
        {
            ne.Node.Locked = false;
            ne.IsLocked = false;
            B.LockedId = 0;
            O.Preview.LockedId = 0;
            O.UpdateStatus("Preview unlocked.");
        }
    }

    internal void CopyNodes()
    {
        var selectedNodes = SelectedItems.OfType<NodeElement>().ToArray();
        // Clearing the buffers makes each copy replace the previous one rather than add to it.
        CopiedNodes.Clear();
        SourceNodes.Clear();
        Ids.Clear();
        foreach (var ne in selectedNodes)
        {
            Node duplicate = ne.Node.Clone();
            // With the option on and a mask port on the source, a new input port named mask is
            // appended to the duplicate, with its parent and id set.
            if (User.Options.AlwaysShowMaskPort && ne.Node.HasMaskPort)
            {
                var ports = duplicate.In;
                var maskPort = new Port("mask", PortType.Input);
                maskPort.SetParent(duplicate);
                maskPort.SetID(0xb1);
                ports.Add(maskPort);
            }
            // The id is renewed if it clashes with a node already in the graph or with an earlier
            // duplicate in this batch. Each check renews it at most once.
            if (DB.Graph.Nodes.Any(x => x.Key == duplicate.Id))
                duplicate.RenewId();
            if (this.CopiedNodes.Any(x => x.Id == duplicate.Id))
                duplicate.RenewId();
            // LocalClone is applied in both directions: source onto duplicate before CopyNode, and
            // duplicate onto source after it.
            ne.Node.LocalClone(duplicate);

            duplicate = this.CopyNode(ne.Node, duplicate);
            duplicate.LocalClone(ne.Node);
            if (duplicate is Macro m)
            {
                // A macro duplicate takes its asset and path from the source only when the source
                // is a Macro; otherwise both are null.
                m.MacroAsset = ne.Node is Macro ? (ne.Node as Macro).GetAsset() : null;
                m.MacroPath = ne.Node is Macro ? (ne.Node as Macro).GetFilename() : null;
            }
            this.CopiedNodes.Add(duplicate);
            this.SourceNodes.Add(ne.Id, ne);
            // Ids maps each source element id to its duplicate's id, so a paste can pair copies
            // with their originals.
            this.Ids.Add(ne.Id, duplicate.Id);
        }
        IsPasteActive = true;
    }

    internal void CutNodes()
    {
        Log.WriteLine("Cut nodes...");
        var nodesToRemove = new List<NodeElement>();

        var selectedNodes = SelectedItems.OfType<NodeElement>().ToArray();
        CopiedNodes.Clear();
        SourceNodes.Clear();
        Ids.Clear();

        foreach (var ne in selectedNodes)
        {
            // Unlike CopyNodes, this loop does not check the duplicate's id against the graph or
            // the batch.
            Node duplicate = ne.Node.Clone();
            if (User.Options.AlwaysShowMaskPort && ne.Node.HasMaskPort)
            {
                var ports = duplicate.In;
                var maskPort = new Port("mask", PortType.Input);
                maskPort.SetParent(duplicate);
                maskPort.SetID(0xb1);
                ports.Add(maskPort);
            }
            duplicate = this.CopyNode(ne.Node, duplicate);
            duplicate.LocalClone(ne.Node);
            var macro = duplicate as Macro;
            if (macro != null)
            {
                macro.MacroAsset = ne.Node is Macro ? (ne.Node as Macro).GetAsset() : null;
                macro.MacroPath = ne.Node is Macro ? (ne.Node as Macro).GetFilename() : null;
            }
            this.CopiedNodes.Add(duplicate);
            this.SourceNodes.Add(ne.Id, ne);
            this.Ids.Add(ne.Id, duplicate.Id);
            nodesToRemove.Add(ne);
        }

        // Deletion waits until every node is buffered, so the graph is unchanged while the
        // duplicates are built.
        foreach (var node in nodesToRemove)
        {
            DeleteNodeElement(node, true);
        }

        IsPasteActive = true;
        // The selection is cleared because its elements have just been removed from the graph.
        this.SelectedItems.Clear();
    }
    #endregion
}
