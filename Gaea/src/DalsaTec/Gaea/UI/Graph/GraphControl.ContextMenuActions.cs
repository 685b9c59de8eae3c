/*
 * Builds and runs the graph control's right-click menu for nodes. PrepareNodeMenu creates each
 * menu item, wires its Click handler and adds it to one ContextMenu. RefreshNodeMenu switches the
 * items between a layout for several selected nodes and a layout for one. Most handlers act only
 * when SelectedItem is a NodeElement and otherwise return quietly. The handlers pass work to node
 * methods on this control or to the shared O.Shell, O.Compositor, O.AppPreferences and
 * O.PreviewManager objects. SetUnderlay keeps the graph's UnderlayId, each element's IsUnderlay
 * flag and the Pin Underlay check mark in step.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.Shared;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Graph.Dialogs;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Graph.ShowFlags;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Shared.DefinitionSearch;

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl
{
    #region Context Menu Construction

    /// <summary>
    /// Must run before the menu opens or RefreshNodeMenu is called, because both use the item
    /// fields assigned here. The order of the Items.Add calls sets the order of the visible menu,
    /// not the order in which items are created.
    /// </summary>
    public void PrepareNodeMenu()
    {
        editablePopup.Closed += EditablePopup_Closed;

        _ctxNodeMenu = new ContextMenu();

        _miRefresh = new MenuItem { Header = "", ToolTip = "" };
        _miRefresh.Click += _miRefresh_Click;
        _ctxNodeMenu.Items.Add( _miRefresh );

        _miRename = new MenuItem { Header = "", ToolTip = "" };
        _miRename.Click += _miRename_Click;

        _miReset = new MenuItem
        {
            Header = "",
            ToolTip = "",
            Foreground = TryFindResource( "" ) as SolidColorBrush,
            InputGestureText = ""
        };
        _miReset.Click += _miReset_Click;
        _ctxNodeMenu.Items.Add( _miReset );
        // Rename is created before Reset but added after it, so Reset sits above Rename in the
        // menu.
        _ctxNodeMenu.Items.Add( _miRename );

        _miDuplicate = new MenuItem { Header = "", ToolTip = "", InputGestureText = "" };
        _miDuplicate.Click += _miDuplicate_Click;
        _ctxNodeMenu.Items.Add( _miDuplicate );
        _ctxNodeMenu.Items.Add( new Separator() );

        _miBypass = new MenuItem { Header = "", ToolTip = "", InputGestureText = "" };
        _miBypass.Click += _miBypass_Click;
        _ctxNodeMenu.Items.Add( _miBypass );

        _miBookmark = new MenuItem { Header = "" };
        _miBookmark.Click += _miBookmark_Click;
        _ctxNodeMenu.Items.Add( _miBookmark );

        _miPin = new MenuItem { Header = "", ToolTip = "" };
        _miPin.Click += MiPin_Click;
        _ctxNodeMenu.Items.Add( _miPin );

        _miPinUnderlay = new MenuItem { Header = "", ToolTip = "" };
        _miPinUnderlay.Click += MiPinUnderlay_Click;
        _ctxNodeMenu.Items.Add( _miPinUnderlay );

        _miIgnoreUnderlay = new MenuItem { Header = "" };
        _miIgnoreUnderlay.Click += MiIgnoreUnderlay_Click;
        _ctxNodeMenu.Items.Add( _miIgnoreUnderlay );

        _miExport = new MenuItem
        {
            Header = "",
            ToolTip = "",
            Foreground = TryFindResource( "" ) as SolidColorBrush,
            InputGestureText = ""
        };
        _miExport.Click += _miExport_Click;
        _ctxNodeMenu.Items.Add( _miExport );
        _ctxNodeMenu.Items.Add( new Separator() );

        _miReplace = new MenuItem
        {
            Header = "",
            InputGestureText = "",
            ToolTip = "",
            Foreground = TryFindResource( "" ) as SolidColorBrush
        };
        _miReplace.Click += _miReplace_Click;
        _ctxNodeMenu.Items.Add( _miReplace );

        _miChokePoint = new MenuItem { Header = "" };
        _miChokePoint.Click += _miChokePoint_Click;
        _ctxNodeMenu.Items.Add( _miChokePoint );

        _miPortal = new MenuItem { Header = "", ToolTip = "" };
        _miPortal.Click += _miPortal_Click;
        _ctxNodeMenu.Items.Add( _miPortal );

        // _miMix and its three children are passed by value, not by ref, so these calls cannot
        // replace the fields. The fields must already hold MenuItem instances, since items are
        // added to _miMix right after.
        GeneralHelper.New( _miMix, "", "", "", null );
        GeneralHelper.New( _miMixCombine, "", "", "", null );
        GeneralHelper.New( _miMixMixer, "", "", "", null );
        GeneralHelper.New( _miMixLayers, "", "", "", null );
        _miMix.Items.Add( _miMixCombine );
        _miMix.Items.Add( _miMixMixer );
        _miMix.Items.Add( _miMixLayers );
        _miMixCombine.Click += _miMixCombine_Click;
        _miMixMixer.Click += _miMixMixer_Click;
        _miMixLayers.Click += _miMixLayers_Click;
        _ctxNodeMenu.Items.Add( _miMix );

        _miDelete = new MenuItem
        {
            Header = "",
            ToolTip = "",
            Foreground = TryFindResource( "" ) as SolidColorBrush,
            InputGestureText = ""
        };
        _miDelete.Click += _miDelete_Click;
        _ctxNodeMenu.Items.Add( _miDelete );

        _miNodeSize = new MenuItem { Header = "" };
        _ctxNodeMenu.Items.Add( _miNodeSize );

        _miShowViewport = new MenuItem
        {
            Header = "",
            InputGestureText = "",
            Foreground = TryFindResource( "" ) as Brush
        };
        _miShowViewport.Click += _miShowViewport_Click;

        _miCopy = new MenuItem { Header = "" };
        _miPaste = new MenuItem { Header = "" };
        _miCopy.Click += _miCopy_Click;
        _miPaste.Click += _miPaste_Click;

        // Both separators are fields rather than new Separator instances, so RefreshNodeMenu can
        // collapse them together with Copy, Paste and Show Viewport.
        _ctxNodeMenu.Items.Add( _separator1CopyPaste );
        _ctxNodeMenu.Items.Add( _miCopy );
        _ctxNodeMenu.Items.Add( _miPaste );
        _ctxNodeMenu.Items.Add( _separator2CopyPaste );
        _ctxNodeMenu.Items.Add( _miShowViewport );

        _ctxNodeMenu.Opened += _ctxNodeMenu_Opened;
    }

    #endregion

    #region General Actions

    /// <summary>
    /// Toggles a bookmark keyed by the current graph's Id and the node's Id, so the same node id in
    /// another graph is a separate bookmark.
    /// </summary>
    private void _miBookmark_Click( object sender, RoutedEventArgs e )
    {
        if ( SelectedItem is not NodeElement ne ) return;
        if ( ne.Node.IsBookmarked() )
        {
            // Un-Bookmark all bookmarks referencing this guy
            TxtOut.Output( "Removing bookmark on node #{0} - {1}", ne.Id, ne.Node.Name );
            O.AppPreferences.RemoveBookmark( O.Compositor.Graph.Id, ne.Id );
        }
        else
        {
            // Bookmark this guy
            TxtOut.Output( "Creating bookmark on node #{0} - {1}", ne.Id, ne.Node.Name );
            O.AppPreferences.AddBookmark( O.Compositor.Graph.Id, ne.Id );
        }

        // Rebuilds the shell's bookmark menu so that the add or remove shows up there at once.
        O.Shell.UpdateBookmarkMenu();
    }

    private void _miChokePoint_Click( object sender, RoutedEventArgs e )
    {
        if ( SelectedItem is not NodeElement ne ) return;
        ShowOutPortsMenu( ne );
    }

    /// <summary>
    /// Applies the copied node to every selected NodeElement, not just SelectedItem, and skips the
    /// node whose Id matches the source. This relies on Copy having set O.Shell.SourceNode first.
    /// </summary>
    private void _miPaste_Click( object sender, RoutedEventArgs e )
    {
        foreach ( var element in SelectedItems )
        {
            if ( element is not NodeElement ne ) continue;
            if ( O.Shell.SourceNode.Id == ne.Node.Id ) continue;
            ne.Node.Paste( O.Shell.SourceNode );
            // Setting DataContext to null and then back to the same node forces every binding on
            // the element to read the pasted values again. Assigning the same object alone would
            // not raise a change.
            ne.DataContext = null;
            ne.DataContext = ne.Node;
            O.PropertyArea.ApplyNodeSettings();
        }
    }

    /// <summary>
    /// Stores both a reference to the source node and a snapshot from CopyProperties, so a later
    /// paste has the node and its values as they were at copy time.
    /// </summary>
    private void _miCopy_Click( object sender, RoutedEventArgs e )
    {
        if ( SelectedItem is not NodeElement ne ) return;
        O.Shell.SourceNode = ne.Node;
        O.Shell.CopiedProperties = ne.Node.CopyProperties();
    }

    private static void _miMixMixer_Click( object sender, RoutedEventArgs e ) => O.Shell.MultiMixer();
    private static void _miMixCombine_Click( object sender, RoutedEventArgs e ) => O.Shell.MultiCombine();
    private static void _miMixLayers_Click( object sender, RoutedEventArgs e ) => O.Shell.MultiLayers();

    private void MiIgnoreUnderlay_Click( object sender, RoutedEventArgs e )
    {
        if ( SelectedItem is not NodeElement ne ) return;
        // The check mark is set to the negation of the current flag before the toggle, so it shows
        // the new state. SetIsCheckedNoEvents keeps this from re-entering the handler.
        _miIgnoreUnderlay.SetIsCheckedNoEvents( !ne.Node.IgnoreUnderlayConditions() );
        ne.Node.IgnoreUnderlayConditions( ne.Node.IgnoreUnderlayConditions() == false );
        // Recomputes the node so the changed underlay setting takes effect.
        O.Compositor.RefreshNode();
    }

    private void MiPinUnderlay_Click( object sender, RoutedEventArgs e ) => ToggleUnderlay();

    internal void ToggleUnderlay()
    {
        if ( SelectedItem is not NodeElement ne ) return;
        SetUnderlay( ne );
    }

    /// <summary>
    /// Toggles the underlay. If the node is already the underlay, it clears it. Otherwise it tries
    /// to make this node the only underlay.
    /// </summary>
    internal void SetUnderlay( NodeElement ne )
    {
        if ( O.Compositor.Graph.UnderlayId == ne.Id )
        {
            // -1 is the graph's value for no underlay.
            O.Compositor.Graph.UnderlayId = -1;
            O.Shell.SelectedMap.ResetUnderlay();
            ne.IsUnderlay = false;
            O.PreviewManager.Refresh();
            _miPinUnderlay.SetIsCheckedNoEvents( false );
        }
        else
        {
            // Clears IsUnderlay on every element in Source first, so at most one element is
            // flagged after a successful pin.
            var others = Source.Values.ToArray();
            for ( var i = 0; i < others.Length; i++ )
            {
                others[i].IsUnderlay = false;
            }

            // Only nodes whose Compute is Image, or whose ShowAsChoke is true, may be pinned. For
            // example, a node with another Compute value and ShowAsChoke false or null gets the
            // warning alert and is not pinned.
            if ( ne.Node.Compute == ComputeProperty.Image ||
                 ne.Node.ShowAsChoke == true
               )
            {
                _miPinUnderlay.SetIsCheckedNoEvents( true );
                O.Compositor.Graph.UnderlayId = ne.Id;
                O.Shell.SelectedMap.ResetUnderlay();
                O.PreviewManager.Refresh();
                ne.IsUnderlay = true;
                // Loading the underlay data is skipped while O.IsLoading is true; the id and flags
                // are still set.
                if ( O.IsLoading == false ) O.Compositor.LoadNodeUnderlay( ne.Node );
            }
            else
            {
                O.Shell.ShowAlert( "Can't Pin", "Only images, flagged masks or chokepoints can be underlayed.", AlertType.Warning );
            }

        }
    }

    #endregion

    #region File Actions

    private void _miShowViewport_Click( object sender, RoutedEventArgs e )
    {
        RaiseShow2DViewer();
    }

    #endregion

    #region Context Menu Managements
    
    /// <summary>
    /// After the editable popup closes, the selected element's parent is invalidated so it redraws
    /// without the popup.
    /// </summary>
    private void EditablePopup_Closed( object? sender, System.EventArgs e )
    {
        if ( SelectedItem == null ) return;
        SelectedItem.InvalidateParent();
    }
    
    /// <summary>
    /// Counts only NodeElement items. For example, two nodes and one other element give a count of
    /// 2, which selects the multi-node layout. One node or none selects the single-node layout.
    /// </summary>
    internal void RefreshNodeMenu()
    {
        if ( SelectedItems.Count( x => x is NodeElement ) > 1 )
        {
            // With several nodes selected, the per-node items are hidden and only the Mix submenu
            // plus the always-shown items (Refresh, Duplicate, Bypass, Export, Delete) stay
            // available.
            _miReset.Collapse();
            _miRename.Collapse();
            _miBookmark.Collapse();
            _miPin.Collapse();
            _miReplace.Collapse();
            _miChokePoint.Collapse();
            _miPinUnderlay.Collapse();
            _miIgnoreUnderlay.Collapse();
            _miNodeSize.Collapse();
            _miMix.Visible();
            _separator1CopyPaste.Collapse();
            _miCopy.Collapse();
            _miPaste.Collapse();
            _separator2CopyPaste.Collapse();
            _miShowViewport.Collapse();
            _miPortal.Collapse();
        }
        else
        {
            _miReset.Visible();
            _miRename.Visible();
            _miBookmark.Visible();
            _miPin.Visible();
            _miReplace.Visible();
            _miChokePoint.Visible();
            // _miNodeSize is collapsed in both layouts.
            _miNodeSize.Collapse();
            _miMix.Collapse();
            _separator1CopyPaste.Visible();
            _miCopy.Visible();
            _miPaste.Visible();
            _separator2CopyPaste.Visible();
            _miShowViewport.Visible();
            _miPortal.Visible();
            _miPinUnderlay.Visible();
            _miIgnoreUnderlay.Visible();
        }
    }

    /// <summary>
    /// These handlers pass straight to the matching node method and ignore sender and event args.
    /// </summary>
    private void _miRefresh_Click( object sender, RoutedEventArgs e ) => RefreshNode();
    private void _miRename_Click( object sender, RoutedEventArgs e ) => RenameNode();
    private void _miReset_Click( object sender, RoutedEventArgs e ) => ResetNode();
    private void _miDuplicate_Click( object sender, RoutedEventArgs e ) => DuplicateNode();
    private void _miBypass_Click( object sender, RoutedEventArgs e ) => BypassNode();
    private void _miExport_Click( object sender, RoutedEventArgs e ) => MarkNodeExport();
    private void _miReplace_Click( object sender, RoutedEventArgs e ) => ReplaceNode();

    /// <summary>
    /// Opens the portals menu for the selected node; nothing happens if the selection is not a
    /// NodeElement.
    /// </summary>
    private void _miPortal_Click( object sender, RoutedEventArgs e )
    {
        if ( SelectedItem is not NodeElement ne ) return;
        ShowPortalsMenu( ne );
    }

    private void _miDelete_Click( object sender, RoutedEventArgs e ) => DeleteNode();

    /// <summary>
    /// Pin locks the preview to the selected node, which is separate from the underlay pin handled
    /// by SetUnderlay.
    /// </summary>
    private void MiPin_Click( object sender, RoutedEventArgs e )
    {
        if ( SelectedItem is not NodeElement ne ) return;
        LockPreview( ne );
    }

    #endregion
}
