/*
 * Keeps the property panel's modifier toggles and the selected node's intrinsic modifier list in
 * step, and builds the menu entries for swapping a node within its family. A static table of
 * modifier definitions, keyed by name, decides which controls are wired, which are enabled for
 * color nodes and which exclude one another. InitializeModifierControls walks the ModifierStack
 * tree once and records the controls whose Tag matches a definition. Their Checked and Unchecked
 * events all go to SetModifierFromControl, which adds or removes the matching modifier, reapplies
 * the node's modifiers and regenerates the editor. RefreshModifierUI pushes the node's state back
 * onto the controls between O.DisableEvents and O.EnableEvents, and SetModifierFromControl returns
 * while O.AreEventsDisabled is true, so those writes do not feed back into it.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Modifiers;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalsaTec.Gaea.Areas;

public partial class PropertyArea
{
    #region Constants

    /// <summary>
    /// Each name must match both a control Tag and a class in the Modifiers namespace, because
    /// CreateModifier resolves the type from it. IsAvailable, when given, decides whether the
    /// control is enabled for the current node; four entries (Slope, Height, Clip, MatchHeight) are
    /// disabled for color nodes. Entries that share an ExclusiveGroup, here Min and Max, cannot be
    /// checked together. Table order is also the order in which UncheckExclusiveModifiers and
    /// RefreshModifierUI visit the definitions.
    /// </summary>
    private static readonly ModifierDefinition[] ModifierDefinitions =
    [
        new("Autolevel"),
        new("Shaper"),
        new("Multiplier"),
        new("Invert"),
        new("Drop"),
        new("Min", ExclusiveGroup: "MinMax"),
        new("Max", ExclusiveGroup: "MinMax"),
        new("Influence"),
        new("Difference"),
        new("Slope", node => !node.IsColor),
        new("Height", node => !node.IsColor),
        new("Clamp"),
        new("Clip", node => !node.IsColor),
        new("Power"),
        new("Equalize"),
        new("Strong"),
        new("Warp"),
        new("Blur"),
        new("Median"),
        new("Threshold"),
        new("MatchHeight", node => !node.IsColor)
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate key, so every Name in the table must be unique; this
    /// lookup is what filters control Tags and handler senders.
    /// </summary>
    private static readonly Dictionary<string, ModifierDefinition> ModifierDefinitionsByName =
        ModifierDefinitions.ToDictionary(x => x.Name);

    /// <summary>
    /// A null IsAvailable means the modifier is always available, and a null ExclusiveGroup means
    /// it excludes nothing.
    /// </summary>
    private sealed record ModifierDefinition
    (
        string Name,
        Func<Node, bool>? IsAvailable = null,
        string? ExclusiveGroup = null
    );

    #endregion

    #region Modifier wiring

    /// <summary>
    /// After the editor drops a modifier, the node's modifiers are reapplied and redrawn first, the
    /// toggles are then synced to the remaining list, and the editor's controls are rebuilt last so
    /// that they match the new set.
    /// </summary>
    private void Editor_ModifierRemoved(object sender)
    {
        RefreshModifiers();
        RefreshModifierUI();
        editor!.GenerateControls();
    }

    private void Editor_ModifierUpdated(object sender)
    {
        // U.ModifiersEdited receives the node, its current list and a label naming the node, and
        // the modifiers are then reapplied; unlike removal, the toggles and editor controls are
        // not refreshed here.
        U.Add(U.ModifiersEdited(editor!.Node, editor.Node.Modifiers, editor.Node.Name + " modifier updated"));
        RefreshModifiers();
    }

    private void InitializeModifierControls()
    {
        // The map is cleared so it holds only controls found in this pass; handlers are attached
        // again on every call, so this is meant to run once, from the constructor.
        _modifierControls.Clear();

        foreach (var control in FindModifierControls(ModifierStack))
        {
            // Controls without a string Tag, or with a Tag that is not in the table, are skipped;
            // a later control with the same Tag replaces the earlier one in the map.
            if (control.Tag is not string name || !ModifierDefinitionsByName.ContainsKey(name)) continue;

            _modifierControls[name] = control;

            // Only ToggleButton and MenuItem get handlers; any other tagged element is recorded in
            // the map but never drives a modifier change, and SetIsChecked leaves it alone.
            switch (control)
            {
                case ToggleButton toggleButton:
                    toggleButton.Checked += ModifierControl_Checked;
                    toggleButton.Unchecked += ModifierControl_Unchecked;
                    break;

                case MenuItem menuItem:
                    menuItem.Checked += ModifierControl_Checked;
                    menuItem.Unchecked += ModifierControl_Unchecked;
                    break;
            }
        }
    }

    /// <summary>
    /// Lazily yields every FrameworkElement below parent, depth first: visual children and their
    /// subtrees come first, then, for an ItemsControl, the entries of its Items that are
    /// DependencyObjects. The Items pass reaches elements that are held in an ItemsControl but are
    /// not in the visual tree at the time of the walk.
    /// </summary>
    private static IEnumerable<FrameworkElement> FindModifierControls
        (DependencyObject parent)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);

        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement frameworkElement)
                yield return frameworkElement;

            foreach (var item in FindModifierControls(child))
                yield return item;
        }

        if (parent is not ItemsControl itemsControl)
            yield break;

        foreach (var item in itemsControl.Items)
        {
            // Plain data items, such as strings, are skipped because they have no subtree to
            // search.
            if (item is not DependencyObject child)
                continue;

            if (child is FrameworkElement frameworkElement)
                yield return frameworkElement;

            foreach (var nested in FindModifierControls(child))
                yield return nested;
        }
    }

    private void ModifierControl_Checked(object sender, RoutedEventArgs e)
    {
        SetModifierFromControl(sender, true);
    }

    private void ModifierControl_Unchecked(object sender, RoutedEventArgs e)
    {
        SetModifierFromControl(sender, false);
    }

    private void SetModifierFromControl(object sender, bool enabled)
    {
        // Returns while O reports events disabled, which covers the IsChecked writes made by
        // RefreshModifierUI and UncheckExclusiveModifiers' callers inside it, and when no node is
        // being edited.
        if (O.AreEventsDisabled || editor?.Node == null)
            return;

        if (sender is not FrameworkElement
            {
                Tag: string name
            })
            return;

        if (!ModifierDefinitionsByName.TryGetValue(name, out var definition))
            return;

        // Checking Min first unchecks Max; that uncheck raises Unchecked with events enabled and
        // re-enters this method with false, which removes the Max modifier before Min is added.
        // Unchecking never touches the other members of the group.
        if (enabled && definition.ExclusiveGroup != null)
            UncheckExclusiveModifiers(definition);

        // SetModifier already syncs the toggles when the list changes; RefreshModifiers then
        // reapplies the list and rerenders, and the editor is regenerated so its controls show the
        // current modifiers.
        SetModifier(name, enabled);
        RefreshModifiers();
        editor.GenerateControls();
    }

    /// <summary>
    /// Unchecks every other definition in the same group that has a recorded control; a definition
    /// with no control is skipped, so its modifier is not removed by this path.
    /// </summary>
    private void UncheckExclusiveModifiers(ModifierDefinition selected)
    {
        foreach (var definition in ModifierDefinitions)
        {
            if (definition.Name == selected.Name) continue;

            if (definition.ExclusiveGroup != selected.ExclusiveGroup) continue;

            if (_modifierControls.TryGetValue(definition.Name, out var control))
                SetIsChecked(control, false);
        }
    }

    /// <summary>
    /// Used from outside the toggles; unlike SetModifierFromControl it applies no exclusive group,
    /// does not reapply modifiers and does not regenerate the editor.
    /// </summary>
    internal void AddModifier(string name)
    {
        SetModifier(name, true);
    }

    private void RemoveModifier(string name)
    {
        SetModifier(name, false);
    }

    /// <summary>
    /// Only an intrinsic modifier with the given name counts, so a non-intrinsic one of the same
    /// name is neither reused nor removed. Adding one that is already present, or removing one that
    /// is absent, returns before any UI refresh.
    /// </summary>
    private void SetModifier(string name, bool enabled)
    {
        var node = editor?.Node;
        if (node == null)
            return;

        var existing = node.Modifiers.FirstOrDefault(x => x.Name == name && x.Intrinsic);

        if (enabled)
        {
            if (existing != null)
                return;

            Log.Debug("Adding " + name);
            // The modifier is configured before it joins the list; Order is the count before
            // insertion, so with three modifiers present the new one gets Order 3.
            var newModifier = CreateModifier(name);
            newModifier.Parent = node;
            newModifier.Name = name;
            newModifier.Intrinsic = true;
            newModifier.Order = node.Modifiers.Count;
            // U.ModifiersEdited is called before Add, while the list still lacks the new modifier.
            U.Add(U.ModifiersEdited(node, node.Modifiers, node.Name + " modifier added"));
            node.Modifiers.Add(newModifier);
            Log.Debug("Added " + name);
        }
        else
        {
            if (existing == null)
                return;

            Log.Debug("Removing " + name);
            U.Add(U.ModifiersEdited(node, node.Modifiers, node.Name + " modifier removed"));
            // OnRemove runs while the modifier is still in the list, and only then is it taken
            // out.
            existing.OnRemove();
            node.Modifiers.Remove(existing);
            Log.Debug("Removed " + name);
        }

        // Reached only when the list actually changed; the toggles and the modifier icon border
        // are synced to it.
        RefreshModifierUI();
    }

    /// <summary>
    /// The type is looked up by name in the Gaea.Nodes assembly. A name with no matching class, or
    /// a class that is not a Modifier, throws InvalidOperationException, and CreateInstance needs a
    /// parameterless constructor.
    /// </summary>
    private static Modifier CreateModifier(string name)
    {
        var type = System.Type.GetType("DalsaTec.Gaea.Nodes.Modifiers." + name + ", Gaea.Nodes")
                   ?? throw new System.InvalidOperationException("Unknown modifier type: " + name);

        return System.Activator.CreateInstance(type) as Modifier
               ?? throw new System.InvalidOperationException("Could not create modifier: " + name);
    }

    /// <summary>
    /// Applies the node's modifiers and removes the buffer stored under its thumbprint. If a
    /// different node is recorded as last selected, that node goes to B.SafelyBuildNode; otherwise
    /// B.Rerender is called. Any exception is logged and swallowed, so a failing modifier does not
    /// stop the handler that called this.
    /// </summary>
    internal void RefreshModifiers()
    {
        try
        {
            var node = editor?.Node;
            if (node == null)
                return;

            node.ApplyModifiers();
            ProjectSession.RemoveThumbprintBuffer(node.Thumbprint);
            // A LastSelectedNodeId of 0 is treated as no selection.
            if (ProjectSession.LastSelectedNodeId != 0 && ProjectSession.LastSelectedNodeId != node.Id)
                B.SafelyBuildNode(ProjectSession.Nodes[ProjectSession.LastSelectedNodeId], true);
            else
                B.Rerender();
        }
        catch (System.Exception ex)
        {
            Log.Error("Modifier could not be applied.");
            Log.Error(ex.Message);
        }
    }

    /// <summary>
    /// A control ends up checked exactly when an intrinsic modifier with its name exists, and
    /// enabled according to its definition's IsAvailable, with no predicate meaning enabled.
    /// </summary>
    internal void RefreshModifierUI()
    {
        var node = editor?.Node;
        if (node == null)
            return;

        // Both brushes are looked up on first use and reused after that.
        DefaultBrush ??= (Brush)FindResource("Icon-Default");
        ModifierBrush ??= (Brush)FindResource("Accent-Teal");

        // The IsChecked writes below raise Checked and Unchecked, which SetModifierFromControl
        // ignores while events are disabled; the finally block re-enables events even if something
        // below throws.
        O.DisableEvents();
        try
        {
            var activeModifiers = node.Modifiers
                .Where(x => x.Intrinsic)
                .Select(x => x.Name)
                .ToHashSet();

            // The border uses the accent brush when at least one intrinsic modifier is active, and
            // the default brush otherwise.
            modifierIcon.BorderBrush = activeModifiers.Count > 0 ? ModifierBrush : DefaultBrush;

            foreach (var definition in ModifierDefinitions)
            {
                if (!_modifierControls.TryGetValue(definition.Name, out var control))
                    continue;

                SetIsChecked(control, activeModifiers.Contains(definition.Name));
                control.IsEnabled = definition.IsAvailable?.Invoke(node) ?? true;
            }
        }
        finally
        {
            O.EnableEvents();
        }
    }

    private static bool GetIsChecked(FrameworkElement control)
    {
        // A ToggleButton in its null, indeterminate state reads as unchecked, and any other
        // control type reads as false.
        return control switch
        {
            ToggleButton toggleButton => toggleButton.IsChecked == true,
            MenuItem menuItem => menuItem.IsChecked,
            _ => false
        };
    }

    /// <summary>
    /// Control types other than ToggleButton and MenuItem are left untouched.
    /// </summary>
    private static void SetIsChecked(FrameworkElement control, bool value)
    {
        switch (control)
        {
            case ToggleButton toggleButton:
                toggleButton.IsChecked = value;
                break;

            case MenuItem menuItem:
                menuItem.IsChecked = value;
                break;
        }
    }

    #endregion

    /// <summary>
    /// Handler for the trailing "Other node..." entry of the family menu; ReplaceNode is called
    /// with no name.
    /// </summary>
    private static void R_Click(object sender, RoutedEventArgs e)
    {
        O.Graph.ReplaceNode();
    }

    /// <summary>
    /// Does nothing when more than one item is selected, when the selected item is not a node, or
    /// when the chosen metadata is the node's own type, so a node is never replaced by its own
    /// kind.
    /// </summary>
    private static void M_Click(object sender, RoutedEventArgs e)
    {
        if (O.Graph.Selection.All.Count > 1)
            return;

        if (sender is MenuItem { DataContext: NodeMetadata metadata } && O.Graph.SelectedItem is NodeElement)
        {
            if (ProjectSession.LastSelectedNode.Metadata.Name == metadata.Name)
                return;
            O.Graph.ReplaceNode(metadata.Name);
        }
    }

    /// <summary>
    /// Builds one family menu entry. The short code is left-padded to three characters, so "Ab"
    /// becomes " Ab". The icon and border brush are set only when the search options show icons,
    /// and DataContext carries the metadata that M_Click reads.
    /// </summary>
    public MenuItem CreateItem(NodeMetadata metadata)
    {
        var shortcode = metadata.ShortCode;
        if (shortcode.Length < 3) shortcode = shortcode.PadLeft(3, ' ');
        var addMenuItem = new MenuItem
        {
            Header = metadata.Name,
            Icon = User.Options.Search.ShowIcons ? metadata.FamilyIcon : null!,
            BorderBrush = User.Options.Search.ShowIcons ? O.Graph.SearchX.GetNodeBrush(metadata.Toolbox) : null,
            DataContext = metadata,
            Tag = "SearchNode",
            InputGestureText = shortcode
        };

        return addMenuItem;
    }
}
