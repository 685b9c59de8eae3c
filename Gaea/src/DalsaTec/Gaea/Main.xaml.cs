/*
 * Builds, searches and repairs the AvalonDock layout of the Shell window, and fills the layouts
 * submenu. In the default arrangement a horizontal root holds a vertical left panel and a
 * fixed-width properties pane on the right. The left panel holds a top row for the 3D and 2D
 * viewports, a bottom row for the toolbox, graph and data view, and, when needed, a terminal row.
 * GetOrCreateDefaultPane first looks for an existing docked pane for a content id and otherwise
 * creates the missing rows, panels and pane in their default places. BuildDefaultLayout replaces
 * the whole layout in one step and waits until render priority to hide some tabs.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AvalonDock.Layout;
using Babel.Licensing;
using GongSolutions.Wpf.DragDrop;
using Humanizer;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Editors;
using DalsaTec.Gaea.Helpers;

// ReSharper disable ObjectCreationAsStatement
#pragma warning disable CS8602 // Dereference of a possibly null reference.

namespace DalsaTec.Gaea;

/// <summary>
///     Interaction logic for Main.xaml
/// </summary>
public partial class Shell : Window
{
    /// <summary>
    /// Walks the whole layout tree and then adds the anchorables listed in Layout.Hidden; when no
    /// layout is assigned the result is empty.
    /// </summary>
    private IEnumerable<LayoutAnchorable> EnumerateAnchorables()
    {
        if (DockManager.Layout == null)
            return [];

        var dockedAnchorables = DockManager.Layout.Descendents().OfType<LayoutAnchorable>();
        var hiddenAnchorables = DockManager.Layout.Hidden.OfType<LayoutAnchorable>();
        return dockedAnchorables.Concat(hiddenAnchorables);
    }

    private LayoutAnchorable? FindAnchorable(string contentId)
    {
        // Returns the first anchorable whose ContentId equals the id exactly, or null when none
        // matches.
        return EnumerateAnchorables().FirstOrDefault(x => x.ContentId == contentId);
    }

    /// <summary>
    /// Yields null both when the anchorable is missing and when its parent is not a
    /// LayoutAnchorablePane.
    /// </summary>
    private LayoutAnchorablePane? FindPaneContaining(string contentId)
        => FindAnchorable(contentId)?.Parent as LayoutAnchorablePane;

    /// <summary>
    /// Ids are tried in the order given, so the first id whose pane is found decides the result.
    /// Unlike FindDockedPaneContainingAny, this searches anything reachable from the layout, not
    /// only the root panel.
    /// </summary>
    private LayoutAnchorablePane? FindPaneContainingAny(params string[] contentIds)
    {
        foreach (var contentId in contentIds)
        {
            var pane = FindPaneContaining(contentId);
            if (pane != null)
                return pane;
        }

        return null;
    }

    private LayoutAnchorablePane? FindDefaultPane(string contentId)
    {
        // Ids that share a default pane are grouped here: Explorer, Variables, Readouts and
        // Connections share one pane, and Properties, Build and Assets share another. Only panes
        // under the root panel count, and an unknown id gives null.
        return contentId switch
        {
            Viewport => FindDockedPaneContainingAny(Viewport),
            Viewport2D => FindDockedPaneContainingAny(Viewport2D),
            Toolbox => FindDockedPaneContainingAny(Toolbox),
            Graph => FindDockedPaneContainingAny(Graph),
            Explorer or
                Variables or
                Readouts or
                Connections => FindDockedPaneContainingAny(Explorer, Variables, Readouts, Connections),
            Terminal => FindDockedPaneContainingAny(Terminal),
            Properties or
                Build or
                Assets => FindDockedPaneContainingAny(Properties, Build, Assets),
            _ => null
        };
    }

    /// <summary>
    /// Terminal gets a new pane in the terminal row when its pane is absent; an unknown id
    /// throws.
    /// </summary>
    private LayoutAnchorablePane GetOrCreateDefaultPane(string contentId)
    {
        var pane = FindDefaultPane(contentId);
        if (pane != null)
            return pane;

        // Reached only when no docked pane exists for the id. For example, Readouts with no data
        // view pane ends up in CreateBottomPane(DataView), which appends a new 1* pane at the
        // right end of the bottom row.
        return contentId switch
        {
            Viewport => CreateViewportPane(false),
            Viewport2D => CreateViewportPane(true),
            Toolbox => CreateBottomPane(DefaultBottomPane.Toolbox),
            Graph => CreateBottomPane(DefaultBottomPane.Graph),
            Explorer or
                Variables or
                Readouts or
                Connections => CreateBottomPane(DefaultBottomPane.DataView),
            Terminal => CreateTerminalPane(),
            Properties or
                Build or
                Assets => CreatePropertiesPane(),
            _ => throw new InvalidOperationException($"No default dock location is defined for '{contentId}'.")
        };
    }

    private LayoutAnchorablePane CreateTerminalPane()
    {
        // The new pane is appended after any panes the terminal row already holds.
        var row = GetOrCreateTerminalRow();
        var pane = new LayoutAnchorablePane();
        row.Children.Add(pane);
        return pane;
    }

    private LayoutAnchorablePane CreateViewportPane(bool is2D)
    {
        var row = GetOrCreateTopRow();
        // The 3D and 2D viewports split the top row 3:1 when both exist, matching the widths used
        // by BuildDefaultLayout.
        var pane = new LayoutAnchorablePane
                   {
                       DockWidth = is2D ? new GridLength(1, GridUnitType.Star) : new GridLength(3, GridUnitType.Star)
                   };

        // The 3D viewport goes at the left edge of the row (index 0) and the 2D viewport at the
        // right end.
        if (is2D)
            row.Children.Add(pane);
        else
            row.Children.Insert(0, pane);

        return pane;
    }

    private LayoutAnchorablePane CreateBottomPane(DefaultBottomPane slot)
    {
        var row = GetOrCreateBottomRow();
        // The widths give a 1:4:1 split across toolbox, graph and data view. An undefined slot
        // throws here, before anything is added to the row.
        var pane = new LayoutAnchorablePane
                   {
                       DockWidth = slot switch
                       {
                           DefaultBottomPane.Toolbox => new GridLength(1, GridUnitType.Star),
                           DefaultBottomPane.Graph => new GridLength(4, GridUnitType.Star),
                           DefaultBottomPane.DataView => new GridLength(1, GridUnitType.Star),
                           _ => throw new ArgumentOutOfRangeException(nameof(slot))
                       }
                   };

        switch (slot)
        {
            case DefaultBottomPane.Toolbox:
                row.Children.Insert(0, pane);
                break;

            case DefaultBottomPane.Graph:
                // The graph is placed right after the toolbox only when the toolbox pane sits in
                // this same row; otherwise it goes to the front.
                var toolboxPane = FindDockedPaneContainingAny(Toolbox);
                if (toolboxPane != null && toolboxPane.Parent == row)
                {
                    var toolboxIndex = row.Children.IndexOf(toolboxPane);
                    row.Children.Insert(toolboxIndex + 1, pane);
                }
                else
                {
                    row.Children.Insert(0, pane);
                }

                break;

            case DefaultBottomPane.DataView:
                row.Children.Add(pane);
                break;
        }

        return pane;
    }

    private LayoutAnchorablePane CreatePropertiesPane()
    {
        // Throws when the dock manager has no layout at all, so the method never works on a null
        // root.
        var layout = DockManager.Layout ?? throw new InvalidOperationException("DockManager has no layout.");
        var pane = new LayoutAnchorablePane
                   {
                       DockWidth = new GridLength(320)
                   };
        var rootPanel = layout.RootPanel;

        // A horizontal root already has the left-to-right shape, so the pane is simply appended at
        // its right end.
        if (rootPanel.Orientation == Orientation.Horizontal)
        {
            rootPanel.Children.Add(pane);
            return pane;
        }

        // Any other root is wrapped. A new horizontal panel becomes the root, the old root takes
        // 4* of the width on its left, and the 320-pixel pane sits on its right.
        var shell = new LayoutPanel
                    {
                        Orientation = Orientation.Horizontal
                    };
        layout.RootPanel = shell;

        rootPanel.DockWidth = new GridLength(4, GridUnitType.Star);
        shell.Children.Add(rootPanel);
        shell.Children.Add(pane);
        return pane;
    }

    private LayoutPanel GetOrCreateTopRow()
    {
        // The top row is taken to be the parent panel of whichever viewport pane is found first.
        var existingRow = FindRowContainingAny(Viewport, Viewport2D);
        if (existingRow != null)
            return existingRow;

        var leftPanel = GetOrCreateLeftPanel();
        var row = new LayoutPanel
                  {
                      Orientation = Orientation.Horizontal,
                      DockHeight = new GridLength(2, GridUnitType.Star)
                  };
        // A new top row is inserted as the first child of the left panel, so it appears above
        // anything already there.
        leftPanel.Children.Insert(0, row);
        return row;
    }

    private LayoutPanel GetOrCreateBottomRow()
    {
        // Any of the bottom-row ids identifies the bottom row. The viewport ids are left out, so
        // the top row is not picked up here.
        var existingRow = FindRowContainingAny(
            Toolbox,
            Graph,
            Explorer,
            Variables,
            Readouts,
            Connections);
        if (existingRow != null)
            return existingRow;

        var leftPanel = GetOrCreateLeftPanel();
        var row = new LayoutPanel
                  {
                      Orientation = Orientation.Horizontal,
                      DockHeight = new GridLength(2, GridUnitType.Star)
                  };
        // A new bottom row goes directly below the viewport row when both share the left panel;
        // otherwise it goes at the top.
        var viewportRow = FindRowContainingAny(Viewport, Viewport2D);
        if (viewportRow != null && viewportRow.Parent == leftPanel)
        {
            var viewportIndex = leftPanel.Children.IndexOf(viewportRow);
            leftPanel.Children.Insert(viewportIndex + 1, row);
        }
        else
        {
            leftPanel.Children.Insert(0, row);
        }
        return row;
    }

    private LayoutPanel GetOrCreateTerminalRow()
    {
        var existingRow = FindRowContainingAny(Terminal);
        if (existingRow != null)
            return existingRow;

        var leftPanel = GetOrCreateLeftPanel();
        // At 0.5* height against the 2* top and bottom rows, the terminal row gets 0.5/4.5, about
        // 11%, of the left panel's height.
        var row = new LayoutPanel
                  {
                      Orientation = Orientation.Horizontal,
                      DockHeight = new GridLength(0.5, GridUnitType.Star)
                  };
        // The terminal row is appended, so it always lands below the existing rows.
        leftPanel.Children.Add(row);
        return row;
    }

    private LayoutPanel? FindRowContainingAny(params string[] contentIds)
        => FindDockedPaneContainingAny(contentIds)?.Parent as LayoutPanel;

    private LayoutPanel GetOrCreateLeftPanel()
    {
        var layout = DockManager.Layout ?? throw new InvalidOperationException("DockManager has no layout.");
        var rootPanel = layout.RootPanel;

        // The search covers panes that hold any left-side id. Properties, Build and Assets are
        // excluded because their pane lives outside the left panel.
        var knownPane = rootPanel.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault(p =>
            p.Children.OfType<LayoutAnchorable>().Any(a =>
                a.ContentId is Viewport or
                    Toolbox or
                    Explorer or
                    Viewport2D or
                    Graph or
                    Variables or
                    Readouts or
                    Connections or
                    Terminal));

        if (knownPane != null)
        {
            var parent = knownPane.Parent;
            // Climbs from the found pane to its first vertical ancestor panel. If the climb ends
            // without one, the code below creates a left panel.
            while (parent is LayoutPanel parentPanel)
            {
                if (parentPanel.Orientation == Orientation.Vertical)
                    return parentPanel;

                parent = parentPanel.Parent;
            }
        }

        // With a horizontal root, a new 4* vertical panel is put at the far left.
        if (rootPanel.Orientation == Orientation.Horizontal)
        {
            var leftPanel = new LayoutPanel
                        {
                            Orientation = Orientation.Vertical,
                            DockWidth = new GridLength(4, GridUnitType.Star)
                        };
            rootPanel.Children.Insert(0, leftPanel);
            return leftPanel;
        }

        // With any other root orientation, the old root is wrapped in a new horizontal root and
        // sits to the right of the new left panel.
        var shell = new LayoutPanel
                    {
                        Orientation = Orientation.Horizontal
                    };
        var left = new LayoutPanel
                   {
                       Orientation = Orientation.Vertical,
                       DockWidth = new GridLength(4, GridUnitType.Star)
                   };
        layout.RootPanel = shell;
        shell.Children.Add(left);
        shell.Children.Add(rootPanel);
        return left;
    }

    private void BuildDefaultLayout()
    {
        // Existing content is captured before the current anchorables are detached, and captured
        // again once the new tree is assigned.
        CaptureExistingDockContent();
        DetachCurrentDockContent();

        var root = new LayoutRoot();
        var shell = new LayoutPanel
                    {
                        Orientation = Orientation.Horizontal
                    };

        var left = new LayoutPanel
                   {
                       Orientation = Orientation.Vertical,
                       DockWidth = new GridLength(4, GridUnitType.Star)
                   };

        var topRow = new LayoutPanel
                     {
                         Orientation = Orientation.Horizontal,
                         DockHeight = new GridLength(2, GridUnitType.Star)
                     };

        var bottomRow = new LayoutPanel
                        {
                            Orientation = Orientation.Horizontal,
                            DockHeight = new GridLength(2, GridUnitType.Star)
                        };

        var viewportPane = new LayoutAnchorablePane
                           {
                               DockWidth = new GridLength(3, GridUnitType.Star)
                           };

        var viewport2DPane = new LayoutAnchorablePane
                             {
                                 DockWidth = new GridLength(1, GridUnitType.Star)
                             };

        var toolboxPane = new LayoutAnchorablePane
                          {
                              DockWidth = new GridLength(1, GridUnitType.Star)
                          };

        var graphPane = new LayoutAnchorablePane
                        {
                            DockWidth = new GridLength(4, GridUnitType.Star)
                        };

        var dataViewPane = new LayoutAnchorablePane
                           {
                               DockWidth = new GridLength(1, GridUnitType.Star)
                           };

        var propertiesPane = new LayoutAnchorablePane
                             {
                                 DockWidth = new GridLength(320)
                             };

        // Each call creates a new anchorable through CreateAnchorable and adds it to the given
        // pane. The data view pane receives four tabs and the properties pane three.
        AddAnchorable(viewportPane, Viewport);
        AddAnchorable(viewport2DPane, Viewport2D);
        AddAnchorable(toolboxPane, Toolbox);
        AddAnchorable(graphPane, Graph);
        AddAnchorable(dataViewPane, Explorer);

        var variablesAnchorable = AddAnchorable(dataViewPane, Variables);
        var readoutsAnchorable = AddAnchorable(dataViewPane, Readouts);
        var connectionsAnchorable = AddAnchorable(dataViewPane, Connections);

        AddAnchorable(propertiesPane, Properties);
        AddAnchorable(propertiesPane, Build);
        AddAnchorable(propertiesPane, Assets);

        // Children are added in display order, left to right in rows and top to bottom in the left
        // panel. This matches the placement rules used when panes are recreated one at a time.
        topRow.Children.Add(viewportPane);
        topRow.Children.Add(viewport2DPane);

        bottomRow.Children.Add(toolboxPane);
        bottomRow.Children.Add(graphPane);
        bottomRow.Children.Add(dataViewPane);

        left.Children.Add(topRow);
        left.Children.Add(bottomRow);

        shell.Children.Add(left);
        shell.Children.Add(propertiesPane);

        root.RootPanel = shell;
        // The whole tree is assigned at once, so the previous layout is replaced rather than
        // merged.
        DockManager.Layout = root;
        // Hiding is queued at render priority. The first guard skips the work if another layout
        // has been assigned in the meantime.
        Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            () =>
            {
                if (!ReferenceEquals(DockManager.Layout, root))
                    return;

                // Each anchorable is hidden only while it still belongs to this root. Explorer
                // stays as the visible tab of the data view pane.
                if (ReferenceEquals(variablesAnchorable.Root, root))
                    variablesAnchorable.Hide();

                if (ReferenceEquals(readoutsAnchorable.Root, root))
                    readoutsAnchorable.Hide();

                if (ReferenceEquals(connectionsAnchorable.Root, root))
                    connectionsAnchorable.Hide();
            });

        CaptureExistingDockContent();
    }

    private static void ApplyDockWindowRules(LayoutAnchorable anchorable)
    {
        // Docked windows can be closed and hidden, but cannot auto-hide or dock as tabbed
        // documents.
        anchorable.CanClose = true;
        anchorable.CanAutoHide = false;
        anchorable.CanHide = true;
        anchorable.CanDockAsTabbedDocument = false;
    }

    private LayoutAnchorable AddAnchorable(LayoutAnchorablePane pane, string contentId)
    {
        var anchorable = CreateAnchorable(contentId);
        pane.Children.Add(anchorable);
        return anchorable;
    }

    private static bool LooksLikeXml(string file)
    {
        try
        {
            // The whole file is read into memory. Empty or whitespace-only text counts as not XML.
            var text = File.ReadAllText(file);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Only the first non-whitespace character is checked, so any text starting with '<'
            // passes.
            return text.TrimStart().StartsWith("<");
        }
        catch
        {
            // Any read failure, such as a missing file or denied access, is reported as false
            // rather than thrown.
            return false;
        }
    }

    private LayoutAnchorablePane? FindDockedPaneContainingAny(params string[] contentIds)
    {
        // Only panes under the root panel are searched. Floating and hidden content is ignored.
        var rootPanel = DockManager.Layout?.RootPanel;
        if (rootPanel == null)
            return null;

        // Returns the first matching pane in tree order, not in the order of the ids, unlike
        // FindPaneContainingAny.
        return rootPanel.Descendents()
                        .OfType<LayoutAnchorablePane>()
                        .FirstOrDefault(p => p.Children.OfType<LayoutAnchorable>().Any(a => contentIds.Contains(a.ContentId)));
    }

    private static void MoveBrokenLayoutAside(string file)
    {
        try
        {
            if (!File.Exists(file))
                return;

            // The file is renamed to the same name with ".broken" added. An older .broken copy is
            // deleted first so that File.Move does not fail on an existing target.
            var broken = file + ".broken";

            if (File.Exists(broken))
                File.Delete(broken);

            File.Move(file, broken);
        }
        catch
        {
        }
    }

    private void MnuLayouts_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        // The submenu is rebuilt each time it opens, so layout files added or removed on disk show
        // up without a restart. Header items are tagged "HEADER" and get no click handler.
        mnuLayouts.Items.Clear();
        mnuLayouts.Items.Add(new MenuItem
                             {
                                 Tag = "HEADER",
                                 Header = "Official Layouts",
                             });
        
        // Official layouts are listed from the Layouts folder under Paths.Resources.
        // Directory.GetFiles requires this folder to exist.
        var files = Directory.GetFiles(Paths.Resources + "\\Layouts", "*.layout");
        foreach (var layoutFile in files)
        {
            var mniLayout = new MenuItem
                            {
                                Header = Path.GetFileNameWithoutExtension(layoutFile),
                                Tag = layoutFile,
                            };
            mniLayout.Click += LayoutMenuItem_Click;
            mnuLayouts.Items.Add(mniLayout);
        }
        
        // Custom layouts are the *.layout files found in Paths.Settings.
        files = Directory.GetFiles(Paths.Settings, "*.layout");
        
        // With no custom layouts a placeholder label replaces the custom layouts header; the
        // separator and the "Load from file..." item are always added.
        if (files.Length == 0)
        {
            mnuLayouts.Items.Add(new MenuItem
                                    {
                                        Tag = "HEADER",
                                        Header = "No custom layouts found",
                                    });
        }
        else
        {
            mnuLayouts.Items.Add(new MenuItem
                                 {
                                     Tag = "HEADER",
                                     Header = "Custom Layouts",
                                 });
        }

        // This loop adds nothing when no custom files were found.
        foreach (var layoutFile in files)
        {
            var mniLayout = new MenuItem
                                {
                                    Header = Path.GetFileNameWithoutExtension(layoutFile),
                                    Tag = layoutFile,
                                };
            mniLayout.Click += LayoutMenuItem_Click;
            mnuLayouts.Items.Add(mniLayout);
        }
        
        mnuLayouts.Items.Add(new Separator());
        
        var mniLoadLayout = new MenuItem
                                {
                                    Header = "Load from file...",
                                };
        // The load item carries an action id and goes to the shared Execute handler instead of
        // LayoutMenuItem_Click.
        QA.SetActionId(mniLoadLayout, "window.layout.load");
        mniLoadLayout.Click += Execute;
        mnuLayouts.Items.Add(mniLoadLayout);
    }

    private void LayoutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Each layout item's Tag holds the full file path set when the menu was built.
        if (sender is not System.Windows.FrameworkElement menuItem)
            return;

        // A missing Tag is passed on as an empty path.
        LoadLayout(menuItem.Tag?.ToString() ?? "");

        DeleteNonFullscreenLayout();
    }
}
