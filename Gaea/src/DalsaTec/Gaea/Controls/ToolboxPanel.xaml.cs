/*
 * Fills a scroll viewer with buttons that create nodes, one per visible node. With
 * User.Options.Toolbox.Categorized, each visible category gets a UniformGrid inside an Expander;
 * otherwise all buttons go into one grid. Rebuild recreates the shared context menu and refills
 * _panelRoot. It runs on the first Loaded, from the option toggles in the menu, and on
 * SharedOptionsChanged once initialized. Grid columns allow about 80 px each, clamped to 1–6, both
 * when grids are created and on every resize. Unloading detaches the options event and resets
 * _isInitialized, so the next load rebuilds.
 */
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

public partial class ToolboxPanel : ToolboxBase {
	/// <summary>
	/// One menu instance is assigned to the scroll viewer and to every expander, grid and button.
	/// RecreateContextMenu edits it in place, so all of them stay in step.
	/// </summary>
	private readonly ContextMenu _toolboxContextMenu = new ContextMenu();
	/// <summary>
	/// Reused across rebuilds: its children are cleared and refilled instead of the panel being
	/// replaced.
	/// </summary>
	private readonly StackPanel _panelRoot = new StackPanel();
	private bool _isInitialized;
	/// <summary>
	/// Created lazily the first time a new or updated node is shown, then reused for later buttons.
	/// </summary>
	private Brush newBrush, updatedBrush;

	public ToolboxPanel()
	{
		InitializeComponent();

		Loaded += ToolboxPanel_Loaded;
		Loaded += Toolbox_Loaded;
		Unloaded += Toolbox_Unloaded;
		SizeChanged += ToolboxPanel_SizeChanged;
	}

	private void ToolboxPanel_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// At 500 px, 500/80 = 6.25 truncates to 6. At 50 px, 0 clamps to 1, and at 1000 px, 12
		// clamps to 6. Dispatcher processing stays suspended until the using ends.
		int columns = Math.Clamp((int)(ScrollViewer.ActualWidth / 80d), 1, 6);
		using (Dispatcher.DisableProcessing()) {
			foreach (var panel in EnumeratePanelGrids()) {
				if (panel.Columns != columns) {
					panel.Columns = columns;
				}
			}
		}
	}

	internal void LoadToolbox()
	{
		Rebuild();
	}

	internal void Rebuild()
	{
		Log.Debug("Generate Panel Toolbox");
		// The menu is rebuilt first so its option checks match the current settings. The early
		// return in the categorized branch still ends the suspension through the using.
		RecreateContextMenu();

		using (Dispatcher.DisableProcessing()) {
			ScrollViewer.Content = _panelRoot;
			ScrollViewer.ContextMenu = _toolboxContextMenu;
			_panelRoot.Children.Clear();

			if (User.Options.Toolbox.Categorized) {
				GenerateCategorizedPanelToolbox();
				return;
			}

			GenerateFlatPanelToolbox();
		}
	}

	private void ToolboxPanel_Loaded(object sender, RoutedEventArgs e)
	{
		// Loaded can fire more than once; the build runs on the first load and again after each
		// unload, so options changed while unloaded are applied.
		if (_isInitialized)
			return;
		_isInitialized = true;
		Rebuild();
	}

	private void GenerateCategorizedPanelToolbox() {
		// FindResource throws if the style key cannot be found.
		Style expanderStyle = (Style)FindResource("Expander-Toolbox");
		foreach (var categoryItem in Categories) {
			if (!IsCategoryVisible(categoryItem))
				continue;
			UniformGrid panel = CreateNodePanelGrid();
			AddCategoryButtonsToPanel(panel, categoryItem);
			// Each category opens expanded, and its header is the category's ToString text.
			Expander expander = new Expander {
				Header = categoryItem.ToString(),
				Margin = new Thickness(0, 5, 0, 5),
				IsExpanded = true,
				Style = expanderStyle,
				ContextMenu = _toolboxContextMenu,
				Content = panel
			};
			_panelRoot.Children.Add(expander);
		}
	}

	private void GenerateFlatPanelToolbox() {
		// All visible categories share one grid, so buttons follow each other in category order
		// without headers.
		UniformGrid panel = CreateNodePanelGrid();
		foreach (var categoryItem in Categories) {
			if (!IsCategoryVisible(categoryItem))
				continue;
			AddCategoryButtonsToPanel(panel, categoryItem);
		}

		_panelRoot.Children.Add(panel);
	}

	private UniformGrid CreateNodePanelGrid()
	{
		// Uses the same width rule as the resize handler. Before the first layout ActualWidth is
		// 0, which gives one column until a size change.
		return new UniformGrid {
			Columns = Math.Clamp((int)(ScrollViewer.ActualWidth / 80d), 1, 6),
			ContextMenu = _toolboxContextMenu
		};
	}

	private void AddCategoryButtonsToPanel(UniformGrid panel, NodeCategory category)
	{
		// The as cast leaves swatch null when the resource is not a SolidColorBrush.
		Brush? swatch = FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush;
		foreach (var (key, metadata) in GetVisibleNodes(category, null)) {
			panel.Children.Add(CreatePanelNodeButton(key, metadata, swatch));
		}
	}

	private Button CreatePanelNodeButton(string key, NodeMetadata metadata, Brush? foreground)
	{
		Button button = new Button {
			Content = metadata.Instance.Name,
			ToolTip = metadata.Description,
			Foreground = foreground,
			Tag = key,
			Margin = User.Options.Toolbox.Compact ? new Thickness(1) : new Thickness(2),
			Padding = User.Options.Toolbox.Compact ? new Thickness(4, 2, 4, 2) : new Thickness(6),
			FontSize = 10,
			HorizontalContentAlignment = User.Options.Toolbox.LeftAlignLabels ? HorizontalAlignment.Left : HorizontalAlignment.Center,
			Style = (Style)FindResource("Button-Subtle"),
			ContextMenu = _toolboxContextMenu
		};

		// Newness colours override the category swatch only when the feature flag is on. Any other
		// newness value keeps the swatch.
		if (Features.ToolboxShowNewness && metadata.Newness != NewNodeType.None) {
			newBrush ??= WPF.GetBrush(BrushName.Yellow, BrushSet.Strong);
			updatedBrush ??= WPF.GetBrush(BrushName.Bright, BrushSet.Strong);
			button.Foreground = metadata.Newness switch {
				NewNodeType.New => newBrush,
				NewNodeType.Updated => updatedBrush,
				_ => button.Foreground
			};
		}

		ApplyUsageVisuals(button, metadata, 0.75);
		AttachNodeDragHandlers(button);
		// The closure captures this button's key, so each click creates its own node type.
		button.Click += (_, _) => CreateNodeOnCanvas(key);
		return button;
	}

	private void RecreateContextMenu()
	{
		// Items are cleared because the menu object is reused. Expand and collapse entries exist
		// only in categorized mode, since the flat layout has no expanders.
		_toolboxContextMenu.Items.Clear();

		if (User.Options.Toolbox.Categorized) {
			var expandAll = new MenuItem { Header = "Expand All" };
			expandAll.Click += (_, _) => SetAllPanelExpandersExpanded(true);
			var collapseAll = new MenuItem { Header = "Collapse All" };
			collapseAll.Click += (_, _) => SetAllPanelExpandersExpanded(false);

			_toolboxContextMenu.Items.Add(expandAll);
			_toolboxContextMenu.Items.Add(collapseAll);
			_toolboxContextMenu.Items.Add(new Separator());
		}

		AddDisabledContextHeader(_toolboxContextMenu, "Options");
		// Each option gets a setter for its user setting and Rebuild as its callback.
		AddBooleanOptionContextItem(
			_toolboxContextMenu,
			"Compact Mode",
			User.Options.Toolbox.Compact,
			value => User.Options.Toolbox.Compact = value,
			Rebuild);
		AddBooleanOptionContextItem(
			_toolboxContextMenu,
			"Categorized",
			User.Options.Toolbox.Categorized,
			value => User.Options.Toolbox.Categorized = value,
			Rebuild);
		AddBooleanOptionContextItem(
			_toolboxContextMenu,
			"Align Left",
			User.Options.Toolbox.LeftAlignLabels,
			value => User.Options.Toolbox.LeftAlignLabels= value,
			Rebuild);
		_toolboxContextMenu.Items.Add(new Separator());
		AddHighUseContextItems(_toolboxContextMenu);
	}

	private void SetAllPanelExpandersExpanded(bool isExpanded)
	{
		// Only direct Expander children are touched; in flat mode there are none.
		foreach (Expander expander in _panelRoot.Children.OfType<Expander>()) {
			expander.IsExpanded = isExpanded;
		}
	}

	private IEnumerable<UniformGrid> EnumeratePanelGrids()
	{
		// Yields the grid inside each expander, or a grid placed directly in the root. Other
		// children are skipped.
		foreach (UIElement child in _panelRoot.Children) {
			if ( child is Expander expander ) {
				if ( expander.Content is UniformGrid expanderGrid )
					yield return expanderGrid;
				continue;
			}

			if ( child is UniformGrid grid )
				yield return grid;
		}
	}

	private void Toolbox_Loaded(object sender, RoutedEventArgs e)
	{
		// Removing before adding keeps exactly one subscription even if Loaded fires repeatedly.
		SharedOptionsChanged -= Toolbox_SharedOptionsChanged;
		SharedOptionsChanged += Toolbox_SharedOptionsChanged;
	}

	private void Toolbox_Unloaded(object sender, RoutedEventArgs e)
	{
		SharedOptionsChanged -= Toolbox_SharedOptionsChanged;
		_isInitialized = false;
	}

	private void Toolbox_SharedOptionsChanged(object? sender, EventArgs e)
	{
		// Before the first Loaded build the flag is false, so the event cannot build ahead of it.
		if (_isInitialized) {
			Rebuild();
		}
	}
}
