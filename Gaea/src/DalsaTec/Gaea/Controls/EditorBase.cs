using GongSolutions.Wpf.DragDrop;
using Humanizer;
using DalsaTec.Gaea.Editors.GodMode;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DragDrop = GongSolutions.Wpf.DragDrop.DragDrop;
using Grid = System.Windows.Controls.Grid;

namespace DalsaTec.Gaea.Controls;

public partial class EditorBase : DockPanel, IDropTarget
{
    #region Members
    private const double RIGHT_MARGIN = 4;
    private const double LEFT_MARGIN = 0;
    private const int FORCE_LAST_ORDER = 66;
    public IPropable Target { get; set; }

    public EditorBase()
    {
        colorCycle = new(this);
    }

    public EditorBase(IPropable target) : this()
    {
        Target = target;
    }

    public Node Node
    {
        get => Target as Node;
        set => Target = value;
    }

    protected Node CurrentNode => Target as Node;

    public bool OSD { get; set; }

    public int GridColumns { get; set; }

    /// <summary>
    /// Optional explicit auto-layout. When null, a target implementing
    /// <see cref="IParameterLayoutProvider"/> may still provide one.
    /// </summary>
    public ParameterLayout Layout { get; set; }

    private double BOTTOM_MARGIN;
    private System.Threading.Timer debounceTimerModifiers;
    private System.Threading.Timer debounceTimer;
    private const int debounceInterval = 100; // 100ms
    private bool isGenerating = false;
    private const string MENU_ICON = "dots-vertical";
    private Panel currentPanel;
    private Panel currentExpanderHolder;
    private readonly EditorColorCycle colorCycle;
    private IEditorControl temp = null;
    private ListBox modList;
    private readonly List<IEditorControl> currentControls = [];
    private readonly List<EditorEntry> editorEntries = [];
    private readonly List<Expander> editorExpanders = [];
    private readonly Dictionary<string, List<IEditorControl>> controlsByProperty = [];
    private string expanderStateOwner;
    private Style menuStyle;
    private Style resetStyle;
    private readonly Thickness CONTROL_THICKNESS = new Thickness(8, 1, 1, 1);

    public bool DisableAdvanced { get; set; }

    /// <summary>
    /// When true, the idle debounce is scaled to the node's build time instead of
    /// using the fixed <see cref="debounceInterval"/> for every node.
    /// </summary>
    private readonly bool useAdaptiveDebounce = !Dev.Active;
    #endregion

    /// <summary>
    /// Rebuilds the editor for the current <see cref="Target"/> after clearing the previous controls,
    /// layout table, and expander persistence state.
    /// </summary>
    public void GenerateControls()
    {
        // A null target leaves the existing controls in place, so the ThrowIfNull below can never
        // fire.
        if (Target == null) return;
        ArgumentNullException.ThrowIfNull(Target, nameof(Target));
        // While this flag is set, Control_Changed and DebouncedEvent ignore changes, so building
        // controls and setting their initial values does not queue a build.
        isGenerating = true;
        // Both timers are stopped, and any pending edit is discarded, before the old controls are
        // torn down. This keeps a late timer callback from raising an update for a control that
        // has been detached.
        temp = null;
        debounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        debounceTimerModifiers?.Change(Timeout.Infinite, Timeout.Infinite);
        // Margin tells the editor how much padding to put at the bottom of groups,
        // this keeps the UI from being too bunched together.
        BOTTOM_MARGIN = (double)FindResource("Editor.BottomMargin");
        menuStyle = (Style)FindResource("EditorMenu");
        currentPanel = null;
        // Variable nodes start the color cycle at an offset of 1, so their colors differ from
        // those of ordinary nodes.
        colorCycle.Reset(CurrentNode?.Metadata.Classification == Classification.Variable ? 1 : 0);
        try
        {
            // We want to be really really sure we're doing this correctly to avoid
            // any weird states.
            using (Dispatcher.DisableProcessing())
            {
                // Clear saves the expander states under expanderStateOwner, the id of the node the
                // old controls were built for, so the owner is switched to this node only after it.
                Clear();
                expanderStateOwner = $"{Node?.Id}";
                // This controls the layout of the overall UI. We want to have some nodes
                // take up as much right side of the UI as possible (colors, gradients, etc.)
                // and others occupy little to no space when they have extra room available.
                LastChildFill = false;

                if (CurrentNode != null)
                {
                    // Visibility rules are a little tricky. We need to do this as soon
                    // as we set the Target property, as controls are being built using
                    // it as a source. This also had to be put into CreateParameters to
                    // ensure recreated controls display the correct visibility.
                    CurrentNode.CreateVisibilityTable();

                    // This has to be done early, as we account for UI hookups on selected
                    // nodes where visibility is checked to them. Controls like the leveler
                    // use this to add or remove buttons, for example.
                    CurrentNode.UpdateUI();

                    // Gate have custom UI
                    if (CurrentNode is Gate)
                    {
                        // A Gate returns before CreateParameters. It gets no parameters and no
                        // modifiers, and no timers, build handlers or key handlers are hooked up
                        // for it.
                        CreateBakeNodeUI();
                        return;
                    }

                    // Bake overrides the node's UI to present the unbake controls.
                    if (CurrentNode.StateOverride == StateOverride.Baked)
                    {
                        // Returning here also skips creating the timers. If a baked node is shown
                        // first, the timers are null, and UpdateEventFired or
                        // ModifierUpdateEventFired would then dereference null.
                        CreateBakedUI();
                        return;
                    }
                }

                // Parameters are docked at the top and modifiers at the bottom, so the order in
                // which they are added does not affect their position.
                CreateParameters();
                if (CurrentNode != null)
                    CreateModifiers();
                // This has to run after both creation passes, because it reads the entries and
                // expanders that those passes registered.
                UpdateVisibility();
            }
            if (CurrentNode != null)
            {
                // First removal happens in case we've fired these early, otherwise EditorBase
                // starts doubling up and causing problems. I don't understand why this works,
                // other than maybe clearing it helps with garbage collection.
                BuildOrchestrator.NodeFinished -= Build_Finished;
                BuildOrchestrator.NodeFinished += Build_Finished;
            }
            PreviewMouseWheel -= EditorBase_PreviewMouseWheel;
            PreviewMouseWheel += EditorBase_PreviewMouseWheel;

            // Dispose old timers to prevent memory leaks before creating new ones
            debounceTimerModifiers?.Dispose();
            debounceTimer?.Dispose();

            // Allocate debounce timers for deferred modifier and control updates within the editor.
            debounceTimerModifiers = new System.Threading.Timer(DebouncedModifierEvent, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            debounceTimer = new System.Threading.Timer(DebouncedEvent, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            // Just like leveler
            KeyUp -= EditorBase_KeyUp;
            KeyDown -= EditorBase_KeyDown;
            KeyUp += EditorBase_KeyUp;
            KeyDown += EditorBase_KeyDown;
        }
        finally
        {
            // The flag is cleared even when one of the early returns for a Gate or a baked node is
            // taken.
            isGenerating = false;
        }
    }

    /// <summary>
    /// Focuses the control beneath the pointer when the wheel is used while Ctrl is held.
    /// </summary>
    private void EditorBase_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl held, the wheel scrolls normally.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            return;
        // Walk up from the hotspot to the editor scope and focus the first widget
        // that can accept the scroll gesture.
        for (var source = InputHitTest(e.GetPosition(this)) as DependencyObject; source != null && source != this; source = VisualTreeHelper.GetParent(source))
            if (source is UIElement element && element.Focusable && element.IsEnabled && element.IsVisible)
            {
                element.Focus();
                break;
            }
    }

    /// <summary>
    /// Disables modifier drag and drop while the delete modifier session key is held.
    /// </summary>
    private void EditorBase_KeyDown(object sender, KeyEventArgs e)
    {
        if (modList == null)
            return;
        // Left Shift is the same key that skips the delete confirmation, so dragging is turned off
        // while it is held.
        if (e.Key == Key.LeftShift)
        {
            DragDrop.SetIsDragSource(modList, false);
            DragDrop.SetIsDropTarget(modList, false);
        }
    }

    /// <summary>
    /// Restores modifier drag and drop after the delete modifier session key is released.
    /// </summary>
    private void EditorBase_KeyUp(object sender, KeyEventArgs e)
    {
        if (modList == null)
            return;
        if (e.Key == Key.LeftShift)
        {
            DragDrop.SetIsDragSource(modList, true);
            DragDrop.SetIsDropTarget(modList, true);
        }
    }

    #region Event Handling

    /// <summary>
    /// Refreshes all active parameter controls after a node finishes building.
    /// </summary>
    private void Build_Finished(Node node, BuildResult result, BuildContext buildContext)
    {
        foreach (var control in currentControls)
            control.NodeUpdated(temp?.Property?.Name);
    }
    #endregion

    /// <summary>
    /// Builds the standalone Gate node UI.
    /// </summary>
    private void CreateBakeNodeUI()
    {
        Expander expander = new()
        {
            Header = "Gate Node",
            IsExpanded = true
        };
        StackPanel panel = new()
        {
            Margin = new Thickness(0, 0, RIGHT_MARGIN, BOTTOM_MARGIN),
        };
        expander.Content = panel;
        currentPanel = panel;
        // Anchor this control to the top, so it runs left to right.
        Children.Add(expander);
        DockPanel.SetDock(expander, Dock.Top);
        var status = CurrentNode.StateOverride;
        // The Unbake branch is only reachable if this method is called for a baked node.
        // GenerateControls sends a Gate here before it checks for the bake state.
        switch (status)
        {
            case StateOverride.None:
                Button button = new()
                {
                    Content = "Bake Node",
                    Padding = new Thickness(8),
                    Margin = new Thickness(16, 8, 16, 8)
                };
                button.Click += (_, _) =>
                {
                    RaiseCommandExecuted(Target, null, "Bake");
                };
                panel.Children.Add(button);
                break;
            case StateOverride.Baked:
                Button unbakeButton = new()
                {
                    Content = "Unbake Node",
                    Padding = new Thickness(8),
                    Margin = new Thickness(16, 8, 16, 8)
                };
                unbakeButton.Click += (_, _) =>
                {
                    RaiseCommandExecuted(Target, null, "Unbake");
                };
                panel.Children.Add(unbakeButton);
                break;
        }
    }

    /// <summary>
    /// Displays the single-button UX for a baked node: load the offloaded cache
    /// when one exists, otherwise unbake.
    /// </summary>
    private void CreateBakedUI()
    {
        Expander expander = new()
        {
            Header = "Baked Node",
            IsExpanded = true
        };
        StackPanel panel = new()
        {
            Margin = new Thickness(0, 0, RIGHT_MARGIN, BOTTOM_MARGIN),
        };
        expander.Content = panel;
        currentPanel = panel;

        // Anchor the control to the top so it stretches left to right.
        Children.Add(expander);
        DockPanel.SetDock(expander, Dock.Top);

        Button button;
        // The choice between the buttons is made once, when the panel is built. If the cache
        // status changes afterwards, the panel has to be regenerated to show the other button.
        if (CurrentNode.CacheStatus == NodeCacheStatus.Cached)
        {
            button = new()
            {
                Content = "Load Offloaded Cache",
                Padding = new Thickness(8),
                Margin = new Thickness(16, 8, 16, 8)
            };
            button.Click += (_, _) =>
            {
                RaiseCommandExecuted(Target, null, "LoadCache");
            };
            panel.Children.Add(button);
        }
        else
        {
            button = new()
            {
                Content = "Unbake Node",
                Padding = new Thickness(8),
                Margin = new Thickness(16, 8, 16, 8)
            };
            button.Click += (_, _) =>
            {
                RaiseCommandExecuted(Target, null, "Unbake");
            };
            panel.Children.Add(button);
        }
    }

    /// <summary>
    /// Generates visible parameters in declaration order.
    /// </summary>
    private void CreateParameters()
    {
        IReadOnlyList<ParameterDescriptor> descriptors = GenerateParameterDescriptors();
        ParameterRenderer renderer = OSD ? new OsdParameterRenderer(this) : new StandardParameterRenderer(this);
        renderer.Render(descriptors);
    }

    #region Expander Logic
    private void Expander_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Only elements inside the expander that have their own (enabled) context
        // menu may open one; everywhere else the expander's menu is suppressed.
        if (e.OriginalSource is not DependencyObject source || source == sender)
            return;
        // The walk stops at the expander itself, so only that expander's own descendants count.
        for (var element = source;
             element != null && element != sender;
             element = GetParent(element))
        {
            // GetParent is used instead of just VisualTreeHelper.GetParent because
            // some elements like MenuItem aren't actually visuals. Trees aren't the easiest
            // to reconstruct in code...Then you get into Dispatcher issues.
            if (ContextMenuService.GetContextMenu(element) != null
                && ContextMenuService.GetIsEnabled(element)
                && (element is not UIElement uiElement || uiElement.IsEnabled
                    || ContextMenuService.GetShowOnDisabled(element)))
            {
                return;
            }
        }
        // Nothing inside has an enabled menu of its own, so the expander's menu is the one
        // suppressed.
        e.Handled = true;
    }

    /// <summary>
    /// Returns the parent in the visual or logical tree starting from <paramref name="element"/>.
    /// </summary>
    /// <remarks>
    /// Visuals use the visual tree and fall back to the logical tree.
    /// For non-visual content elements, the content element's parent is used.
    /// </remarks>
    /// <param name="element">Element to get parent of</param>
    /// <returns>Parent of element.</returns>
    private static DependencyObject GetParent(DependencyObject element)
        => element is Visual or System.Windows.Media.Media3D.Visual3D
            ? (VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element))
            : element is FrameworkContentElement frameworkContentElement ? (frameworkContentElement.Parent ?? ContentOperations.GetParent(frameworkContentElement))
            : element is ContentElement contentElement ? ContentOperations.GetParent(contentElement)
            : LogicalTreeHelper.GetParent(element);
    #endregion

    #region Prime/Seed Arrow
    private void Qp_Changed(object sender)
    {
        if (sender is QSelect qp)
        {
            // The int value is the index of the node the user selected. We use that as a new seed/prime.
            // This method handles calling all connected SeedPortals, and other seed/prime widgets.
            Node.RaisePrimeChanged(qp.Selection);
        }
    }
    #endregion

    #region Naming groups
    /// <summary>
    /// A null result means the key was never saved, which lets callers pick their own default.
    /// </summary>
    private static bool? GetExpanderState(string s)
        => UIProps.ExpandedState.TryGetValue(s, out var state) ? state : null;
    #endregion

    private void MSoloMode_Click(object sender, RoutedEventArgs e)
    {
        Features.ExpanderSoloMode = !Features.ExpanderSoloMode;
        (sender as MenuItem).IsChecked = Features.ExpanderSoloMode;
        if (Features.ExpanderSoloMode && editorExpanders.Any())
        {
            editorExpanders.ForEach(x => x.IsExpanded = false);
            // Solo mode keeps the first group open after collapsing all the others.
            editorExpanders[0].IsExpanded = true;
        }
    }

    private void Expander_Expanded(object sender, RoutedEventArgs e)
    {
        if (Features.ExpanderSoloMode)
        {
            // Collapsing the other expanders raises no Expanded events, so this handler does not
            // re-enter itself.
            using (Dispatcher.DisableProcessing())
            {
                foreach (Expander expander in editorExpanders)
                {
                    if (expander != sender)
                        expander.IsExpanded = false;
                }
                (sender as Expander).IsExpanded = true;
            }
        }
    }

    private void MExpandAll_Click(object sender, RoutedEventArgs e)
        => editorExpanders.ForEach(x => x.IsExpanded = true);

    private void MCollapseAll_Click(object sender, RoutedEventArgs e)
        => editorExpanders.ForEach(x => x.IsExpanded = false);

    private ContextMenu MakeExpanderMenu()
    {
        ContextMenu menu = new();
        var expandAllItem = new MenuItem() { Header = "Expand All" };
        var collapseAllItem = new MenuItem() { Header = "Collapse All" };
        var soloModeItem = new MenuItem() { Header = "Solo Mode", IsChecked = Features.ExpanderSoloMode };

        // Events
        expandAllItem.Click += MExpandAll_Click;
        collapseAllItem.Click += MCollapseAll_Click;
        soloModeItem.Click += MSoloMode_Click;

        menu.Items.Add(expandAllItem);
        menu.Items.Add(collapseAllItem);
        // Separator
        menu.Items.Add(new Separator());
        menu.Items.Add(soloModeItem);
        return menu;
    }

    #region Modifier UI
    private void CreateModifiers()
        => new ModifierEditorRenderer(this).Render();

    private sealed class ModifierEditorRenderer(EditorBase owner)
    {
        private readonly EditorBase editor = owner;

        public void Render()
        {
            if (editor.CurrentNode.Modifiers == null)
                return;

            editor.modList = new ListBox
            {
                // I wanted this to look list dark/modern
                Style = (Style)editor.FindResource("ModifierListBox")
            };
            DragDrop.SetIsDragSource(editor.modList, true);
            DragDrop.SetIsDropTarget(editor.modList, true);
            DragDrop.SetItemsPanelOrientation(editor.modList, Orientation.Vertical);
            // Drags are vertical only. The horizontal threshold of double.MaxValue means sideways
            // motion never starts a drag, and 28 px of vertical movement is needed first.
            DragDrop.SetMinimumVerticalDragDistance(editor.modList, 28);
            DragDrop.SetMinimumHorizontalDragDistance(editor.modList, double.MaxValue);
            editor.Children.Add(editor.modList);
            DockPanel.SetDock(editor.modList, Dock.Bottom);

            // This editor is the drop handler, so DragOver and Drop below control the reordering.
            DragDrop.SetDropHandler(editor.modList, editor);
            editor.colorCycle.ResetColor();

            foreach (Modifier modifier in editor.CurrentNode.Modifiers.OrderBy(x => x.Order))
            {
                // ListBoxItem is an entry in the modifier UI, and gets combined with a border
                // below to create a panel that can be customized.
                ListBoxItem border;
                if (!modifier.HasUI)
                {
                    // Modifier only has an enable switch, use a simpler UI
                    border = new ListBoxItem
                    {
                        Content = new TextBlock()
                        {
                            // Name needs to be humanized, otherwise it looks very wrong
                            Text = modifier.Name.Humanize(LetterCasing.Title),
                            Margin = new Thickness(8, 2, 2, 2),
                            Foreground = WPF.GetBrush(BrushName.Gray)
                        },

                        Tag = modifier
                    };
                    editor.modList.Items.Add(border);
                }
                else
                {
                    // We have ui, so we use a different control that's basically just a bunch
                    // of sliders and whatever controls needed
                    StackPanel panel = new();
                    Panel nowPanel = panel;

                    var attributes = modifier.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                        .Where(x => x.GetCustomAttribute<ParameterAttribute>() != null).ToArray();
                    // A modifier with exactly three parameters shows the first one full width and
                    // the other two side by side.
                    bool useUniformGrid = attributes.Length == 3;

                    border = new ListBoxItem
                    {
                        Content = panel,
                        Tag = modifier
                    };
                    editor.modList.Items.Add(border);

                    UniformGrid uniformGrid = null;
                    if (useUniformGrid)
                        uniformGrid = new UniformGrid() { Rows = 1, Columns = 2 };

                    // Auto control creation based on the attributes
                    // There's a bunch of custom control creation
                    bool isFirst = true;
                    foreach (var property in attributes)
                    {
                        var editorControl = EditorControlFactory.GetControl(modifier, property, editor.colorCycle.CurrentBrush);
                        if (editorControl != null)
                        {
                            editor.colorCycle.AdvanceColor();
                            editorControl.Editor = editor;
                            FrameworkElement control = editorControl as FrameworkElement;
                            editorControl.Changed += editor.Modifier_Changed;
                            switch (control)
                            {
                                case SliderY sliderY:
                                    sliderY.Tag = "modifier";
                                    sliderY.Padding = new Thickness(0, 0, 2, 0);
                                    break;
                                case SliderX sliderX:
                                    sliderX.Tag = "modifier";
                                    sliderX.MinWidth = 50;
                                    sliderX.Padding = new Thickness(0);

                                    // I know this doesn't work well in other places,
                                    // but it seems to be okay here.
                                    if (!isFirst)
                                        sliderX.Height = sliderX.MinHeight = 20;
                                    break;
                            }
                            control.Margin = new Thickness(2);
                            nowPanel.Children.Add(control as Control);
                            if (useUniformGrid && isFirst)
                            {
                                // After the first control, the remaining ones go into the one-row,
                                // two-column grid.
                                nowPanel.Children.Add(uniformGrid);
                                nowPanel = uniformGrid;
                            }
                            isFirst = false;
                        }
                    }
                    // Makes the next modifier a different color
                    editor.colorCycle.NextPalette();
                }
                // Has to be done on the main thread as we're messing with XAML stuff here.
                // Delete button on top right, and a move button in the middle, for drag and drop.
                bool retried = false;
                Action attach = null;
                attach = () =>
                {
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(border);
                    if (layer == null)
                    {
                        // Apparently this can happen, so retry once after layout has run.
                        if (!retried)
                        {
                            retried = true;
                            editor.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, attach);
                        }
                        return;
                    }
                    ModifierAdorners cad = new(border);
                    cad.CloseButtonClick += editor.Adorner_CloseButtonClick;
                    layer.Add(cad);
                    layer.Add(new DragButtonAdorner(border));
                };
                editor.Dispatcher.BeginInvoke(DispatcherPriority.Render, attach);
            }
        }
    }

    private void Adorner_CloseButtonClick(object sender, EventArgs e)
    {
        // Holding Left Shift deletes the modifier without asking.
        if (!Keyboard.IsKeyDown(Key.LeftShift)) // Skip confirmation if Left Shift is held
        {
            var result = MboxService.MBox(O.Shell, "Are you sure you want to delete this modifier?",
                "Delete Modifier?", MessageBoxButton.YesNo, QTaskDialogIcon.Warning);
            if (result.Result == QTaskDialogButtonResult.No)
                return;
        }
        var adorner = sender as ModifierAdorners;
        var item = adorner.AdornedElement as ListBoxItem;
        // The modifier is removed from the node's list only. Its list item stays on screen until
        // whoever handles ModifierRemoved rebuilds the editor.
        CurrentNode.Modifiers.Remove(item.Tag as Modifier);
        RaiseModifierRemoved();
    }
    #endregion
    #region Updates
    private void ForceRegenerate(object sender)
    {
        CurrentNode?.UpdateUI();
        // UpdateUI runs here and then again inside GenerateControls. The first call makes sure the
        // visibility tables reflect the change before the rebuild reads them.
        GenerateControls();
    }

    /// <summary>
    /// Refresh the visibility of all controls and labels
    /// </summary>
    /// <param name="sender"></param>
    private void SoftRegenerate(object sender)
    {
        CurrentNode?.UpdateUI();
        foreach (var control in currentControls)
        {
            // Only labels are re-raised, so their own subscribers can update them. Other controls
            // keep their current visibility until UpdateVisibility runs.
            if (control is EditorLabel el)
                el.RaiseChanged();
        }
    }
    #endregion

    #region Variable Binding
    private void EditorMenu_BindVariable(object sender, Node node, PropertyInfo prop)
    {
        // Editor menu requests rebinding to some variable
        GenerateControls();
    }

    private void ModifierMenu_Click(object sender, RoutedEventArgs e)
    {
        var modifierMenu = sender as ModifierMenu;
        // Left Shift requests skipping the confirmation dialog.
        if (!Keyboard.IsKeyDown(Key.LeftShift))
        {
            var result = MboxService.MBox(O.Shell, "Are you sure you want to delete this modifier?",
                "Delete Modifier?", MessageBoxButton.YesNo, QTaskDialogIcon.Warning);
            if (result.Result == QTaskDialogButtonResult.No)
                return;
        }
        CurrentNode.Modifiers.Remove(modifierMenu.Modifier);
        RaiseModifierRemoved();
    }
    #endregion

    #region User Events
    public void ModifierUpdateEventFired()
        => debounceTimerModifiers.Change(debounceInterval, System.Threading.Timeout.Infinite);

    /// <summary>
    /// Queues an editor update. With adaptive debounce the delay is scaled to the node's
    /// build time; otherwise the fixed interval is used.
    /// </summary>
    public void UpdateEventFired()
    {
        if (useAdaptiveDebounce)
        {
            var delay = GetDebounceLimit();
            // A zero delay fires the update right away.
            if (delay == 0)
                DebouncedEvent(null);
            else
                debounceTimer.Change(delay, Timeout.Infinite);
        }
        else
            debounceTimer.Change(debounceInterval, Timeout.Infinite);
    }

    /// <summary>
    /// The idle time to wait before firing a build after the last change, scaled to how expensive
    /// a rebuild is. Bucketed off the node's build time: anything under a tenth of a second
    /// rebuilds immediately, bigger builds wait progressively longer so they're never overrun.
    /// </summary>
    public int GetDebounceLimit()
    {
        // Without a node the fixed 100 ms is used.
        if (CurrentNode == null) return debounceInterval;
        float buildUsage = CurrentNode.BuildTime;

        // Instagate
        if (buildUsage < 100) return 0;

        // Heaviest: a full second, so big builds aren't restarted mid-flight
        if (buildUsage > 5000) return 1000;
        // Moderate: half a second
        if (buildUsage > 1000) return 500;
        // Lightest: barely any quiet period before rebuilding - 100ms
        return debounceInterval;
    }

    /// <summary>
    /// Timer callbacks run on a pool thread, so the work is posted back to the UI thread.
    /// </summary>
    private void DebouncedModifierEvent(object state) => Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
    {
        RaiseModifierUpdated();
    }));

    private void DebouncedEvent(object state) => Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
    {
        if (temp == null)
            return;
        // An update that lands during regeneration is dropped, and temp has already been cleared
        // by GenerateControls.
        if (isGenerating)
            return;

        // Now the UI considers it changed
        var pending = temp;
        temp = null;
        RaiseUpdated(pending.Target, pending.Property);
        if (pending.Target is Node node)
            node.AddJob();
    }));

    private void Modifier_Changed(object sender)
    {
        // Modifier changes are debounced on their own timer.
        ModifierUpdateEventFired();
    }

    /// <summary>
    /// Refresh the visibility of all controls and labels
    /// </summary>
    internal void UpdateVisibility()
    {
        CurrentNode?.UpdateUI();
        foreach (var entry in editorEntries)
        {
            // The container wraps both the control and its reset button. Hiding the
            // container prevents an otherwise visible reset affordance from remaining.
            var element = entry.Container;
            if (CurrentNode == null)
            {
                element.Visibility = Visibility.Visible;
                element.IsEnabled = true;
                continue;
            }
            // The table lookup throws KeyNotFoundException for a property the node did not
            // register, so every generated control must have an entry in both tables.
            var visible = CurrentNode.VisibilityTable[entry.Property.Name];
            var enabled = CurrentNode.EnableTable[entry.Property.Name];
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            element.IsEnabled = enabled;
        }
        foreach (var control in currentControls)
        {
            if (control is not FrameworkElement fe)
                continue;
            if (CurrentNode == null)
            {
                fe.Visibility = Visibility.Visible;
                fe.IsEnabled = true;
                continue;
            }
            var visible = CurrentNode.VisibilityTable[control.Property.Name];
            var enabled = CurrentNode.EnableTable[control.Property.Name];

            fe.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            fe.IsEnabled = enabled;
        }
        foreach (var expander in editorExpanders)
        {
            // A group whose header is a toggle always stays visible, so its on/off switch stays
            // reachable.
            if (expander.Content is not Panel panel || expander.Header is IEditorControl)
                continue;
            // A group that no longer has any visible parameter control is collapsed completely
            // instead of being left as an empty header.
            expander.Visibility = HasVisibleParameter(panel) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Searches a panel for a descendant parameter control that is visible.
    /// </summary>
    private static bool HasVisibleParameter(DependencyObject parent)
    {
        // The search stops at the first editor control and does not descend into it, so an
        // editor's own inner controls are not counted.
        if (parent is IEditorControl && parent is FrameworkElement fe)
            return fe.Visibility == Visibility.Visible;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); ++i)
            if (HasVisibleParameter(VisualTreeHelper.GetChild(parent, i)))
                return true;
        return false;
    }

    /// <summary>
    /// Handles editor control changes, marking the associated parameter update as
    /// pending and regenerating the editor for variable-driven controls.
    /// </summary>
    private void Control_Changed(object sender)
    {
        if (isGenerating)
            return;
        if (sender is not IEditorControl editorControl)
            return; // Shouldn't happen
        UpdateResetButton(editorControl);
        // This variable caches the control so we don't do this more than once
        // if the user is spamming a slider or something.
        temp = editorControl;
        UpdateEventFired();
        // The variable editor rebuilds everything at once. This also resets temp and stops the
        // timer, so the update queued just above never fires.
        if (sender is VariableEditor)
            GenerateControls();
    }
    #endregion

    #region Events & Event Invokers & Handlers

    public delegate void ModifierUpdatedHandler(object sender);
    public event ModifierUpdatedHandler ModifierUpdated;
    protected void RaiseModifierUpdated() => ModifierUpdated?.Invoke(this);

    public delegate void ModifierRemovedHandler(object sender);
    public event ModifierRemovedHandler ModifierRemoved;
    protected void RaiseModifierRemoved() => ModifierRemoved?.Invoke(this);

    public delegate void UpdatedHandler(object sender, IPropable target, PropertyInfo pi);
    public event UpdatedHandler Updated;
    protected void RaiseUpdated(IPropable target, PropertyInfo pi)
    {
        // Visibility is refreshed before listeners run, so they see the UI in its updated state.
        UpdateVisibility();
        Updated?.Invoke(this, target, pi);
    }

    public delegate void CommandExecutedHandler(IPropable target, PropertyInfo prop, string command);
    public event CommandExecutedHandler CommandExecuted;
    internal void RaiseCommandExecuted(IPropable target, PropertyInfo prop, string command = "")
        => CommandExecuted?.Invoke(target, prop, command);

    #endregion

    #region Clean up and clear
    /// <summary>
    /// Clears all controls from the UI
    /// </summary>
    public void Clear()
    {
        foreach (var control in currentControls)
        {
            control.Changed -= Control_Changed;
            control.Changed -= SoftRegenerate;
            control.Changed -= ForceRegenerate;
            if (control is QSelect qs)
                qs.Changed -= Qp_Changed;
            // Handlers are detached first so the controls cannot call back into the editor while
            // they are being torn down.
            control.Detach();
        }
        // Save expander expanded state
        foreach (var expander in editorExpanders)
        {
            // The key is the node id followed by the tag or header. Without a node the id is
            // empty, so every node-less editor shares keys by title alone.
            var stateKey = $"{expanderStateOwner}{expander.Tag ?? expander.Header}";
            if (UIProps.ExpandedState.ContainsKey(stateKey))
                UIProps.ExpandedState[stateKey] = expander.IsExpanded;
            // When the key already exists, TryAdd does nothing, so the indexer above is the step
            // that updates the saved value.
            UIProps.ExpandedState.TryAdd(stateKey, expander.IsExpanded);
        }
        currentControls.Clear();
        editorEntries.Clear();
        editorExpanders.Clear();
        controlsByProperty.Clear();
        Children.Clear();
        modList = null;
    }
    #endregion

    #region Refresh
    /// <summary>
    /// Rebinds every live control generated for <paramref name="propertyName"/> to the
    /// target's current value without regenerating the editor hierarchy.
    /// </summary>
    /// <param name="propertyName">CLR property name identifying the controls to update.</param>
    public void RefreshProperty(string propertyName)
    {
        // A property with no live controls, including one that was skipped as hidden or dev, is
        // ignored.
        if (!controlsByProperty.TryGetValue(propertyName, out var controls))
            return;
        foreach (var control in controls)
        {
            control.RefreshFromTarget();
            UpdateResetButton(control);
        }
        UpdateVisibility();
    }

    /// <summary>
    /// Rebinds every live parameter editor to its current target value without rebuilding
    /// groups or losing visible containers.
    /// </summary>
    public void RefreshAll()
    {
        foreach (var control in currentControls)
        {
            control.RefreshFromTarget();
            UpdateResetButton(control);
        }
        UpdateVisibility();
    }
    #endregion

    #region Create Parameters
    private FrameworkElement CreateEditorContainer(IEditorControl editorControl, FrameworkElement control, PropertyInfo property)
    {
        var container = new Grid();
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The middle column is fixed at 16 px, so the column still takes its width while the reset
        // button is collapsed and the control does not shift when the button appears.
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        Grid.SetColumn(control, 0);
        container.Children.Add(control);
        var resetButton = new QButton
        {
            Width = 14,
            Height = 14,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ForceCursor = true,
            Icon = "arrow-back-up",
            IconDisplay = IconStyle.Icon,
            IconSize = 14,
            Margin = new Thickness(0),
            Opacity = 0.4,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            ToolTip = "Reset to default",
            Tag = editorControl
        };
        resetButton.Click += ResetButton_Click;
        Grid.SetColumn(resetButton, 1);
        container.Children.Add(resetButton);
        var menuButton = new EditorMenu
        {
            Content = MENU_ICON,
            Style = menuStyle,
            Node = Node,
            Property = property
        };
        menuButton.BindVariable += EditorMenu_BindVariable;
        // A reset from the menu rebuilds the whole editor instead of only refreshing this one
        // control.
        menuButton.PropertyReset += _ => GenerateControls();
        Grid.SetColumn(menuButton, 2);
        container.Children.Add(menuButton);
        var entry = new EditorEntry
        {
            Editor = editorControl,
            Control = control,
            ResetButton = resetButton,
            Property = property,
            Container = container,
        };
        editorEntries.Add(entry);
        UpdateResetButton(entry);
        return container;
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: IEditorControl editorControl })
            return;
        // The control is refreshed after SetDefault so that it shows the reset value, and the
        // update is then raised directly without waiting for the debounce.
        editorControl.SetDefault();
        editorControl.RefreshFromTarget();
        UpdateResetButton(editorControl);
        RaiseUpdated(editorControl.Target, editorControl.Property);
    }

    private void UpdateResetButton(IEditorControl editorControl)
    {
        // Controls that have no container, such as the selectors, have no entry, so their reset
        // state is ignored.
        var entry = editorEntries.FirstOrDefault(x => ReferenceEquals(x.Editor, editorControl));
        if (entry != null)
            UpdateResetButton(entry);
    }

    // Property-stored default metadata keeps the action independent of UI labels.
    private static void UpdateResetButton(EditorEntry entry)
    {
        entry.ResetButton.Visibility = IsDefaultValue(entry.Editor.Target, entry.Property)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private static bool IsDefaultValue(IPropable target, PropertyInfo property)
    {
        var attribute = property.GetCustomAttribute<ParameterAttribute>();
        // Without a ParameterAttribute there is no default to compare against, so the reset button
        // stays hidden.
        if (attribute == null)
            return true;
        var value = property.GetValue(target);
        var defaultValue = attribute.Default;
        // A null on only one side counts as changed, while null on both sides counts as the
        // default.
        if (value == null || defaultValue == null)
            return value == null && defaultValue == null;
        try
        {
            if (property.PropertyType.IsEnum)
            {
                // An enum default may be written as its member name or as its underlying number.
                var expected = defaultValue is string asString
                    ? Enum.Parse(property.PropertyType, asString)
                    : Enum.ToObject(property.PropertyType, defaultValue);
                return Equals(value, expected);
            }
            // Exact floating-point inequality falsely leaves reset enabled after
            // textual round-tripping, so compare them using a tight tolerance.
            if (property.PropertyType == typeof(float))
                return Math.Abs((float)value - Convert.ToSingle(defaultValue)) < 0.000001f;
            if (property.PropertyType == typeof(double))
                return Math.Abs((double)value - Convert.ToDouble(defaultValue)) < 0.000001;
            // Other types are converted to the property type before comparison, so for example a
            // default of int 5 matches a long property value of 5.
            var converted = Convert.ChangeType(defaultValue, property.PropertyType);
            return Equals(value, converted);
        }
        catch
        {
            // If the conversion fails, the raw values are compared directly.
            return Equals(value, defaultValue);
        }
    }
    #endregion

    #region IDropTarget
    /// <summary>
    /// Allows drag-and-drop reordering of modifiers. Modifiers that are
    /// forced to the end of the list cannot be moved.
    /// </summary>
    /// <param name="dropInfo">Reorder information from the Drag/Drop library.</param>
    public void DragOver(IDropInfo dropInfo)
    {
        if (dropInfo.Data is ListBoxItem draggedItem && dropInfo.TargetItem is ListBoxItem)
        {
            // Modifiers with Order 66 are pinned in place. When one of them is dragged, the drop
            // is refused.
            if (draggedItem.Tag is Modifier { Order: FORCE_LAST_ORDER })
            {
                // Can't move this modifier
                dropInfo.Effects = DragDropEffects.None;
                return;
            }
            dropInfo.Effects = DragDropEffects.Move;
            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
        }
    }

    /// <summary>
    /// Reorders the node modifier collection to match the visual list and records the
    /// before-and-after state for undo.
    /// </summary>
    /// <param name="dropInfo">Reorder information from the drag/drop library.</param>
    public void Drop(IDropInfo dropInfo)
    {
        if (CurrentNode == null)
            return;
        if (dropInfo.Data is ListBoxItem sourceItem && dropInfo.TargetItem is ListBoxItem targetItem)
        {
            var modifierList = modList;
            // Keep forced-final modifiers fixed even when drag/drop metadata is malformed.
            if (sourceItem.Tag is Modifier { Order: FORCE_LAST_ORDER })
                return; // Attempt was made to move this modifier
            // The undo entry records the list before anything moves.
            U.Add(U.ModifiersEdited(CurrentNode, CurrentNode.Modifiers, $"{CurrentNode.Name} modifier order changed"));
            var oldIndex = modifierList.Items.IndexOf(sourceItem);
            var newIndex = modifierList.Items.IndexOf(targetItem);
            // Removing first and then inserting at the target's old index places the item at the
            // target's position. Moving down, it lands just after the target.
            if (oldIndex != -1 && newIndex != -1 && oldIndex != newIndex)
            {
                modifierList.Items.Remove(sourceItem);
                modifierList.Items.Insert(newIndex, sourceItem);
            }
            int i = 0;
            Style style = (Style)FindResource("ModifierListBoxItem");
            foreach (ListBoxItem item in modifierList.Items)
            {
                if (item.Tag is Modifier modifier)
                {
                    // Pinned modifiers keep Order 66 and do not consume an index, so the others
                    // stay numbered 0, 1, 2 with no gaps.
                    if (modifier.Order == FORCE_LAST_ORDER)
                        continue; // Skip force-last modifiers, they don't need order updates
                    modifier.Order = i++;
                }
                // Clearing the style and setting it again makes each item pick up its template
                // again after the move.
                item.Style = null;
                item.Style = style;
            }
            // This moves the modifiers together so whatever their intended order is, is
            // saved into the node's modifier list.
            CurrentNode.Modifiers = modifierList.Items.OfType<ListBoxItem>().Select(item => item.Tag as Modifier).Where(m => m != null).ToList();
            O.PropertyArea.RefreshModifierUI();
            O.PropertyArea.RefreshModifiers();
        }
    }
    #endregion
    #region Find Editors
    internal IEditorControl GetEditorControl<T>() => currentControls.FirstOrDefault(x => x is T);
    #endregion

    #region SuperGroup and Group
    private sealed record ParameterDescriptor(PropertyInfo Property, IEditorControl Editor,
        FrameworkElement Control, string GroupName, string SuperGroupName,
        bool StartsGroup, bool HasSeparator, bool GroupToggle, int GroupIndex);

    /// <summary>Creates an editor control for each visible parameter and records its grouping.</summary>
    private IReadOnlyList<ParameterDescriptor> GenerateParameterDescriptors()
    {
        var descriptors = new List<ParameterDescriptor>();
        NodeHelp nodeHelp = null;
        if (CurrentNode != null) PluginRegistry.NodeHelps.TryGetValue(CurrentNode.Metadata.Name, out nodeHelp);
        // With no node, only public instance properties carrying ParameterAttribute are editable;
        // a node supplies its own list through GetProperties, whose order becomes the on-screen
        // order.
        PropertyInfo[] properties = CurrentNode == null
            ? Target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => x.GetCustomAttribute<ParameterAttribute>() != null).ToArray()
            : CurrentNode.GetProperties();
        string lastName = null, lastSuperGroup = null;
        int groupIndex = 0;
        foreach (var property in properties)
        {
            if (property.IsDefined(typeof(HiddenAttribute)) || property.IsDefined(typeof(DevAttribute))) continue;
            var superGroupAttribute = property.GetCustomAttribute<SuperGroupAttribute>();
            if (superGroupAttribute != null) lastSuperGroup = superGroupAttribute.Name;
            var groupAttribute = property.GetCustomAttribute<GroupAttribute>();
            bool startsGroup = groupAttribute != null;
            // A GroupAttribute starts a new group and a new palette, and every later property
            // stays in that group until the next GroupAttribute. The group index counts groups, so
            // two groups that share a name still come out as different groups.
            if (startsGroup) { lastName = groupAttribute.Name; ++groupIndex; colorCycle.NextPalette(); }
            var editorControl = EditorControlFactory.GetControl(Target, property, colorCycle.CurrentBrush, OSD);
            // A property with no matching control is dropped before the color advances, so it
            // leaves no gap in the color sequence.
            if (editorControl is not FrameworkElement control) continue;
            colorCycle.AdvanceColor();
            editorControl.Editor = this;
            currentControls.Add(editorControl);
            // Several controls can be built for one property name, and RefreshProperty refreshes
            // all of them.
            if (!controlsByProperty.TryGetValue(property.Name, out var controls))
                controlsByProperty[property.Name] = controls = [];
            controls.Add(editorControl);
            if (nodeHelp != null)
            {
                // A help entry matches on the humanized property name, ignoring case. For example
                // "BaseHeight" becomes "Base height".
                var flub = nodeHelp.Flubs.FirstOrDefault(x => string.Equals(x.Name, property.Name.Humanize(),
                    StringComparison.CurrentCultureIgnoreCase));
                if (!string.IsNullOrEmpty(flub?.Description)) control.ToolTip = flub.Description;
            }
            // Detaching before attaching keeps a handler from running twice if the same control
            // instance is wired up again.
            editorControl.Changed -= Control_Changed; editorControl.Changed += Control_Changed;
            var regenerate = property.GetCustomAttribute<ForceRegenerateAttribute>();
            if (regenerate != null)
            {
                if (regenerate.Soft) { editorControl.Changed -= SoftRegenerate; editorControl.Changed += SoftRegenerate; }
                else { editorControl.Changed -= ForceRegenerate; editorControl.Changed += ForceRegenerate; }
            }
            if (editorControl is QSelect { Tag: "prime" } prime)
            { prime.Changed -= Qp_Changed; prime.Changed += Qp_Changed; }
            descriptors.Add(new ParameterDescriptor(property, editorControl, control, lastName, lastSuperGroup,
                startsGroup, property.IsDefined(typeof(SeparatorAttribute)), property.IsDefined(typeof(GroupToggle)), groupIndex));
        }
        return descriptors;
    }

    private Thickness GroupMargin() => new(LEFT_MARGIN, 0, RIGHT_MARGIN, BOTTOM_MARGIN);

    private bool GetSavedExpanderState(string title)
    {
        var id = $"{Node?.Id}{title}";
        return GetExpanderState(id) ?? true;
    }

    /// <summary>Shared group, wrapping, and expander behavior for standard and compact editors.</summary>
    private abstract class ParameterRenderer
    {
        protected readonly EditorBase E;
        private readonly Dictionary<ParameterDescriptor, (ParameterLayoutGroup Layout, ParameterDescriptor Start)> membership = [];
        private readonly HashSet<ParameterDescriptor> consumed = [];
        private readonly Dictionary<ParameterLayoutGroup, IReadOnlyList<(ParameterDescriptor Descriptor, ParameterLayoutChild Slot)>> layouts = [];
        protected ParameterRenderer(EditorBase owner) => E = owner;
        protected virtual bool SupportsCustomLayouts => false;
        protected abstract bool Compact { get; }
        public void Render(IReadOnlyList<ParameterDescriptor> descriptors)
        {
            // Standard editors may take an authored layout from the editor or from its target.
            if (SupportsCustomLayouts)
            {
                var layout = E.Layout ?? (E.Target as IParameterLayoutProvider)?.GetParameterLayout();
                BuildLayoutMap(layout, descriptors);
            }
            var menu = Compact ? null : E.MakeExpanderMenu();
            Panel panel = null; Expander expander = null; string lastName = null, lastSuperGroup = null;
            foreach (var descriptor in descriptors)
            {
                // A group opens on a GroupAttribute or, for the first descriptor, when no panel
                // exists yet. Descriptors before any group land in a group with a null name, which
                // takes the node or type name as its title.
                if (descriptor.StartsGroup || panel == null)
                {
                    if (descriptor.StartsGroup || lastName == null)
                    {
                        lastName = descriptor.GroupName; lastSuperGroup = descriptor.SuperGroupName;
                        (panel, expander) = CreateGroup(lastName, lastSuperGroup, menu);
                    }
                }
                // Members of a custom layout other than its first one were already placed inside
                // that layout's panel.
                if (consumed.Contains(descriptor)) continue;
                // Skip separators in Compact mode
                if (!Compact && descriptor.HasSeparator) AddSeparator(panel, descriptor.Editor);
                // A group toggle becomes the expander's header, acting as both disclosure and enable switch.
                if (!Compact && descriptor.GroupToggle && descriptor.Control is not VariableEditor && expander != null)
                {
                    descriptor.Control.Style = (Style)System.Windows.Application.Current.FindResource("Header-ToggleX");
                    descriptor.Control.HorizontalAlignment = HorizontalAlignment.Stretch;
                    descriptor.Control.Margin = new Thickness(0);
                    expander.Header = descriptor.Control;
                }
                else if (membership.TryGetValue(descriptor, out var member))
                {
                    // The whole custom layout is built when its first member (in descriptor order)
                    // comes up, so it sits where that parameter would have been.
                    if (ReferenceEquals(member.Start, descriptor))
                    {
                        var layoutPanel = CreateCustomPanel(member.Layout);
                        foreach (var item in layouts[member.Layout])
                        {
                            // The starting descriptor's own separator was already added above, so
                            // it is skipped here to avoid drawing it twice.
                            if (!Compact && item.Descriptor.HasSeparator && item.Descriptor != descriptor) AddSeparator(panel, item.Descriptor.Editor);
                            var element = Wrap(item.Descriptor, member.Layout.UseEditorContainers);
                            if (item.Descriptor.Control is ToggleX t) t.LabelMargin = default;
                            if (item.Descriptor.Control is SliderX sliderX) sliderX.Padding = default;
                            PlaceCustom(layoutPanel, element, item.Slot, member.Layout.Kind);
                            consumed.Add(item.Descriptor);
                        }
                        panel.Children.Add(layoutPanel);
                    }
                }
                else panel.Children.Add(Wrap(descriptor, true));
            }
            // Solo mode leaves only the first group open.
            if (!Compact && Features.ExpanderSoloMode && E.editorExpanders.Count > 0)
            {
                foreach (var groupExpander in E.editorExpanders)
                    groupExpander.IsExpanded = false;
                E.editorExpanders[0].IsExpanded = true;
            }
        }

        private void BuildLayoutMap(ParameterLayout layout, IReadOnlyList<ParameterDescriptor> descriptors)
        {
            if (layout == null) return;
            foreach (ParameterLayoutGroup group in layout.Groups)
            {
                List<(ParameterDescriptor Descriptor, ParameterLayoutChild Slot)> found = [];
                foreach (var child in group.Children)
                {
                    var matches = descriptors.Where(d => d.Property.Name == child.PropertyName).ToArray();
                    // A layout child that names no parameter, or names one that matches more than
                    // once, is skipped silently.
                    if (matches.Length != 1) continue;
                    var descriptor = matches[0];
                    // Each parameter may belong to at most one layout, and may appear only once
                    // within a single layout. Anything else throws.
                    if (this.membership.ContainsKey(descriptor) || found.Any(x => x.Descriptor == descriptor))
                        throw new InvalidOperationException($"Parameter '{child.PropertyName}' appears in more than one layout.");
                    // A group toggle already owns the group header, so it is left out of the layout.
                    if (!descriptor.GroupToggle) found.Add((descriptor, child));
                }
                if (found.Count == 0) continue;
                int groupIndex = found[0].Descriptor.GroupIndex; string groupId = found[0].Descriptor.GroupName; string superId = found[0].Descriptor.SuperGroupName;
                // Every member of a layout must share the same group index, group name and
                // super-group name, because the layout is placed inside a single group panel.
                if (found.Any(x => x.Descriptor.GroupIndex != groupIndex || x.Descriptor.GroupName != groupId || x.Descriptor.SuperGroupName != superId))
                    throw new InvalidOperationException("A parameter layout cannot span editor groups.");
                // The start is the first member in descriptor order, not the first child in the
                // layout's own list.
                var start = descriptors.First(d => found.Any(x => x.Descriptor == d));
                layouts.Add(group, found);
                foreach (var item in found) this.membership.Add(item.Descriptor, (group, start));
            }
        }

        private (Panel Panel, Expander Expander) CreateGroup(string name, string superName, ContextMenu menu)
        {
            bool simpleClasses = name == null;
            // When a macro has a collection variable, its ungrouped parameters are docked with no
            // expander at all, and the returned expander is null.
            bool variableCollection = simpleClasses && E.Target is Macro macro && macro.Variables.Values.Any(x => x.Type == VarType.Collection);
            var parent = BuildOuterPanel(simpleClasses);
            if (variableCollection)
            {
                E.Children.Add(parent);
                DockPanel.SetDock(parent, Dock.Top);
                return (parent, null);
            }
            // For example, super group "Erosion" and group "Water" give the title "Erosion ›
            // Water". The title also serves as the key for saving the expanded state.
            var title = name != null
                ? $"{(superName == null ? "" : superName + " › ")}{name}"
                : E.CurrentNode?.Metadata.Name ?? ((object)E.Target).GetType().Name.Humanize(LetterCasing.Title);
            var expander = BuildExpanderShell(title, parent, !simpleClasses, menu);
            E.Children.Add(expander);
            DockPanel.SetDock(expander, Dock.Top);
            return (parent, expander);
        }

        private Panel BuildOuterPanel(bool simpleClasses)
        {
            if (Compact)
                // OSD keeps its two-column grouping for generated variables.
                return new UniformGrid { Columns = simpleClasses ? 2 : E.GridColumns, Margin = E.GroupMargin() };
            return new StackPanel { Margin = E.GroupMargin() };
        }

        private Expander BuildExpanderShell(string storageKey, Panel content, bool useContextMenu, ContextMenu menu)
        {
            var expander = new Expander
            {
                Header = storageKey,
                Tag = storageKey,
                Content = content,
                IsExpanded = !useContextMenu || E.CurrentNode == null || E.GetSavedExpanderState(storageKey),
            };
            if (Compact)
                expander.Style = (Style)E.FindResource("Expander-Variable");
            else if (useContextMenu)
            {
                expander.ContextMenu = menu;
                expander.ContextMenuOpening += E.Expander_ContextMenuOpening;
                expander.Expanded += E.Expander_Expanded;
                E.editorExpanders.Add(expander);
            }
            return expander;
        }

        private void AddSeparator(Panel panel, IEditorControl editor)
        {
            var separator = new Separator { Margin = (Thickness)E.FindResource("Separator.Margin") };
            // The separator's visibility is bound to the control that follows it, so hiding that
            // parameter hides the separator too.
            System.Windows.Data.BindingOperations.SetBinding(separator, UIElement.VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = editor });
            panel.Children.Add(separator);
        }

        private FrameworkElement Wrap(ParameterDescriptor descriptor, bool useContainer)
        {
            var control = descriptor.Control;
            // These selectors and complex editors are never given the reset/menu container.
            bool isSelector = descriptor.Editor is QSelect { Tag: "prime" } or CurveEditor or SatMapListBox or ConstructionEditor or LayerEditorPanel or VariableEditorControl or EditorLabel;
            if (!Compact && useContainer && !isSelector && E.Target is Node)
            {
                control.Margin = E.CONTROL_THICKNESS; var editor = E.CreateEditorContainer(descriptor.Editor, control, descriptor.Property);
                editor.HorizontalAlignment = HorizontalAlignment.Stretch;
                return editor;
            }
            // Controls without a margin of their own get the default control spacing.
            if (control.Margin.Equals(new Thickness())) control.Margin = E.CONTROL_THICKNESS;
            return control;
        }

        private static Panel CreateCustomPanel(ParameterLayoutGroup layout) => layout.Kind switch
        {
            ParameterLayoutKind.Dock => new DockPanel { LastChildFill = true, Margin = new Thickness(22, 4, 16, 4) },
            ParameterLayoutKind.UniformGrid => new UniformGrid { Columns = Math.Max(1, layout.Columns), Margin = new Thickness(22, 4, 16, 4) },
            ParameterLayoutKind.Grid => new Grid { Margin = new Thickness(22, 4, 16, 4) },
            _ => new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 4, 16, 4) },
        };

        private static void PlaceCustom(Panel panel, FrameworkElement element, ParameterLayoutChild slot, ParameterLayoutKind kind)
        {
            if (kind == ParameterLayoutKind.Dock)
            {
                DockPanel.SetDock(element, slot.Dock);
                element.Margin = new Thickness(4);
            }
            if (kind == ParameterLayoutKind.Grid && panel is Grid grid)
            {
                // Rows and columns are added on demand so that every slot fits. For example,
                // column 1 with span 2 needs three columns.
                while (grid.RowDefinitions.Count <= slot.Row)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                while (grid.ColumnDefinitions.Count <= slot.Column + Math.Max(1, slot.ColumnSpan) - 1)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(element, slot.Row); Grid.SetColumn(element, slot.Column);
                // Spans of zero or less are treated as 1.
                Grid.SetRowSpan(element, Math.Max(1, slot.RowSpan)); Grid.SetColumnSpan(element, Math.Max(1, slot.ColumnSpan));
            }
            panel.Children.Add(element);
        }
    }

    private sealed class StandardParameterRenderer(EditorBase owner) : ParameterRenderer(owner)
    {
        protected override bool SupportsCustomLayouts => true;
        protected override bool Compact => false;
    }

    private sealed class OsdParameterRenderer(EditorBase owner) : ParameterRenderer(owner)
    {
        protected override bool Compact => true;
    }
    #endregion

}
