    /*
     * Builds the node toolbox in one of two styles chosen by User.Options.ToolboxStyle: a menu
     * style, where each node category is a top-level ToolboxMenuItem holding its families and
     * nodes, or a panel style, where nodes are buttons in UniformGrids, optionally wrapped in one
     * Expander per category. Every option change made from the shared context menu is written to
     * User.Options, saved, and followed by ChangeLayout(true), which rebuilds the context menu and
     * then the whole toolbox. Clicking a node calls CreateNodeOnCanvas, which adds the node to the
     * graph, may wire it to the single selected node, and places it in a later dispatcher pass.
     * Pressing and moving past the system drag distance starts a drag-and-drop that carries the
     * node name instead. Toolbox_Loaded must run first, because it creates the menu and panel
     * roots that the later methods use.
     */
    using GongSolutions.Wpf.DragDrop.Utilities;
    using DalsaTec.Gaea.Engine.Fx;
    using DalsaTec.Gaea.Nodes;
    using DalsaTec.Gaea.UI.Graph;
    using DalsaTec.Gaea.UI.Graph.Elements;
    using DalsaTec.Gaea.UI.Menus;
    using DalsaTec.Gaea.UI.Options;
    using DalsaTec.Gaea.UI.Utilities;
    using Serilog;
    using SharedMemory;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Point = System.Windows.Point;

    namespace DalsaTec.Gaea.UI.Controls
    {
        public partial class Toolbox
        {
            /// <summary>
            /// Root menu for the menu style. It is created only in Toolbox_Loaded, so LoadToolbox
            /// and the menu-style branches of SetToolboxMode and ResizeToolbox depend on Loaded
            /// having run.
            /// </summary>
            private Menu _menuRoot;
            /// <summary>
            /// Root for the panel style. Its children are either one Expander per category or a
            /// single UniformGrid, and ResizeToolbox relies on that shape when it reads
            /// Children[0].
            /// </summary>
            private StackPanel _panelRoot;
            /// <summary>
            /// Snapshot of Metadata.Metadata taken by GeneratePanelStyleToolbox.
            /// AddCategoryButtonsToPanel enumerates it, so the snapshot must exist before any panel
            /// buttons are built.
            /// </summary>
            private IEnumerable<KeyValuePair<string, NodeMetadata>> q;
            /// <summary>
            /// One context menu instance shared by the scroll viewer, category items, expanders,
            /// grids and buttons. RecreateContextMenu clears and refills this same object, so every
            /// holder sees the current items without being reassigned.
            /// </summary>
            private ContextMenu ctxToolboxContextMenu = new();
            /// <summary>
            /// Top-level category items added through AddToolboxButton. The list is cleared on
            /// every rebuild, and SetToolboxMode and LoadToolbox resize its entries when the mode
            /// changes.
            /// </summary>
            private List<ToolboxMenuItem> ToolboxButtons = new();
            /// <summary>
            /// Usage threshold for highlighting: nodes whose Usage is below it are dimmed. It
            /// defaults to 9 and is replaced by the cached average on each rebuild; med is kept at
            /// 1.5 times avg, so an average of 12 gives 18.
            /// </summary>
            private double avg = 9.0;
            private double med = 9.0;
            /// <summary>
            /// Grid column count for the panel style, seeded from the saved option. ResizeToolbox
            /// updates it and writes it back, and each new UniformGrid is created with it.
            /// </summary>
            private int newColumns = User.Options.ToolboxColumns;
            /// <summary>
            /// Menu-style width mode currently applied. SetToolboxMode compares against it and
            /// returns early when nothing changes.
            /// </summary>
            internal ToolboxMode Mode { get; set; }

            /// <summary>
            /// Graph that receives new nodes and whose drag rectangle is removed after a drag.
            /// CreateNodeOnCanvas adds nodes through this property but reads the selection,
            /// connections and groups through O.Graph.
            /// </summary>
            internal GraphControl Graph { get; set; }

            /// <summary>
            /// Registered with a default of 3.0, but the constructor sets 56. Every width and
            /// threshold in GetWidthForMode and ResizeToolbox scales from this value.
            /// </summary>
            public static readonly DependencyProperty ToolboxButtonSizeProperty = DependencyProperty.Register(nameof(ToolboxButtonSize), typeof(double), typeof(Toolbox), new PropertyMetadata(3.0));

            public double ToolboxButtonSize
            {
                get => (double)GetValue(ToolboxButtonSizeProperty);
                set => SetValue(ToolboxButtonSizeProperty, value);
            }

            /// <summary>
            /// Set to true just before each drag-and-drop starts.
            /// </summary>
            internal bool IsDragging;
            /// <summary>
            /// Cache for the mean node usage. Once GetAverageUsage fills it, later calls return the
            /// same value without recomputing.
            /// </summary>
            public double? AverageUsage;
            /// <summary>
            /// Window-relative position of the last left press. Member_PreviewMouseMove measures
            /// drag distance from this point.
            /// </summary>
            private Point _dragStartPoint;
            /// <summary>
            /// True from a left press until the first move that passes the drag threshold, so each
            /// press can start at most one drag.
            /// </summary>
            private bool _isDragCandidate;
            /// <summary>
            /// Resolved once by AddFamilyMembers on first use.
            /// </summary>
            private Brush iconDark;
            /// <summary>
            /// Monospace font resolved once from application resources by AddFamilyMembers.
            /// </summary>
            private FontFamily monoFamily;

            /// <summary>
            /// ToolboxButtonSize is set to 56 here, before Loaded runs, so the width computed in
            /// Toolbox_Loaded is 56 in Single mode and 57.12 in the other modes.
            /// </summary>
            public Toolbox()
            {
                InitializeComponent();
                Loaded += Toolbox_Loaded;
                ToolboxButtonSize = 56;
                MouseEnter += Toolbox_MouseEnter;
                MouseLeave += Toolbox_MouseLeave;
            }

            /// <summary>
            /// Guards Toolbox_Loaded. WPF can raise Loaded more than once, for example when the
            /// control is re-added to the tree, and the toolbox should only be built the first
            /// time.
            /// </summary>
            private bool _isInitialized;

            /// <summary>
            /// Creates both roots, restores the saved mode and builds the toolbox once. Mode is
            /// assigned before ChangeLayout, so the SetToolboxMode call inside LoadToolbox sees no
            /// change and neither resizes nor saves.
            /// </summary>
            private void Toolbox_Loaded(object sender, RoutedEventArgs e)
            {
                if (_isInitialized)
                    return;
                _isInitialized = true;
                _menuRoot = new Menu { HorizontalAlignment = HorizontalAlignment.Left };
                _menuRoot.Width = GetWidthForMode(User.Options.ToolboxMode);
                _panelRoot = new StackPanel();
                if (User.Options.ToolboxStyle == ToolboxStyle.Menus)
                {
                    if (User.Options.ToolboxMode == ToolboxMode.Expanded)
                    {
                        // Queued instead of run inline. It executes after this handler returns,
                        // and by then ChangeLayout below has filled ToolboxButtons, so every
                        // category item gets the expanded width.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
                        {
                            foreach (var el in ToolboxButtons)
                            {
                                el.Width = _menuRoot.Width;
                                el.ToolboxMode = ToolboxMode.Expanded;
                            }
                        });
                    }
                }

                Mode = User.Options.ToolboxMode;
                ChangeLayout(true);
            }

            private void GridSplitter_DragDelta(object sender, DragDeltaEventArgs e)
            {
                // Small splitter movements are ignored: only a drag of more than 48 pixels in
                // either direction resizes. A change of 30 does nothing, while -60 shrinks the
                // toolbox.
                if (Math.Abs(e.HorizontalChange) > 48)
                    ResizeToolbox(e.HorizontalChange);
            }

            private void Toolbox_MouseEnter(object sender, MouseEventArgs e)
            {
                // The splitter is shown only while the pointer is over the toolbox and is hidden
                // again in Toolbox_MouseLeave.
                GridSplitter.Visible();
            }

            private void Toolbox_MouseLeave(object sender, MouseEventArgs e)
            {
                GridSplitter.Hide();
            }

            /// <summary>
            /// Rebuilds the menu style from scratch: it resets the root menu, puts it into the
            /// scroll viewer, adds one category item per NodeCategory value and sizes those items
            /// for the current Mode. It requires _menuRoot, which is created in Toolbox_Loaded.
            /// </summary>
            internal void LoadToolbox()
            {
                Log.Information("Loading Toolbox...");
                ToolboxButtons.Clear();
                _menuRoot.VerticalAlignment = VerticalAlignment.Top;
                _menuRoot.IsMainMenu = false;
                _menuRoot.HorizontalAlignment = HorizontalAlignment.Stretch;
                ScrollViewer.Content = _menuRoot;
                ScrollViewer.ContextMenu = ctxToolboxContextMenu;
                _menuRoot.Items.Clear();
                _menuRoot.Margin = new Thickness(0);
                var categories = Enum.GetValues(typeof(NodeCategory));
                // GetAverageUsage returns the cached mean, so avg keeps the first computed value
                // across rebuilds. The value 9 is used only when no average is available.
                AverageUsage = GetAverageUsage();
                avg = AverageUsage ?? 9;
                med = avg * 1.5;
                foreach (var category in categories)
                {
                    // When NDB.IsNewNode is set, the Development category is left out.
                    // AddFamilyMembers and AddCategoryButtonsToPanel apply the same filter to
                    // individual nodes.
                    if (NDB.IsNewNode && (NodeCategory)category == NodeCategory.Development)
                        continue;
                    var btn = GetToolboxButton(category);
                    AddToolboxButton(btn);
                }
                // Mode is passed to itself here, so SetToolboxMode returns immediately. The loop
                // below is what actually sizes the freshly built items.
                SetToolboxMode(Mode, false);
                if (User.Options.ToolboxStyle != ToolboxStyle.Panel)
                {
                    var newWidth = GetWidthForMode(Mode);
                    foreach (var btn in ToolboxButtons)
                    {
                        // Only Expanded items take the mode width. With a size of 56, Expanded
                        // items are 57.12 wide and Single or Double items are 56.
                        btn.Width = Mode == ToolboxMode.Expanded ? newWidth : ToolboxButtonSize;
                        btn.ToolboxMode = Mode;
                    }
                }
            }

            /// <summary>
            /// Refills the shared context menu to match the current options. Disabled items serve
            /// as section labels, and check marks mirror User.Options. Menu style gets style,
            /// layout and size sections; panel style gets style, optional expand and collapse, and
            /// panel options. Both styles end with the usage section.
            /// </summary>
            private void RecreateContextMenu()
            {
                ctxToolboxContextMenu.Items.Clear();
                var styleLabel = new MenuItem();
                styleLabel.Header = "Toolbox Style";
                styleLabel.IsEnabled = false;
                ctxToolboxContextMenu.Items.Add(styleLabel);

                var miPanel = new MenuItem();
                miPanel.Header = "Panel";
                miPanel.InputGestureText = "Buttons";
                miPanel.IsChecked = User.Options.ToolboxStyle == ToolboxStyle.Panel;
                miPanel.Click += MiPanel_Click;
                ctxToolboxContextMenu.Items.Add(miPanel);

                var miMenus = new MenuItem();
                miMenus.Header = "Menus";
                miMenus.InputGestureText = "Flyouts";
                miMenus.IsChecked = User.Options.ToolboxStyle == ToolboxStyle.Menus;
                miMenus.Click += MiMenus_Click;
                ctxToolboxContextMenu.Items.Add(miMenus);

                if (User.Options.ToolboxStyle == ToolboxStyle.Menus)
                {
                    ctxToolboxContextMenu.Items.Add(new Separator());

                    var miFlat = new MenuItem();
                    miFlat.Header = "Flat";
                    miFlat.InputGestureText = "Flat";
                    miFlat.IsChecked = User.Options.ToolboxMenus == ToolboxMenus.Flat;

                    var miCategory = new MenuItem();
                    miCategory.Header = "Categorized";
                    miCategory.InputGestureText = "Grouped";
                    // The item labelled Categorized corresponds to ToolboxMenus.Single, which puts
                    // each family in its own submenu.
                    miCategory.IsChecked = User.Options.ToolboxMenus == ToolboxMenus.Single;

                    var layoutLabel = new MenuItem();
                    layoutLabel.Header = "Menu Layout";
                    layoutLabel.IsEnabled = false;
                    ctxToolboxContextMenu.Items.Add(layoutLabel);
                    ctxToolboxContextMenu.Items.Add(miFlat);
                    ctxToolboxContextMenu.Items.Add(miCategory);

                    var miSize1 = new MenuItem();
                    miSize1.Header = "Small";
                    // The size items are not checkable, so their check marks only change when the
                    // menu is rebuilt. That is why the MiSize handlers call RecreateContextMenu.
                    miSize1.IsChecked = User.Options.ToolboxMode == ToolboxMode.Single;
                    var miSize2 = new MenuItem();
                    miSize2.Header = "Wide";
                    miSize2.IsChecked = User.Options.ToolboxMode == ToolboxMode.Double;
                    var miSize3 = new MenuItem();
                    miSize3.Header = "Expanded";
                    miSize3.IsChecked = User.Options.ToolboxMode == ToolboxMode.Expanded;

                    miFlat.Click += MiFlat_Click;
                    miCategory.Click += MiCategory_Click;
                    miSize1.Click += MiSize1_Click;
                    miSize2.Click += MiSize2_Click;
                    miSize3.Click += MiSize3_Click;

                    ctxToolboxContextMenu.Items.Add(new Separator());
                    var sizeLabel = new MenuItem();
                    sizeLabel.Header = "Menu Size";
                    sizeLabel.IsEnabled = false;
                    ctxToolboxContextMenu.Items.Add(sizeLabel);
                    ctxToolboxContextMenu.Items.Add(miSize1);
                    ctxToolboxContextMenu.Items.Add(miSize2);
                    ctxToolboxContextMenu.Items.Add(miSize3);
                }
                else
                {
                    // Expand All and Collapse All are offered only when the panel is categorized,
                    // because only then does the panel hold Expanders.
                    if (User.Options.ToolboxCategorized)
                    {
                        ctxToolboxContextMenu.Items.Add(new Separator());

                        var expandMI = new MenuItem();
                        expandMI.Header = "Expand All" + "\t" + "+";
                        expandMI.Click += (_, _) =>
                        {
                            // The content is checked again at click time, since the style may have
                            // switched to menus after this menu was built.
                            if (ScrollViewer.Content is StackPanel panel)
                            {
                                foreach (var expander in panel.Children.OfType<Expander>())
                                {
                                    expander.IsExpanded = true; // Expand each Expander
                                }
                            }
                        };

                        var collapseMI = new MenuItem();
                        collapseMI.Header = "Collapse All" + "\t" + "-";
                        collapseMI.Click += (_, _) =>
                        {
                            if (ScrollViewer.Content is StackPanel panel)
                            {
                                foreach (var expander in panel.Children.OfType<Expander>())
                                {
                                    expander.IsExpanded = false; // Collapse each Expander
                                }
                            }
                        };

                        ctxToolboxContextMenu.Items.Add(expandMI);
                        ctxToolboxContextMenu.Items.Add(collapseMI);
                    }

                    ctxToolboxContextMenu.Items.Add(new Separator());

                    var miCategorized = new MenuItem();
                    miCategorized.Header = "Categorized";
                    miCategorized.IsCheckable = true;
                    miCategorized.IsChecked = User.Options.ToolboxCategorized;

                    miCategorized.Click += (_, _) =>
                    {
                        // The item is checkable, so by the time Click runs, IsChecked already
                        // holds the toggled state. That new state is stored and the layout
                        // rebuilt.
                        User.Options.ToolboxCategorized = miCategorized.IsChecked;
                        User.SaveOptions();
                        ChangeLayout(true);
                    };

                    var miCompact = new MenuItem();
                    miCompact.Header = "Compact";
                    miCompact.IsCheckable = true;
                    miCompact.IsChecked = User.Options.ToolboxCompact;

                    miCompact.Click += (_, _) =>
                    {
                        User.Options.ToolboxCompact = miCompact.IsChecked;
                        User.SaveOptions();
                        ChangeLayout(true);
                    };

                    var miAlignLeft = new MenuItem();
                    miAlignLeft.Header = "Left Align Labels";
                    miAlignLeft.IsCheckable = true;
                    miAlignLeft.IsChecked = User.Options.ToolboxLeftAlignLabels;

                    miAlignLeft.Click += (_, _) =>
                    {
                        User.Options.ToolboxLeftAlignLabels = miAlignLeft.IsChecked;
                        User.SaveOptions();
                        ChangeLayout(true);
                    };

                    var panelLabel = new MenuItem();
                    panelLabel.Header = "Panel Options";
                    panelLabel.IsEnabled = false;
                    ctxToolboxContextMenu.Items.Add(panelLabel);
                    ctxToolboxContextMenu.Items.Add(miCompact);
                    ctxToolboxContextMenu.Items.Add(miCategorized);
                    ctxToolboxContextMenu.Items.Add(miAlignLeft);
                }

                // The usage section appears in both styles. Both of its toggles trigger a full
                // rebuild, because sort order and opacity are fixed when the items are created.
                ctxToolboxContextMenu.Items.Add(new Separator());
                var miPin = new MenuItem();
                miPin.Header = "Pin High Use Nodes";
                miPin.IsCheckable = true;
                miPin.IsChecked = User.Options.ToolboxPinHighUse;
                miPin.Click += (_, _) =>
                {
                    User.Options.ToolboxPinHighUse = miPin.IsChecked;
                    User.SaveOptions();
                    ChangeLayout(true);
                };
                var miHighlight = new MenuItem();
                miHighlight.Header = "Highlight High Use Nodes";
                miHighlight.IsCheckable = true;
                miHighlight.IsChecked = User.Options.ToolboxHighlightHighUse;
                miHighlight.Click += (_, _) =>
                {
                    User.Options.ToolboxHighlightHighUse = miHighlight.IsChecked;
                    User.SaveOptions();
                    ChangeLayout(true);
                };
                var usageLabel = new MenuItem();
                usageLabel.Header = "Usage";
                usageLabel.IsEnabled = false;
                ctxToolboxContextMenu.Items.Add(usageLabel);
                ctxToolboxContextMenu.Items.Add(miPin);
                ctxToolboxContextMenu.Items.Add(miHighlight);
            }

            /// <summary>
            /// Switching the style saves the choice and rebuilds. ChangeLayout then picks the panel
            /// or menu builder from the saved value.
            /// </summary>
            private void MiPanel_Click(object sender, RoutedEventArgs e)
            {
                User.Options.ToolboxStyle = ToolboxStyle.Panel;
                User.SaveOptions();
                ChangeLayout(true);
            }

            private void MiMenus_Click(object sender, RoutedEventArgs e)
            {
                User.Options.ToolboxStyle = ToolboxStyle.Menus;
                User.SaveOptions();
                ChangeLayout(true);
            }

            /// <summary>
            /// SetToolboxMode stores and saves the mode itself. The context menu is rebuilt so that
            /// the check mark moves to the chosen size.
            /// </summary>
            private void MiSize3_Click(object sender, RoutedEventArgs e)
            {
                SetToolboxMode(ToolboxMode.Expanded);
                RecreateContextMenu();
                User.SaveOptions();
            }

            private void MiSize2_Click(object sender, RoutedEventArgs e)
            {
                SetToolboxMode(ToolboxMode.Double);
                RecreateContextMenu();
                User.SaveOptions();
            }

            private void MiSize1_Click(object sender, RoutedEventArgs e)
            {
                SetToolboxMode(ToolboxMode.Single);
                RecreateContextMenu();
                User.SaveOptions();
            }

            /// <summary>
            /// Changes only how families are laid out in menu style. The rebuild recreates every
            /// category item with the new layout.
            /// </summary>
            private void MiCategory_Click(object sender, RoutedEventArgs e)
            {
                User.Options.ToolboxMenus = ToolboxMenus.Single;
                User.SaveOptions();
                ChangeLayout(true);
            }

            private void MiFlat_Click(object sender, RoutedEventArgs e)
            {
                User.Options.ToolboxMenus = ToolboxMenus.Flat;
                User.SaveOptions();
                ChangeLayout(true);
            }

            /// <summary>
            /// Creates one top-level item per category. Its brush comes from a resource keyed by
            /// the category name, and it is null when that resource is missing. The item is
            /// returned with its families and nodes already filled in.
            /// </summary>
            private ToolboxMenuItem GetToolboxButton(object category)
            {
                var categoryMenuItem = new ToolboxMenuItem
                {
                    Header = category.ToString(),
                    ToolTip = category.ToString(),
                    Foreground = TryFindResource($"Gaea.Brushes.NodeCategory.{category}") as SolidColorBrush,
                    InputGestureText = "Category: " + category.ToString().SplitOnUpper()
                };
                categoryMenuItem.ContextMenu = ctxToolboxContextMenu;
                CreateFamilyMenu(category, categoryMenuItem);
                return categoryMenuItem;
            }

            /// <summary>
            /// Walks the families in name order, skipping those with no member in this category and
            /// any family already present by header. In Single layout each family becomes a
            /// submenu. In Flat layout a disabled family item acts as a label, separators divide
            /// the groups, and nodes are added directly under the category item.
            /// </summary>
            private void CreateFamilyMenu(object category, ToolboxMenuItem categoryMenuItem)
            {
                var separatorBrush = (Brush)FindResource("Gaea.Brushes.NodeGroup.Border");
                foreach (var (familyName, members) in Metadata.Families.OrderBy(x => x.Key).ToArray())
                {
                    if (!members.Any(x => string.Equals(x.Value.Category.ToString(), category.ToString())))
                        continue;
                    // ContainsItem looks only at direct child headers. In both layouts the family
                    // item is a direct child, so duplicate families are detected either way.
                    if (ContainsItem(categoryMenuItem, familyName))
                        continue;
                    var familyMenuItem = new MenuItem
                    {
                        Header = familyName,
                        InputGestureText = "Family: " + familyName.SplitOnUpper(),
                        Tag = "Family"
                    };
                    familyMenuItem.Foreground = categoryMenuItem.Foreground;
                    var miFamily = familyMenuItem;
                    if (User.Options.ToolboxMenus == ToolboxMenus.Single)
                    {
                        AddFamilyMembers(miFamily, familyName, category);
                        categoryMenuItem.Items.Add(miFamily);
                    }
                    else
                    {
                        miFamily.IsEnabled = false;
                        if (categoryMenuItem.Items.Count > 0)
                            categoryMenuItem.Items.Add(new Separator { Background = separatorBrush } );
                        categoryMenuItem.Items.Add(miFamily);
                        AddFamilyMembers(categoryMenuItem, familyName, category);
                    }
                }
            }

            /// <summary>
            /// Adds every node of one family and category to the given menu item, skipping
            /// Development nodes when NDB.IsNewNode is set. Nodes are ordered by key, or by usage
            /// descending and then key when pinning is on. For example, keys B, C and A with usages
            /// 5, 20 and 20 come out as A, C, B.
            /// </summary>
            private void AddFamilyMembers(MenuItem miFamily, object family, object category)
            {
                if (iconDark == null)
                    iconDark = TryFindResource("Gaea.Brushes.Icon.Dark") as Brush;
                if (monoFamily == null)
                    monoFamily = (FontFamily)Application.Current.FindResource("Gaea.Fonts.Mono");
                var nodes = Metadata.Metadata.OrderBy(x => x.Key).ToArray();

                if (User.Options.ToolboxPinHighUse)
                {
                    nodes = nodes.OrderByDescending(x => x.Value.Usage).ThenBy(x => x.Key).ToArray();
                }

                foreach (var (key, value) in nodes)
                {
                    // The family argument is the family name string passed in by CreateFamilyMenu,
                    // so this compares names directly.
                    if (!value.FamilyName.Equals(family))
                        continue;
                    if (NDB.IsNewNode && value.Category == NodeCategory.Development)
                        continue;
                    if (!value.Category.ToString().Equals(category.ToString()))
                        continue;
                    var memberMenuItem = new MenuItem
                    {
                        Header = value.Description.SplitOnUpper(),
                        Tag = key,
                        ToolTip = value.Description,
                        MinWidth = 92,
                        Icon = value.Icon
                    };
                    // The gesture text shows the display name only when it starts with @. It is
                    // cleared entirely when icons are turned off in the options.
                    if (value.DisplayName.StartsWith("@"))
                        memberMenuItem.InputGestureText = value.DisplayName;
                    if (!User.Options.ShowIconsInToolbox)
                        memberMenuItem.InputGestureText = "";
                    // With highlighting on, nodes below the average are dimmed. For example, with
                    // avg 9 a node with usage 4 gets opacity 0.75.
                    if (User.Options.ToolboxHighlightHighUse && value.Usage < avg)
                        memberMenuItem.Opacity = 0.75;
                    // Both the bubbling and the preview mouse events go to the same handlers.
                    // Because _isDragCandidate is cleared after the first accepted move, a press
                    // still starts only one drag.
                    memberMenuItem.Click += Member_Click;
                    memberMenuItem.PreviewMouseLeftButtonDown += Member_PreviewMouseDown;
                    memberMenuItem.MouseMove += Member_PreviewMouseMove;
                    memberMenuItem.PreviewMouseDown += Member_PreviewMouseDown;
                    memberMenuItem.PreviewMouseMove += Member_PreviewMouseMove;
                    miFamily.Items.Add(memberMenuItem);
                }
            }


            /// <summary>
            /// The ??= operator computes the mean over all metadata only while the cache is null
            /// and then keeps it.
            /// </summary>
            private double? GetAverageUsage()
            {
                return AverageUsage ??= Metadata.Metadata.Average(x => x.Value.Usage);
            }

            private void Member_Click(object sender, RoutedEventArgs e)
            {
                // Member items carry their metadata key in Tag, which AddFamilyMembers sets.
                var c = sender as MenuItem;
                var id = c?.GetValue(FrameworkElement.TagProperty).ToString();
                CreateNodeOnCanvas(id);
            }

            /// <summary>
            /// Adds the node for key to the graph, then finishes placement in a queued dispatcher
            /// action. Keys starting with Macro. are looked up in Metadata.Macros and first added
            /// to the project. Any other key is looked up in Metadata.Metadata and built through
            /// NodeFactory. If exactly one node is selected, the new node is connected to it and
            /// placed beside or below its existing children.
            /// </summary>
            internal void CreateNodeOnCanvas(string key)
            {
                NodeMetadata data;
                var isMacro = key.StartsWith("Macro.");
                NodeElement? previousElement = null;
                // Only a single selected NodeElement becomes the upstream node. Multiple
                // selections or a selected non-node give no connection.
                if (O.Graph.SelectedItems.Count == 1 && O.Graph.SelectedItems[0] is NodeElement nodeElement)
                {
                    previousElement = nodeElement;
                }
                
                var pos = MouseHelper.GetPosition(Application.Current.MainWindow).ToFloat2();
                NodeElement? node = null;
                // The starting point is the mouse position relative to the main window, shifted by
                // a tenth of the graph size. On a 1000 by 600 graph that adds 100 and 60.
                pos.X += (float)(Graph.ActualWidth / 10.0);
                pos.Y += (float)(Graph.ActualHeight / 10.0);
                if (!isMacro)
                {
                    data = Metadata.Metadata[key];
                    node = Graph.AddNode(NodeFactory.Create(data), pos);
                }
                else
                {
                    var metadata = Metadata.Macros[key];
                    var newMacro = new Macro
                    {
                        Name = metadata.Name,
                        Description = metadata.Description
                    };
                    // If adding the macro to the project throws, the message is shown and the
                    // method returns before any node is added to the graph.
                    try
                    {
                        M.AddToProject(key);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                        return;
                    }

                    NodeFactory.Create(newMacro);
                    node = Graph.AddNode(newMacro, pos);
                }

                // Placement is queued rather than done inline, because the code below reads
                // ActualWidth and ActualHeight of elements, which WPF fills in only after layout.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
                {
                    if (previousElement != null)
                    {
                        // Connects the Output port of the previously selected node to the Input
                        // port of the new node.
                        O.Graph.CreateConnection(previousElement, previousElement.GetPort("Output"), node, node.GetPort("Input"), false);
                        // Collects the other downstream connections of the previous node,
                        // excluding the new node, so the new node can be stacked below the
                        // existing children.
                        var connections = O.Graph.Connections.Where(x => x.Connection.OutputNodeId == previousElement.Id && x.Connection.InputNodeId != node.Id).ToArray();
                        if (connections.Any())
                        {
                            // The offset starts at 16 and adds the height of each existing child.
                            // For two children 80 and 100 high, pad is 196 and Y becomes the
                            // previous Y plus 196 plus 2 times 71, that is the previous Y plus
                            // 338. X follows the child of the last connection when it is found.
                            var pad = 16.0f;
                            foreach (var el in connections)
                            {
                                var p = O.Graph.Source.OfType<NodeElement>().FirstOrDefault(x => x.Id == el.Connection.InputNodeId);
                                if (p != null)
                                    pad += (float)p.ActualHeight;
                            }

                            var sec = O.Graph.Source.OfType<NodeElement>().FirstOrDefault(x => x.Id == connections[^1].Connection.InputNodeId);
                            if (sec != null)
                                pos.X = sec.Position.X;
                            else
                                pos.X = (float)(previousElement.Position.X + previousElement.ActualWidth + 32);
                            pos.Y = previousElement.Position.Y + pad + connections.Count() * 71;
                        }
                        else
                        {
                            // Without other children, the new node goes 32 units to the right of
                            // the previous node, on the same row.
                            pos.X = (float)(previousElement.Position.X + previousElement.ActualWidth + 32);
                            pos.Y = previousElement.Position.Y;
                        }
                    }
                    else
                    {
                        // Without a selected node, the earlier offset is pulled back by a tenth of
                        // the node's own size. A node 200 wide moves 20 to the left.
                        pos.X = (float)(node.Position.X - node.ActualWidth / 10.0f);
                        pos.Y = (float)(node.Position.Y - node.ActualHeight / 10.0f);
                    }
                    // The canvas position, the element Position and the model Position are all set
                    // to the same value, so the view and the node data agree.
                    GeneralHelper.SetCanvasPosition(node, pos.X, pos.Y);
                    node.Position = pos;
                    node.Node.Position = pos;
                    // Picks the first group whose bounding box contains the node's position and
                    // adds the node to that group. When no group matches, the node stays
                    // ungrouped.
                    var parentGroup = O.Graph.Groups.FirstOrDefault(x => x.GetBoundingBox(3, 3).Contains(node.Position.X, node.Position.Y));
                    if (parentGroup is null)
                        return;
                    parentGroup.AddChildren(node);
                });
            }

            /// <summary>
            /// Returns true when a direct MenuItem child has a header that matches exactly.
            /// Separators and deeper items are not examined.
            /// </summary>
            private static bool ContainsItem(MenuItem menuItem, string searchText)
            {
                foreach (var item in menuItem.Items)
                {
                    if (item is MenuItem childMenuItem)
                    {
                        if (string.Equals(childMenuItem.Header.ToString(), searchText))
                            return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Drag handler for macros. It reads the id from Tag, requires a matching
            /// Metadata.Macros entry, and drags that entry's Name, replaced by Instance. followed
            /// by the Tag when NotEmpty accepts the Tag. Unlike Member_PreviewMouseMove, it starts
            /// a drag on any move while the left button is held, with no distance threshold.
            /// </summary>
            private void MemberMacro_PreviewMouseMove(object sender, MouseEventArgs e)
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                    return;
                string id = null;
                if (sender is MenuItem item)
                {
                    id = item.Tag?.ToString();
                }
                else if (sender is Button btn)
                {
                    id = btn.Tag?.ToString();
                }
                if (string.IsNullOrWhiteSpace(id))
                    return;
                if (!Metadata.Macros.TryGetValue(id, out var data) || data == null)
                    return;
                var key = data.Name;
                if (sender is FrameworkElement element)
                {
                    if (element.Tag != null)
                    {
                        if (element.Tag.ToString().NotEmpty())
                            key = $"Instance.{element.Tag}";
                    }
                }
                IsDragging = true;
                // The drag runs until it ends. Only then is the graph's drag rectangle removed.
                DragDrop.DoDragDrop((DependencyObject)sender, key, DragDropEffects.Copy);
                Graph.RemoveDragRect();
            }

            /// <summary>
            /// Records where a left press began and marks it as a possible drag. The move handler
            /// decides later whether it becomes one.
            /// </summary>
            private void Member_PreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    _dragStartPoint = e.GetPosition(null);
                    _isDragCandidate = true;
                }
            }

            private void Member_PreviewMouseMove(object sender, MouseEventArgs e)
            {
                NodeMetadata data;
                if (!_isDragCandidate || e.LeftButton != MouseButtonState.Pressed)
                    return;
                var currentPosition = e.GetPosition(null);
                var distanceX = Math.Abs(currentPosition.X - _dragStartPoint.X);
                var distanceY = Math.Abs(currentPosition.Y - _dragStartPoint.Y);
                // The drag starts only once either axis reaches the system minimum drag distance.
                // With a minimum of 4, a move of 2 by 3 is ignored, while a move of 5 by 0 starts
                // the drag.
                if (distanceX < SystemParameters.MinimumHorizontalDragDistance && distanceY < SystemParameters.MinimumVerticalDragDistance)
                    return;
                // The flag is cleared before the lookup, so a press whose id is missing or unknown
                // does not try again until the next press.
                _isDragCandidate = false;
                string id = null;
                if (sender is MenuItem item)
                {
                    // Tag holds the metadata key. The header or content is used only when Tag is
                    // null.
                    id = item.Tag?.ToString() ?? item.Header?.ToString();
                }
                else if (sender is Button btn)
                {
                    id = btn.Tag?.ToString() ?? btn.Content?.ToString();
                }
                if (string.IsNullOrWhiteSpace(id))
                    return;
                if (!Metadata.Metadata.TryGetValue(id, out data) || data == null)
                    return;

                // The drag carries the node's Name from its metadata, not the dictionary key used
                // for clicks.
                var key = data.Name;
                IsDragging = true;
                DragDrop.DoDragDrop((DependencyObject)sender, key, DragDropEffects.Copy);
                Graph.RemoveDragRect();
            }

            /// <summary>
            /// Keeps ToolboxButtons and the root menu's items in step. SetToolboxMode resizes only
            /// what is in the list.
            /// </summary>
            public void AddToolboxButton(ToolboxMenuItem button)
            {
                ToolboxButtons.Add(button);
                _menuRoot.Items.Add(button);
            }

            /// <summary>
            /// Handles a splitter drag of change pixels. In panel style it sets the grid columns to
            /// the new width divided by 88, clamped to 1 through 10: 300 gives 3, 1000 gives 10,
            /// and 50 gives 1. In menu style it may switch the width mode.
            /// </summary>
            internal void ResizeToolbox(double change = 0)
            {
                var cWidth = ScrollViewer.ActualWidth + change;
                if (User.Options.ToolboxStyle == ToolboxStyle.Panel)
                {
                    if (ScrollViewer.Content is StackPanel panel)
                    {
                        // Dispatcher processing is suspended while the grids are updated and is
                        // resumed when the using block ends.
                        using (Application.Current.Dispatcher.DisableProcessing())
                        {
                            newColumns = Math.Min(10, Math.Max(1, (int)(cWidth / 88)));
                            if (User.Options.ToolboxCategorized)
                            {
                                foreach (var el in panel.Children.OfType<Expander>())
                                {
                                    if (el.Content is UniformGrid grid && grid.Columns != newColumns)
                                        grid.Columns = newColumns;
                                }
                            }
                            else
                            {
                                // In uncategorized panel style the single grid is the first child
                                // of _panelRoot.
                                if (_panelRoot.Children[0] is UniformGrid _p && _p.Columns != newColumns)
                                    _p.Columns = newColumns;
                            }

                            User.Options.ToolboxColumns = newColumns;
                        }
                    }

                    return;
                }

                // Uses the measured menu width, or the Double or Expanded mode width when the menu
                // is not measured yet (3 or less), plus the drag change. With a size of 56, the
                // thresholds are 560 for eDouble, 2352 for eTriple and 56 for fSingle.
                var cOutWidth = (_menuRoot != null && _menuRoot.ActualWidth > 3 ? _menuRoot.ActualWidth : ToolboxButtonSize * 1.02) + change;
                var eDouble = ToolboxButtonSize * 10;
                var eTriple = ToolboxButtonSize * 42;
                var fSingle = ToolboxButtonSize;
                var eMode = Mode;
                // Moves at most one step per call. Single becomes Double above 560. Double becomes
                // Single below 56, or Expanded above 2352. Expanded becomes Double below 560, and
                // otherwise the method returns without doing anything.
                switch (Mode)
                {
                    case ToolboxMode.Single:
                        if (cOutWidth > eDouble)
                            eMode = ToolboxMode.Double;
                        break;
                    case ToolboxMode.Double:
                        if (cOutWidth < fSingle)
                            eMode = ToolboxMode.Single;
                        else if (cOutWidth > eTriple)
                            eMode = ToolboxMode.Expanded;
                        break;
                    case ToolboxMode.Expanded:
                        if (cOutWidth < eDouble)
                            eMode = ToolboxMode.Double;
                        else
                            return;
                        break;
                }
                // The mode is applied and the menu check marks refreshed only when the mode
                // actually changed.
                if (eMode != Mode)
                {
                    SetToolboxMode(eMode);
                    RecreateContextMenu();
                }
            }

            /// <summary>
            /// Does nothing when the mode is unchanged. Otherwise it records the mode, saves it
            /// unless save is false, and in menu style resizes the root and every category item
            /// using the same width rule as LoadToolbox.
            /// </summary>
            internal void SetToolboxMode(ToolboxMode toolboxMode, bool save = true)
            {
                if (Mode == toolboxMode)
                    return;
                Mode = toolboxMode;
                if (save)
                {
                    User.Options.ToolboxMode = Mode;
                    User.SaveOptions();
                }

                using (Application.Current.Dispatcher.DisableProcessing())
                {
                    if (User.Options.ToolboxStyle != ToolboxStyle.Panel)
                    {
                        var newWidth = GetWidthForMode(toolboxMode);
                        _menuRoot.Width = newWidth;
                        foreach (var btn in ToolboxButtons)
                        {
                            btn.Width = toolboxMode == ToolboxMode.Expanded ? newWidth : ToolboxButtonSize;
                            btn.ToolboxMode = toolboxMode;
                        }
                    }
                }
            }

            /// <summary>
            /// Does nothing unless force is true. The context menu is rebuilt first so it matches
            /// the options, then the panel or menu builder runs with the margin and background for
            /// that style.
            /// </summary>
            internal void ChangeLayout(bool force = false)
            {
                if (!force)
                    return;
                RecreateContextMenu();
                if (User.Options.ToolboxStyle == ToolboxStyle.Panel)
                {
                    Margin = new Thickness(3, 65, 3, 59);
                    Background = WPF.GetSolidColorBrush("Gaea.Background.Window.MenuSurface");
                    GeneratePanelStyleToolbox();
                    return;
                }

                Margin = new Thickness(3, 68, 3, 3);
                Background = null;
                LoadToolbox();
            }

            /// <summary>
            /// Single uses the plain button size, and every other mode is 2 percent wider. With a
            /// size of 56 that gives 56 and 57.12.
            /// </summary>
            private double GetWidthForMode(ToolboxMode mode)
            {
                return mode switch
                {
                    ToolboxMode.Single => ToolboxButtonSize,
                    ToolboxMode.Double => ToolboxButtonSize * 1.02,
                    ToolboxMode.Expanded => ToolboxButtonSize * 1.02,
                    _ => ToolboxButtonSize * 1.02
                };
            }

            /// <summary>
            /// Rebuilds the panel style inside a block that suspends dispatcher processing. It
            /// refreshes avg, swaps _panelRoot into the scroll viewer, snapshots the metadata into
            /// q, and creates either one expanded Expander with a grid per category or a single
            /// grid holding every category.
            /// </summary>
            private void GeneratePanelStyleToolbox()
            {
                Log.Information("Loading Panel Toolbox...");
                using (Application.Current.Dispatcher.DisableProcessing())
                {
                    ToolboxButtons.Clear();
                    avg = GetAverageUsage() ?? 9;
                    med = avg * 1.5;
                    ScrollViewer.Content = _panelRoot;
                    _panelRoot.Children.Clear();
                    q = Metadata.Metadata.ToDictionary(x => x.Key, x => x.Value);
                    var categories = Enum.GetValues(typeof(NodeCategory));
                    var sb = (Style)FindResource("Gaea.Styles.CollapsiblePanel");
                    if (User.Options.ToolboxCategorized)
                    {
                        foreach (var category in categories)
                        {
                            var container = new Expander
                            {
                                Header = category.ToString(),
                                Margin = new Thickness(3, 5, 3, 5),
                                IsExpanded = true,
                                Style = sb,
                                ContextMenu = ctxToolboxContextMenu
                            };
                            var panel = new UniformGrid { Columns = newColumns };
                            panel.ContextMenu = ctxToolboxContextMenu;
                            AddCategoryButtonsToPanel(panel, category);
                            container.Content = panel;
                            _panelRoot.Children.Add(container);
                        }

                        return;
                    }

                    var distPanel = new UniformGrid { Columns = newColumns };
                    distPanel.ContextMenu = ctxToolboxContextMenu;
                    foreach (var category in categories)
                    {
                        // A category is skipped only when it is Development and every entry in q
                        // is a Development node. With an empty q, All is true for every category,
                        // so nothing is added either way.
                        if (q.All(x => x.Value.Category.ToString().Equals(category.ToString()) && category is NodeCategory && (NodeCategory)category == NodeCategory.Development))
                            continue;
                        AddCategoryButtonsToPanel(distPanel, category);
                    }

                    _panelRoot.Children.Add(distPanel);
                }
            }

            /// <summary>
            /// Adds one button per node of the category, ordered the same way as AddFamilyMembers
            /// and tinted with the category brush. In compact mode buttons get padding 9 and
            /// margins 42,10,42,10. Otherwise they get padding 10 and a margin of 1.
            /// </summary>
            private void AddCategoryButtonsToPanel(UniformGrid panel, object category)
            {
                var btnStyle = (Style)FindResource("Gaea.Instances.Style.Toolbox.Interactive.BaseButton");
                var iconBrush = TryFindResource($"Gaea.Brushes.NodeCategory.{category}") as SolidColorBrush;
                using (Application.Current.Dispatcher.DisableProcessing())
                {
                    var nodeMetadatas = User.Options.ToolboxPinHighUse ? q.OrderByDescending(x => x.Value.Usage).ThenBy(x => x.Key) : q.OrderBy(x => x.Key);

                    var alignment = User.Options.ToolboxLeftAlignLabels ? HorizontalAlignment.Left : HorizontalAlignment.Center;
                    var padding = User.Options.ToolboxCompact ? new Thickness(9) : new Thickness(10);
                    var margin = User.Options.ToolboxCompact ? new Thickness(42, 10, 42, 10) : new Thickness(1);

                    foreach (var (key, metadata) in nodeMetadatas)
                    {
                        if (!metadata.Category.ToString().Equals(category.ToString()))
                            continue;
                        if (NDB.IsNewNode && metadata.Category == NodeCategory.Development)
                            continue;
                        var btn = new Button
                        {
                            Content = metadata.Description.SplitOnUpper(),
                            ToolTip = metadata.ToString(),
                            Foreground = iconBrush,
                            Tag = key,
                            Padding = padding,
                            MinHeight = 48,
                            HorizontalContentAlignment = alignment,
                            Style = btnStyle,
                            Margin = margin,
                            ContextMenu = ctxToolboxContextMenu
                        };
                        // With highlighting on, every button changes: those below avg get opacity
                        // 0.667, and the rest get the tinted shadow. With avg 9, usage 3 is dimmed
                        // and usage 12 is shadowed.
                        if (User.Options.ToolboxHighlightHighUse)
                        {
                            if (metadata.Usage < avg)
                                btn.Opacity = 0.667;
                            else
                                btn.Effect = NodesHelper.NodeShadow.ShadowTinted;
                        }

                        // Each handler captures its own key, so a click creates exactly the node
                        // this button stands for.
                        btn.Click += (_, _) => CreateNodeOnCanvas(key);
                        btn.PreviewMouseLeftButtonDown += Member_PreviewMouseDown;
                        btn.MouseMove += Member_PreviewMouseMove;
                        btn.PreviewMouseDown += Member_PreviewMouseDown;
                        btn.PreviewMouseMove += Member_PreviewMouseMove;
                        panel.Children.Add(btn);
                    }
                }
            }
        }
    }
