/*
 * A menu-based node toolbox with one top-level item per visible category, each listing disabled
 * family headers, separators and clickable node entries that create the node on the canvas. The
 * toolbox switches between Single, Double and Expanded widths from its context menu or by dragging
 * the splitter, and saves the chosen mode to user options. Loaded reads the saved mode and builds
 * the menu once per load cycle. Unloaded clears that flag and detaches from shared options
 * changes, which otherwise rebuild the menu. Rebuild recreates the context menu, refills the root
 * menu and the category list, then reapplies widths.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Options;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Menu based toolbox for selecting
/// </summary>
public partial class ToolboxMenu : ToolboxBase
{
    /// <summary>
    /// Defaults to 36 and is the base for every width: Single uses this size, the other modes use
    /// 2.3 times it (36 gives 82.8).
    /// </summary>
    public static readonly DependencyProperty ToolboxButtonSizeProperty =
            DependencyProperty.Register(nameof(ToolboxButtonSize), typeof(double), typeof(ToolboxMenu),
                new PropertyMetadata(36.0));

    /// <summary>
    /// One context menu is shared by the scroll viewer and every category item; it is refilled in
    /// place, so those references stay valid.
    /// </summary>
    private readonly ContextMenu _toolboxContextMenu;
    /// <summary>
    /// Holds only the top-level category items, so mode sizing touches them and not family headers
    /// or node entries.
    /// </summary>
    private readonly List<ToolboxMenuItem> _toolboxButtons;
    private readonly Menu _menuRoot;
    private Brush _iconDark;
    private FontFamily _monoFamily;
    /// <summary>
    /// True from the first Loaded until the next Unloaded; it blocks a second build and gates
    /// rebuilds on options changes.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// Changed only by SetToolboxMode and by the load handler.
    /// </summary>
    internal ToolboxMode Mode { get; private set; }

    public double ToolboxButtonSize
    {
        get => (double)GetValue(ToolboxButtonSizeProperty);
        set => SetValue(ToolboxButtonSizeProperty, value);
    }

    public ToolboxMenu()
    {
        _toolboxContextMenu = new ContextMenu();
        _toolboxButtons = [];
        _menuRoot = new Menu
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };

        InitializeComponent();

        // ToolboxMenu_Loaded is subscribed first, so it runs before the options handler is
        // attached on each load.
        Loaded += ToolboxMenu_Loaded;
        Loaded += Toolbox_Loaded;
        Unloaded += Toolbox_Unloaded;
        // The splitter is visible only while the pointer is over the control.
        MouseEnter += (_, _) => WPF.Visible(GridSplitter);
        MouseLeave += (_, _) => WPF.Hide(GridSplitter);
    }

    internal void LoadToolbox()
    {
        Rebuild();
    }

    internal void Rebuild()
    {
        Log.Debug("Load Menu Toolbox");
        // The context menu is rebuilt first so its mode check marks match the current Mode.
        RecreateContextMenu();

        ScrollViewer.Content = _menuRoot;
        ScrollViewer.ContextMenu = _toolboxContextMenu;

        // These settings replace the Left alignment given in the constructor.
        _menuRoot.Items.Clear();
        _menuRoot.Margin = default;
        _menuRoot.HorizontalAlignment = HorizontalAlignment.Stretch;
        _menuRoot.VerticalAlignment = VerticalAlignment.Top;
        _menuRoot.Focusable = false;
        _menuRoot.IsTabStop = false;
        _toolboxButtons.Clear();

        foreach (var category in Categories)
        {
            if (!IsCategoryVisible(category))
            {
                continue;
            }

            var categoryMenu = CreateCategoryMenuItem(category);
            // Only category items are recorded; the width loop relies on this list, so it must be
            // filled before sizes are applied.
            _toolboxButtons.Add(categoryMenu);
            _menuRoot.Items.Add(categoryMenu);
        }

        ApplyCurrentMenuModeSize();
    }

    internal void ResizeToolbox(double change = 0)
    {
        // Starts from the measured menu width, or 2.3 times the button size before measurement,
        // plus the drag change. With size 36, a width of 82.8 and a change of +80 gives 162.8,
        // which is above 144, so Double becomes Expanded. The new mode is always saved.
        var desiredWidth = (_menuRoot.ActualWidth > 0 ? _menuRoot.ActualWidth : ToolboxButtonSize * 2.3) + change;
        var toolboxMode = GetMenuModeForDesiredWidth(desiredWidth);
        if (toolboxMode != Mode)
        {
            SetToolboxMode(toolboxMode, true);
        }
    }

    /// <summary>
    /// With save false, neither user options nor the context menu check marks are updated.
    /// </summary>
    internal void SetToolboxMode(ToolboxMode toolboxMode, bool save = true)
    {
        if (Mode == toolboxMode)
        {
            return;
        }

        Mode = toolboxMode;
        if (save)
        {
            User.Options.Toolbox.Mode = Mode;
            User.SaveOptions();
            RecreateContextMenu();
        }

        // Dispatcher processing stays suspended while widths change and resumes when this scope
        // ends.
        using var disableProcessing = Dispatcher.DisableProcessing();
        ApplyCurrentMenuModeSize();
    }

    private void ToolboxMenu_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again whenever the control is re-parented; the saved mode and the menu
        // are loaded on the first load and again after each unload, so options changed while
        // unloaded are applied.
        if (_isInitialized)
        {
            return;
        }

        _isInitialized = true;
        // Reads the saved mode directly instead of calling SetToolboxMode, so nothing is saved
        // back.
        Mode = User.Options.Toolbox.Mode;
        _menuRoot.Width = GetWidthForMode(Mode);
        Rebuild();
        // For Expanded, sizes are applied once more in a later dispatcher pass at Loaded priority.
        if (Mode == ToolboxMode.Expanded)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ApplyCurrentMenuModeSize));
        }
    }

    /// <summary>
    /// The category's string form keys the header, tooltip, swatch brush and icon: a category
    /// printing as Name uses resource Swatch-Toolbox-Name and icon toolbox-name. FindResource
    /// throws if the key is missing, and the brush is null if the resource is not a
    /// SolidColorBrush.
    /// </summary>
    private ToolboxMenuItem CreateCategoryMenuItem(NodeCategory category)
    {
        string populationName = category.ToString();
        ToolboxMenuItem categoryMenuItem = new()
        {
            Header = populationName,
            ToolTip = populationName,
            BorderBrush = FindResource($"Swatch-Toolbox-{populationName}") as SolidColorBrush,
            Icon = $"toolbox-{populationName.ToLower()}",
            ContextMenu = _toolboxContextMenu,
        };

        // Apply template to the MenuItem
        categoryMenuItem.ApplyTemplate();
        CreateFamilyMenu(category, categoryMenuItem);
        return categoryMenuItem;
    }

    /// <summary>
    /// Walks families in key order and skips any family that has no visible nodes in this category
    /// or that ContainsItem already finds. A faded separator precedes every header except the
    /// first.
    /// </summary>
    private void CreateFamilyMenu(NodeCategory category, ToolboxMenuItem categoryMenuItem)
    {
        var brush = FindResource("FadedBrush") as Brush;

        foreach (var (family, familyItems) in PluginRegistry.MetadataByFamily.OrderBy(x => x.Key))
        {
            if (!GetVisibleNodes(category, family).Any() || ContainsItem(categoryMenuItem, family))
            {
                continue;
            }

            var familyMenuItem = CreateFamilyMenuHeader(family, categoryMenuItem.BorderBrush);
            // The header is disabled so it cannot be clicked; it takes its colour from the
            // category's border brush.
            familyMenuItem.IsEnabled = false;
            if (categoryMenuItem.Items.Count > 0)
            {
                categoryMenuItem.Items.Add(new Separator
                {
                    OpacityMask = brush
                });
            }

            categoryMenuItem.Items.Add(familyMenuItem);
            // Members go into the category item, not the header, so each category lists separator,
            // header and nodes at one level.
            AddFamilyMembers(categoryMenuItem, family, category);
        }
    }

    private static MenuItem CreateFamilyMenuHeader(string family, Brush borderBrush)
    {
        // Tag HEADER sets headers apart from node entries, whose Tag holds the node key.
        return new MenuItem
        {
            Header = family,
            Icon = $"family-{family.ToLower()}",
            Tag = "HEADER",
            BorderBrush = borderBrush,
            Foreground = borderBrush,
        };
    }

    private void AddFamilyMembers(MenuItem familyItem, string family, NodeCategory category)
    {
        _iconDark ??= FindResource("Icon-Darkish") as Brush;

        _monoFamily ??= System.Windows.Application.Current.FindResource("Font-Monospace") as FontFamily;

        foreach (var (key, metadata) in GetVisibleNodes(category, family))
        {
            familyItem.Items.Add(CreateNodeMenuItem(key, metadata));
        }
    }

    private MenuItem CreateNodeMenuItem(string key, NodeMetadata metadata)
    {
        var nodeMenuItem = new MenuItem
        {
            Header = metadata.Instance.Name,
            Tag = key,
            MinWidth = 180,
            InputGestureText = metadata.ShortCode,
            ToolTip = metadata.Description,
            Icon = ShouldShowNodeIcon(metadata) ? metadata.FamilyIcon : string.Empty,
        };

        ApplyUsageVisuals(nodeMenuItem, metadata, 0.5);
        AttachNodeDragHandlers(nodeMenuItem);
        // The key is captured per item, so each click creates its own node type.
        nodeMenuItem.Click += (_, _) => CreateNodeOnCanvas(key);
        return nodeMenuItem;
    }

    private static bool ShouldShowNodeIcon(NodeMetadata metadata)
    {
        // A null FamilyIcon counts as false; a hidden icon is set to an empty string.
        return User.Options.Toolbox.ShowIcons && (metadata.FamilyIcon?.Contains("x-") ?? false);
    }

    private void RecreateContextMenu()
    {
        _toolboxContextMenu.Items.Clear();
        AddDisabledContextHeader(_toolboxContextMenu, "Toolbox Size");
        // Long selects Single and Compact selects Double.
        AddModeContextItem("Long", ToolboxMode.Single);
        AddModeContextItem("Compact", ToolboxMode.Double);
        AddModeContextItem("Expanded", ToolboxMode.Expanded);
        _toolboxContextMenu.Items.Add(new Separator());
        AddHighUseContextItems(_toolboxContextMenu);
    }

    private void AddModeContextItem(string header, ToolboxMode mode)
    {
        // Only the item for the current Mode is checked; clicking an item switches to its mode and
        // saves it.
        var item = new MenuItem
        {
            Header = header,
            IsChecked = Mode == mode
        };
        item.Click += (_, _) => SetToolboxMode(mode, true);
        _toolboxContextMenu.Items.Add(item);
    }

    private void ApplyCurrentMenuModeSize()
    {
        // Expanded category items take the full menu width, and other modes use the button size;
        // with size 36 in Double the menu is 82.8 wide and the items 36.
        var menuWidth = GetWidthForMode(Mode);
        _menuRoot.Width = menuWidth;
        foreach (var btn in _toolboxButtons)
        {            
            btn.Width = Mode == ToolboxMode.Expanded ? menuWidth : ToolboxButtonSize;
            btn.ToolboxMode = Mode;
        }
    }

    /// <summary>
    /// Steps at most one mode per call, with gaps between thresholds. Single goes to Double above
    /// 2×, Double goes to Single below 1× or to Expanded above 4×, and Expanded goes to Double
    /// below 2×. With size 36, a Single toolbox asked for 80 becomes Double, since 80 exceeds 72.
    /// </summary>
    private ToolboxMode GetMenuModeForDesiredWidth(double desiredWidth)
    {
        var singleThreshold = ToolboxButtonSize;
        var doubleThreshold = ToolboxButtonSize * 2.0;
        var expandedThreshold = ToolboxButtonSize * 4.0;

        return Mode switch
        {
            ToolboxMode.Single when desiredWidth > doubleThreshold => ToolboxMode.Double,
            ToolboxMode.Double when desiredWidth < singleThreshold => ToolboxMode.Single,
            ToolboxMode.Double when desiredWidth > expandedThreshold => ToolboxMode.Expanded,
            ToolboxMode.Expanded when desiredWidth < doubleThreshold => ToolboxMode.Double,
            _ => Mode
        };
    }

    private double GetWidthForMode(ToolboxMode mode)
    {
        // Double and Expanded share the same 2.3× width, and any other value falls back to it.
        return mode switch
        {
            ToolboxMode.Single => ToolboxButtonSize,
            ToolboxMode.Double => ToolboxButtonSize * 2.3,
            ToolboxMode.Expanded => ToolboxButtonSize * 2.3,
            _ => ToolboxButtonSize * 2.3
        };
    }

    private void GridSplitter_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Changes of 10 or less in either direction are ignored.
        if (Math.Abs(e.HorizontalChange) > 10)
        {
            ResizeToolbox(e.HorizontalChange);
        }
    }

    private void Toolbox_Loaded(object sender, RoutedEventArgs e)
    {
        // Ensure that we can receive options changes
        SharedOptionsChanged -= Toolbox_SharedOptionsChanged;
        SharedOptionsChanged += Toolbox_SharedOptionsChanged;
    }

    private void Toolbox_Unloaded(object sender, RoutedEventArgs e)
    {
        SharedOptionsChanged -= Toolbox_SharedOptionsChanged;
        // Clearing the flag makes the next Loaded reread the saved mode and rebuild.
        _isInitialized = false;
    }

    private void Toolbox_SharedOptionsChanged(object sender, EventArgs e)
    {
        // Options changes between an unload and the next load are ignored here; that load rebuilds
        // anyway.
        if (_isInitialized)
        {
            Rebuild();
        }
    }
}
