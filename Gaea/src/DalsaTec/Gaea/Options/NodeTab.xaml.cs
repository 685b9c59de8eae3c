/*
 * Edits node, graph and field settings spread across User.Options.Nodes, Graph and Interface,
 * along with the node shortcut overrides held by NodeShortcodeManager. LoadSettings and
 * ResetDefaults only set the controls. SaveSettings first writes the plain settings. It then saves
 * the shortcuts only if they validate, and after saving it asks the node search manager to rebuild
 * its index.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Options;

public partial class NodeTab : UserControl, IOptionsTab
    {
    public NodeTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The shortcuts control receives the defaults and a new copy of the current overrides, keyed
    /// by case-sensitive ordinal comparison. It does not get the manager's own dictionary.
    /// </summary>
    public void LoadSettings()
    {
        // General node settings.
        chkPreciseValue.IsChecked = User.Options.Nodes.PreciseValue;
        chkDoubleClickConnect.IsChecked = User.Options.Graph.DoubleClickConnect;
        // List rows are read and written as the integer value of NodeSize, so the row order must
        // match that enum's values. The same holds for lstDataViewIcons and IconState.
        lstDefaultSize.SelectedIndex = (int) User.Options.Nodes.DefaultSize;

        // Status bar.
        chkShowBuildTime.IsChecked = User.Options.Nodes.ShowBuildTime;
        chkShowTicks.IsChecked = User.Options.Nodes.ShowTicks;

        // Toolbar.
        chkShowToolbar.IsChecked = User.Options.Nodes.ShowToolbar;

        // Borders.
        chkBrightBorder.IsChecked = User.Options.Nodes.BrightSelection;

        // Ports.
        chkSnapPort.IsChecked = User.Options.Graph.SnapToPorts;

        // Fields.
        chkAcceptOnLostFocus.IsChecked = User.Options.Interface.AcceptOnLostFocus;

        // Graph.
        chkAllowPartialNodeSelection.IsChecked = User.Options.Graph.DragSelectionMode == GraphControl.SelectionMode.Partial;
        lstDataViewIcons.SelectedIndex = (int) User.Options.Nodes.DataViewIcons;

        // Shortcuts.
        shortcuts.Load(NodeShortcodeManager.Default, new Dictionary<string, string>(NodeShortcodeManager.Overrides, StringComparer.Ordinal));
    }

    /// <summary>
    /// The partial-selection checkbox maps to an enum rather than a bool. When checked it saves
    /// Partial. When unchecked or indeterminate it saves Full, because GetValueOrDefault gives
    /// false for null. On load, any mode other than Partial shows as unchecked.
    /// </summary>
    public void SaveSettings()
    {
        // General.
        User.Options.Nodes.PreciseValue = WPF.IsChecked(chkPreciseValue);
        User.Options.Nodes.ShowBuildTime = WPF.IsChecked(chkShowBuildTime);
        User.Options.Nodes.ShowTicks = WPF.IsChecked(chkShowTicks);
        User.Options.Nodes.ShowToolbar = WPF.IsChecked(chkShowToolbar);
        User.Options.Nodes.DefaultSize = (NodeSize) lstDefaultSize.SelectedIndex;
        User.Options.Nodes.BrightSelection = WPF.IsChecked(chkBrightBorder);
        User.Options.Graph.DoubleClickConnect = WPF.IsChecked(chkDoubleClickConnect);

        // Ports.
        User.Options.Graph.SnapToPorts = WPF.IsChecked(chkSnapPort);

        // Fields.
        User.Options.Interface.AcceptOnLostFocus = WPF.IsChecked(chkAcceptOnLostFocus);

        // Graph.
        User.Options.Graph.DragSelectionMode = chkAllowPartialNodeSelection.IsChecked.GetValueOrDefault()
            ? GraphControl.SelectionMode.Partial
            : GraphControl.SelectionMode.Full;
        User.Options.Nodes.DataViewIcons = (IconState) lstDataViewIcons.SelectedIndex;

        // Shortcuts.
        shortcuts.TryGetOverrides(out Dictionary<string, string> overrides, out string error);
        // When the shortcut overrides fail validation, they are not saved and the error is shown. All
        // the other settings on this page have already been written by this point.
        if (error is null)
        {
            // Save receives the overrides produced by the control. The index is rebuilt only when
            // O.Graph.SearchX.Manager is a NodeSearchManager; otherwise the save stands without a
            // rebuild.
            NodeShortcodeManager.Save(overrides);
            if (O.Graph.SearchX.Manager is NodeSearchManager manager)
            {
                manager.RebuildIndex();
            }
        }
        else
        {
            MboxService.MBox(this, error, "Gaea");
        }
    }

    public void ResetDefaults()
    {
        // Shortcut overrides are not touched here. Only the controls for the plain settings are
        // set back from a new Options.
        Options defaultOptions = new();

        // General.
        chkPreciseValue.IsChecked = defaultOptions.Nodes.PreciseValue;
        chkDoubleClickConnect.IsChecked = defaultOptions.Graph.DoubleClickConnect;
        lstDefaultSize.SelectedIndex = (int) defaultOptions.Nodes.DefaultSize;

        // Status bar.
        chkShowBuildTime.IsChecked = defaultOptions.Nodes.ShowBuildTime;
        chkShowTicks.IsChecked = defaultOptions.Nodes.ShowTicks;

        // Toolbar.
        chkShowToolbar.IsChecked = defaultOptions.Nodes.ShowToolbar;

        // Borders.
        chkBrightBorder.IsChecked = defaultOptions.Nodes.BrightSelection;

        // Ports.
        chkSnapPort.IsChecked = defaultOptions.Graph.SnapToPorts;

        // Fields.
        chkAcceptOnLostFocus.IsChecked = defaultOptions.Interface.AcceptOnLostFocus;

        // Graph.
        chkAllowPartialNodeSelection.IsChecked = defaultOptions.Graph.DragSelectionMode == GraphControl.SelectionMode.Partial;
        lstDataViewIcons.SelectedIndex = (int) defaultOptions.Nodes.DataViewIcons;
    }
}
