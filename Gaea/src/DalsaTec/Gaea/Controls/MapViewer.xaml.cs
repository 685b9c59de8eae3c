/*
 * Shows one output port of one node in a window owned by O.Shell and lets the user switch ports or
 * save the current image. The window keeps only the node id and the port name, and looks the node
 * up in O.Nodes each time it needs it, so an id that is no longer found leaves the state as it
 * was. SetNode resolves the port, passes id and port to the surface, sets the title and rebuilds
 * the context menu. Choosing a port from that menu updates the surface and title and redraws.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dark.Net;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Resources.Localization;

namespace DalsaTec.Gaea.Controls;

public partial class MapViewer
{
    internal int NodeId => _nodeId;
    internal string Port => _port;

    /// <summary>
    /// -1 means no node has been assigned yet; the loaded handler and the menu builder test for it.
    /// </summary>
    private int _nodeId = -1;
    private string _port = "Out";

    public MapViewer()
    {
        DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);

        Owner = O.Shell;

        InitializeComponent();

        Loaded += OnLoaded;
        Closing += MapViewer_Closing;
    }

    private void MapViewer_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only this window is removed from the list.
        O.MapViewers.RemoveAll(x => ReferenceEquals(x, this));
    }

    /// <summary>
    /// An id missing from O.Nodes leaves the current node, port, title and menu as they were.
    /// </summary>
    public void SetNode(int id, string port = "Out")
    {
        if (!O.Nodes.TryGetValue(id, out var node))
        {
            return;
        }

        SetNode(node, port);
    }

    private void SetNode(Node node, string port)
    {
        _nodeId = node.Id;

        // Falls back to the first output when the requested name is absent, and to "Out" when the
        // node has no outputs; e.g. asking for "Height" on a node whose outputs are Mask and Out
        // selects Mask.
        var outPort = node.Outs.FirstOrDefault(x => x.Name == port) ??
                 node.Outs.FirstOrDefault();

        _port = outPort?.Name ?? "Out";

        surface.Node = _nodeId;
        surface.Port = _port;

        UpdateTitle(node);

        GenerateContextMenu();
    }

    private void UpdateTitle(Node node)
    {
        Title = $"{node.Name} / {_port} - Map Viewer";
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Re-resolves a node assigned before loading, so the port, title and menu match the node's
        // current outputs.
        if (_nodeId >= 0)
        {
            SetNode(_nodeId, _port);
        }
    }

    private void GenerateContextMenu()
    {
        // Without a valid node the surface gets no context menu at all.
        if (_nodeId < 0 || !O.Nodes.TryGetValue(_nodeId, out var node))
        {
            surface.ContextMenu = null;
            return;
        }

        var menu = new ContextMenu();

        foreach (var port in node.Outs)
        {
            // Each output becomes a checkable item whose Tag holds the port name that OnPortClick
            // reads back.
            var item = new MenuItem
            {
                Header = port.Name,
                Tag = port.Name,
                IsCheckable = true,
                IsChecked = port.Name == _port
            };

            item.Click += OnPortClick;

            menu.Items.Add(item);
        }

        // The separator is added only when port items precede it.
        if (node.Outs.Any())
        {
            menu.Items.Add(new Separator());
        }

        var saveItem = new MenuItem
        {
            Header = "Save Image..."
        };

        saveItem.Click += OnSaveImageClick;

        menu.Items.Add(saveItem);

        // Clicking a checkable item toggles its own check, so the checks are reset to the current
        // port each time the menu opens.
        menu.Opened += OnContextMenuOpened;

        surface.ContextMenu = menu;
    }

    private void OnSaveImageClick(object sender, RoutedEventArgs e)
    {
        var restriction = ProjectSession.GetMaxResolution();

        // Only the width is compared with the limit; the title shows the limit squared in
        // millions, computed after widening to long, e.g. a limit of 8192 gives 67.
        if (LastRender.Width > restriction)
        {
            MboxService.MBox(
                O.Shell,
                string.Format(Messages.Viewport2D_SaveRestriction_Msg, restriction, restriction),
                string.Format(Messages.Viewport2D_SaveRestriction_Title, (long)restriction * restriction / 1_000_000),
                MessageBoxButton.OK,
                QTaskDialogIcon.Information,
                "",
                QTaskDialogIcon.Information);
            return;
        }

        FileDialogs.Save(
            new FileDialogOptions
            {
                Title = "Save 2D View",
                Filter = "PNG (*.png)|*.png",
                InitialDirectory = Paths.Screenshots
            },
            filename =>
            {
                // Writes the surface's current bitmap to the file name the dialog passes in.
                surface.Bitmap.Save(filename);
            });
    }

    private void OnPortClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item)
        {
            return;
        }

        if (item.Tag is not string port)
        {
            return;
        }

        if (_nodeId < 0 || !O.Nodes.TryGetValue(_nodeId, out var node))
        {
            return;
        }

        // Picking the port already shown does nothing more.
        if (_port == port)
        {
            return;
        }

        _port = port;

        surface.Port = port;

        UpdateTitle(node);

        // The menu is not rebuilt here; its checks are corrected the next time it opens.
        surface.Redraw();
    }

    private void OnContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
        {
            return;
        }

        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            item.IsChecked = item.Tag is string port && port == _port;
        }
    }
}
