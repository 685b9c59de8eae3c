/*
 * Takes copies of a node for later comparison or restore. Each copy is made the same way:
 * G.CloneNode, then G.CopyNodeParameters from the source, with the modifier list passed through
 * NodeExtensions.CloneObjectThroughJson, except in UpdateUndoNode, which copies no modifiers.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes;
using Serilog;
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Areas;

public partial class PropertyArea
{
    #region Node state

    // used to store a snapshot of a node for change detection
    private void CreateRevertPoint(Node sender)
    {
        try
        {
            // A null sender clears the revert point.
            if (sender == null)
            {
                initialState = null;
            }
            else
            {
                initialState = G.CloneNode(sender);
                // When cloning yields null, initialState stays null and nothing more is copied.
                if (initialState == null) return;
                G.CopyNodeParameters(initialState, sender);
                initialState.Modifiers = NodeExtensions.CloneObjectThroughJson(sender.Modifiers) as List<Modifier>;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged with NUL characters removed and are not rethrown; initialState may
            // then hold a partly filled clone.
            Log.Error(ex.ToString().Replace("\0", ""));
        }
    }

    private Node? CreateNodeCopy(Node node)
    {
        var copy = G.CloneNode(node);
        // Returns null when cloning fails; MemNode_DotStored stores whatever comes back.
        if (copy == null) return null;
        G.CopyNodeParameters(copy, node);
        copy.Modifiers = NodeExtensions.CloneObjectThroughJson(node.Modifiers) as List<Modifier>;
        return copy;
    }

    private void UpdateUndoNode(Node node)
    {
        try
        {
            if (node == null)
            {
                UndoNode = null;
            }
            else
            {
                // Unlike the other two copies, this one carries only parameters and no modifiers;
                // Editor_Updated reads previous property values from it.
                UndoNode = G.CloneNode(node);
                if (UndoNode == null) return;
                G.CopyNodeParameters(UndoNode, node);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.ToString().Replace("\0", ""));
        }
    }

    #endregion
}
