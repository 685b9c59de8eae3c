/*
 * Shows a context menu that hosts a search text box as its first item and lists results from a
 * swappable SearchManager below it. A public entry point calls Show, which stores the item type,
 * search type and manager, empties the query, runs one search and opens the popup. The popup is
 * then placed in the Opened handler from a graph canvas point. Each text change reruns
 * Manager.Search and rebuilds the result items. Those items are tagged "SearchNode" so
 * ClearSearchList can drop them while keeping the box, and results past the configured maximum go
 * under a "more..." submenu. Click, Enter and comma go through Manager.Confirm or AddSelection,
 * non-empty confirm results are raised via ItemSelected, and closing resets the graph, the list
 * and the query.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop.Utilities;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Type, SearchType and Manager are replaced on every Show, so one instance serves every search
/// mode.
/// </summary>
public class SearchBase : ContextMenu
{
	public SearchItemType Type { get; private set; }
	public SearchType SearchType { get; private set; }

	#region Managers

	/// <summary>
	/// Forwards to whichever manager the last Show installed, so the value can change between
	/// openings.
	/// </summary>
	public bool IsMultiSelect => Manager.IsMultiSelect;

	/// <summary>
	/// Last result set from Manager.Search; a null result is replaced by an empty array, and Closed
	/// resets it.
	/// </summary>
	private FoundItem[] results = [];

	/// <summary>
	/// Used only until the first Show replaces it with a mode-specific manager.
	/// </summary>
	public SearchManager Manager { get; private set; } = new NodeSearchManager();

	#endregion

	#region Private Fields

	internal TextBox SearchTextBox;
	/// <summary>
	/// Tagged "TextBox" rather than "SearchNode", so ClearSearchList never removes the search box.
	/// </summary>
	private MenuItem miSearchBoxHolder;
	private MenuItem overflowMenuItem;
	/// <summary>
	/// True once overflowMenuItem has been added to Items for the current result list.
	/// </summary>
	private bool hasOverflow;
	internal GraphControl Graph;
	private bool suppressTextChanged;
	/// <summary>
	/// Fallback target for Enter and comma when no result has been focused, hovered or clicked.
	/// </summary>
	private FoundItem firstSelectableItem;
	private FoundItem selectedItem;
	/// <summary>
	/// Canvas-relative point, converted to screen coordinates only once the popup has opened.
	/// </summary>
	private Point _pendingMousePos;
	internal Point LastPos;
	/// <summary>
	/// Filled lazily by GetNodeBrush, one per listed category.
	/// </summary>
	protected SolidColorBrush BrushPrimitive;
	protected SolidColorBrush BrushLandscape;
	protected SolidColorBrush BrushSurface;
	protected SolidColorBrush BrushModify;
	protected SolidColorBrush BrushSimulate;
	protected SolidColorBrush BrushDerive;
	protected SolidColorBrush BrushColorize;
	protected SolidColorBrush BrushRender;
	protected SolidColorBrush BrushUtility;

	#endregion

	#region Constructor

	public SearchBase(GraphControl graph)
	{
		Graph = graph;
		// The search box style is looked up from this menu's resources.
		SearchTextBox = new TextBox { Text = string.Empty, Style = (Style) FindResource("TextBox-Search") };
		miSearchBoxHolder = new MenuItem { Header = SearchTextBox, Tag = "TextBox" };
		// The overflow item is ready before any result is added, but it only joins Items when the
		// maximum is exceeded.
		ResetOverflow();
		Items.Add(miSearchBoxHolder);
		Loaded += SearchBase_Loaded;
	}

	private void SearchBase_Loaded(object sender, RoutedEventArgs e)
	{
		// Loaded can be raised more than once, so each handler is removed before it is added,
		// leaving exactly one subscription.
		SearchTextBox.TextChanged -= SearchTextBox_TextChanged;
		SearchTextBox.TextChanged += SearchTextBox_TextChanged;
		SearchTextBox.PreviewKeyDown -= SearchTextBox_PreviewKeyDown;
		SearchTextBox.PreviewKeyDown += SearchTextBox_PreviewKeyDown; // intercept Up/Down first
		SearchTextBox.KeyDown -= SearchTextBox_KeyDown;
		SearchTextBox.KeyDown += SearchTextBox_KeyDown;
		PreviewKeyDown -= SearchBase_PreviewKeyDown;
		PreviewKeyDown += SearchBase_PreviewKeyDown;
		Opened -= SearchBase_Opened;
		Opened += SearchBase_Opened;
		Closed -= SearchBase_Closed;
		Closed += SearchBase_Closed;
		// Swallow search box clicks before menu item selection can treat them as item clicks.
		PreviewMouseUp -= SearchBase_PreviewMouseUp;
		PreviewMouseUp += SearchBase_PreviewMouseUp;
	}

	private void SearchBase_PreviewMouseUp(object sender, MouseButtonEventArgs e)
	{
		// The holder item is the source when the box is clicked, so marking the event handled
		// stops it being treated as a chosen result.
		if (ReferenceEquals(e.Source, miSearchBoxHolder))
		{
			e.Handled = true;
		}
	}

	#endregion

	#region Search

	private void Show(Point mousePos, SearchItemType itemType, SearchType searchType, SearchManager manager)
	{
		// Closing first makes the IsOpen = true below raise Opened again, which positions the menu
		// at the new point even if it was already open.
		IsOpen = false;
		Type = itemType;
		SearchType = searchType;
		Manager = manager;
		LastPos = mousePos;
		_pendingMousePos = mousePos;
		// The query is cleared without a refresh and searched once explicitly, so the empty-query
		// results appear without a second search.
		SetSearchText(string.Empty, refresh: false);
		RefreshSearch();
		PlacementTarget = null;
		// With no placement target and AbsolutePoint, the offsets set in SearchBase_Opened are
		// read as screen coordinates.
		Placement = PlacementMode.AbsolutePoint;
		IsOpen = true;
	}

	private SearchContext CreateContext()
	{
		// The same snapshot of graph and modes is passed to Search and to Cancel.
		return new SearchContext { Graph = Graph, ItemType = Type, SearchType = SearchType };
	}

	private void RefreshSearch()
	{
		results = Manager.Search(SearchTextBox.Text, CreateContext()) ?? [];
		PopulateItems(results);
	}

	private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		// Set while SetSearchText assigns text, so a programmatic change does not start a second
		// search.
		if (suppressTextChanged) return;
		RefreshSearch();
	}

	private void SetSearchText(string text, bool refresh)
	{
		// The flag brackets the assignment because setting Text raises TextChanged synchronously.
		suppressTextChanged = true;
		SearchTextBox.Text = text ?? string.Empty;
		// The caret is moved to the end so that further typing appends to the rewritten query.
		SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
		suppressTextChanged = false;
		if (refresh) RefreshSearch();
	}

	#endregion

	#region Populate

	private void ResetOverflow()
	{
		// A new instance is made each time because the old one still holds the previous overflow
		// children; its "SearchNode" tag lets ClearSearchList remove it.
		overflowMenuItem = new MenuItem { Header = "more...", Tag = "SearchNode" };
		hasOverflow = false;
	}

	internal void ClearSearchList()
	{
		// Items to remove are gathered first because removing from Items while enumerating it
		// would break the enumeration. Graph headers carry the same tag and go too.
		var toRemove = new List<MenuItem>(200);
		foreach (var item in Items)
		{
			if (item is MenuItem m && m.Tag?.ToString() == "SearchNode")
				toRemove.Add(m);
		}

		foreach (var mi in toRemove)
		{
			Items.Remove(mi);
		}

		ResetOverflow();
		// Clearing both selections means Enter after a search with no results does nothing.
		firstSelectableItem = null;
		selectedItem = null;
	}

	private void PopulateItems(FoundItem[] found)
	{
		ClearSearchList();
		if (found.Length == 0) return;
		// Portal results get their own pass so graph headers can be placed between them.
		if (Type == SearchItemType.Portals)
		{
			PopulatePortalItems(found);
			return;
		}

		// Only menu items that were actually built are counted, so skipped results do not use up
		// places. With MaximumResults 10 and 12 built items, items 1 to 10 go into the menu and 11
		// and 12 into "more...".
		var iResult = 0;
		foreach (var item in found)
		{
			var menuItem = CreateMenuItem(item);
			if (menuItem != null)
				AddResultItem(menuItem, ++iResult);
		}
	}

	private void PopulatePortalItems(FoundItem[] found)
	{
		var currentGraphIndex = 0;
		var iResult = 0;
		// Headers appear only when there is more than one graph tab and more than one result. A
		// header is added whenever GraphIndex changes, so a graph whose results are not adjacent
		// gets its header again.
		var showGraphHeaders = ProjectSession.Terrain.GraphTabs.Count > 1 && found.Length > 1;
		if (showGraphHeaders) AddGraphHeader(currentGraphIndex);
		foreach (var item in found)
		{
			// Results that are not portals are skipped here.
			if (item is not FoundItemPortal portalItem) continue;
			var node = portalItem.Port.Parent;
			if (showGraphHeaders && node.GraphIndex != currentGraphIndex)
			{
				currentGraphIndex = node.GraphIndex;
				AddGraphHeader(currentGraphIndex);
			}

			var menuItem = CreateMenuItem(item);
			if (menuItem != null) AddResultItem(menuItem, ++iResult);
		}
	}

	private void AddGraphHeader(int graphIndex)
	{
		var tab = ProjectSession.Terrain.GraphTabs.FirstOrDefault(x => x.Index == graphIndex);
		// An index with no matching tab gives no header, and the results that follow still appear.
		if (tab == null) return;
		
		var brush = ElementHelper.GetSwatch(tab.Color);
		// Disabled and without a FoundItem DataContext, so FocusFirstResult, FocusLastResult and
		// the selection fallback all skip it.
		Items.Add(new MenuItem { Header = tab.Name, Foreground = brush, IsEnabled = false, Tag = "SearchNode", Margin = new (-20, 0, 0, 0) });
	}

	private void AddResultItem(MenuItem menuItem, int itemCount)
	{
		// The first built result becomes the fallback even when it ends up in the overflow
		// submenu.
		if (firstSelectableItem == null && menuItem.DataContext is FoundItem first)
			firstSelectableItem = first;
		menuItem.Click += SearchItem_Click;
		menuItem.GotKeyboardFocus += SearchItem_GotKeyboardFocus;
		menuItem.MouseEnter += SearchItem_MouseEnter;
		// itemCount is 1-based, so the item numbered MaximumResults + 1 is the first to overflow.
		if (itemCount > User.Options.Search.MaximumResults)
		{
			if (!hasOverflow)
			{
				Items.Add(overflowMenuItem);
				hasOverflow = true;
			}
			overflowMenuItem.Items.Add(menuItem);
		}
		else
		{
			Items.Add(menuItem);
		}
	}

	private void SearchItem_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		// Focus and hover both update selectedItem, so Enter confirms whichever result was reached
		// last by either means.
		if (sender is MenuItem mi && mi.DataContext is FoundItem item)
			selectedItem = item;
	}

	private void SearchItem_MouseEnter(object sender, MouseEventArgs e)
	{
		if (sender is MenuItem mi && mi.DataContext is FoundItem item)
			selectedItem = item;
	}

	private void SearchItem_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not MenuItem mi || mi.DataContext is not FoundItem item) return;
		selectedItem = item;
		// The current query is passed along, and an empty result raises nothing.
		var result = Manager.Confirm(SearchTextBox.Text, item);
		if (result.Length > 0)
			RaiseItemSelected(result);
	}

	private MenuItem CreateMenuItem(FoundItem item)
	{
		// Presets, macros and portals are chosen by the item's own type; any other item is built
		// by the menu's mode, as an existing-node entry or a new-node entry.
		return item.Type switch
		{
			SearchItemType.Presets => CreatePresetMenuItem(item),
			SearchItemType.Macro => CreateMacroMenuItem(item),
			SearchItemType.Portals => CreatePortalMenuItem(item),
			_ => Type == SearchItemType.ExistingNodes ? CreateExistingNodeMenuItem(item) : CreateNodeMenuItem(item)
		};
	}

	private MenuItem CreateExistingNodeMenuItem(FoundItem item)
	{
		var metadata = item.Metadata;
		// The header shows the item's own name rather than its metadata name.
		var mi = new MenuItem { Header = item.Name };
		if (User.Options.Search.ShowIcons)
		{
			mi.Icon = metadata.FamilyIcon;
			mi.BorderBrush = GetNodeBrush(metadata.Toolbox);
		}
		mi.DataContext = item;
		mi.MinWidth = 230.0;
		mi.Tag = "SearchNode";
		return mi;
	}

	private MenuItem CreatePortalMenuItem(FoundItem item)
	{
		if (item is not FoundItemPortal portalItem) return null;
		// HasFlag(In | Out) is true only when both flags are set, and then no port name is shown.
		// Otherwise the header gains " - " and the port name after the node name.
		var portalLabel = portalItem.Port.Type.HasFlag((PortType.In | PortType.Out)) ? string.Empty : $" - {portalItem.Port.Name}";
		var parentNode = portalItem.Port.Parent;
		var mi = new MenuItem { Header = $"{parentNode.Name} {portalLabel}" };
		mi.DataContext = item;
		mi.MinWidth = 230.0;
		if (User.Options.Search.ShowIcons)
		{
			mi.Icon = parentNode.Metadata.FamilyIcon;
			mi.BorderBrush = GetNodeBrush(parentNode.Metadata.Toolbox);
		}
		mi.Tag = "SearchNode";
		return mi;
	}

	private MenuItem CreatePresetMenuItem(FoundItem item)
	{
		// A preset whose applicable type is not registered gives null, and PopulateItems neither
		// adds nor counts it.
		if (!PluginRegistry.Metadata.ContainsKey(item.Preset.ApplicableType)) return null;
		var applicableMetadata = PluginRegistry.Metadata[item.Preset.ApplicableType];
		var panel = new DockPanel();
		var nameBlock = new TextBlock { FontSize = 12.0, Text = item.Name, Foreground = FindResource("Label-Emphasis") as Brush };
		var nodeTypeBlock = new TextBlock
		{
			FontSize = 10.0,
			Text = applicableMetadata.Name,
			Foreground = FindResource("Accent-Muted-Teal") as Brush,
			TextAlignment = TextAlignment.Right,
			Margin = new Thickness(0, 1, 0, 0)
		};
		var shortcodeBlock = new TextBlock
		{
			FontSize = 10.0,
			Text = item.Shortcode ?? "⁋".PadLeft(3),
			Foreground = Brushes.SlateGray,
			Opacity = 0.6,
			FontFamily = FindResource("Font-Monospace") as FontFamily,
			TextAlignment = TextAlignment.Right,
			Margin = new Thickness(4, 2, -8, 0)
		};
		// Right-docked children take the rightmost free slot in the order they are added, so the
		// shortcode sits at the far right and the type to its left. The name, added last, fills
		// what remains.
		panel.Children.Add(shortcodeBlock);
		DockPanel.SetDock(shortcodeBlock, Dock.Right);
		panel.Children.Add(nodeTypeBlock);
		DockPanel.SetDock(nodeTypeBlock, Dock.Right);
		panel.Children.Add(nameBlock);
		var mi = new MenuItem { Header = panel };
		if (User.Options.Search.ShowIcons)
		{
			mi.Icon = applicableMetadata.FamilyIcon;
			mi.BorderBrush = GetNodeBrush(applicableMetadata.Toolbox);
		}
		mi.DataContext = item;
		mi.MinWidth = 230.0;
		mi.Tag = "SearchNode";
		return mi;
	}

	private MenuItem CreateNodeMenuItem(FoundItem item)
	{
		var metadata = item.Metadata;
		var panel = new DockPanel();
		var nameBlock = new TextBlock { FontSize = 12.0, Text = metadata.Instance.Name, Foreground = FindResource("Label-Emphasis") as Brush };
		var familyBlock = new TextBlock
		{
			FontSize = 10.0,
			Text = metadata.Family,
			Foreground = FindResource("Label-Search-Family") as Brush,
			TextAlignment = TextAlignment.Right,
			Margin = new Thickness(0, 1, 0, 0)
		};
		// Opacity 0 hides the family name but keeps its width, so the name column lines up whether
		// it is shown or not.
		familyBlock.Opacity = User.Options.Search.ShowFamilyName ? 1.0 : 0.0;
		if (metadata.ShortCode != null)
		{
			// Short codes are left-padded to three characters so the right-aligned monospace
			// column lines up; "Er" becomes " Er", and longer codes stay as they are.
			var shortcode = metadata.ShortCode.Length < 3
				? metadata.ShortCode.PadLeft(3)
				: metadata.ShortCode;
			var shortcodeBlock = new TextBlock
			{
				FontSize = 10.0,
				Text = shortcode,
				Foreground = Brushes.SlateGray,
				Opacity = 0.6,
				FontFamily = FindResource("Font-Monospace") as FontFamily,
				TextAlignment = TextAlignment.Right,
				Margin = new Thickness(4, 2, -8, 0)
			};
			// Without a shortcode no block is added, and the family block takes the rightmost
			// slot.
			panel.Children.Add(shortcodeBlock);
			DockPanel.SetDock(shortcodeBlock, Dock.Right);
		}
		panel.Children.Add(familyBlock);
		DockPanel.SetDock(familyBlock, Dock.Right);
		panel.Children.Add(nameBlock);
		{
			var mi = new MenuItem
			{
				Header = panel,
				MinWidth = 230.0,
				DataContext = item,
				Tag = "SearchNode",
				ToolTip = metadata.Description
			};
			mi.MinWidth = 230.0;
			if (User.Options.Search.ShowIcons)
			{
				mi.Icon = metadata.FamilyIcon;
				mi.BorderBrush = GetNodeBrush(metadata.Toolbox);
			}
			mi.DataContext = item;
			mi.Tag = "SearchNode";
			return mi;
		}
	}

	private MenuItem CreateMacroMenuItem(FoundItem item)
	{
		var metadata = item.Metadata;
		// The macro is looked up by the item's ExtraData key.
		var macro = PluginRegistry.Macros[item.ExtraData];
		var panel = new DockPanel();
		var nameBlock = new TextBlock { FontSize = 12.0, Text = macro.Name, Foreground = FindResource("Label-Emphasis") as Brush };
		var authorBlock = new TextBlock
		{
			FontSize = 10.0,
			Text = macro.Author,
			Foreground = FindResource("Label-Search-Family") as Brush,
			TextAlignment = TextAlignment.Right,
			Margin = new Thickness(0, 1, 0, 0)
		};
		// The author fills the family column and follows the same ShowFamilyName option.
		authorBlock.Opacity = User.Options.Search.ShowFamilyName ? 1.0 : 0.0;
		panel.Children.Add(authorBlock);
		DockPanel.SetDock(authorBlock, Dock.Right);
		panel.Children.Add(nameBlock);
		{
			var mi = new MenuItem { Header = panel, MinWidth = 230.0, DataContext = item, Tag = "SearchNode", ToolTip = metadata.Description };
			mi.MinWidth = 230.0;
			if (User.Options.Search.ShowIcons)
			{
				mi.Icon = metadata.FamilyIcon;
				mi.BorderBrush = GetNodeBrush(metadata.Toolbox);
			}
			mi.DataContext = item;
			mi.Tag = "SearchNode";
			return mi;
		}
	}

	#endregion

	#region Keyboard nav helpers

	private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.Escape:
				// The manager is told about the cancel before the menu closes, and keyboard focus
				// goes back to the graph.
				Manager.Cancel(CreateContext());
				IsOpen = false;
				Keyboard.Focus(Graph);
				Graph.Focus();
				e.Handled = true;
				break;
			case Key.Enter:
				// Enter confirms the focused, hovered or clicked result, or else the first result.
				// With no results it returns unhandled.
				var toConfirm = selectedItem ?? firstSelectableItem;
				if (toConfirm == null) return;
				var result = Manager.Confirm(SearchTextBox.Text, toConfirm);
				if (result.Length > 0) RaiseItemSelected(result);
				e.Handled = true;
				break;
			case Key.OemComma:
				var current = selectedItem ?? firstSelectableItem;
				if (current == null) return;
				var query = SearchTextBox.Text;
				// When a comma already sits after the caret the key is left unhandled and the
				// comma is typed normally. With "a,b" and the caret at 0, the last comma is at
				// index 1, which is greater than 0, so it returns.
				if (query.Contains(',') && query.LastIndexOf(',') > SearchTextBox.CaretIndex) return;

				// The manager rewrites the query to take in the current result, and the new text
				// is searched once.
				SetSearchText(Manager.AddSelection(query, current), refresh: true);
				e.Handled = true;
				break;
		}
	}

	private void SearchBase_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// A letter pressed while focus is on a result moves focus back to the search box.
		if (e.Key >= Key.A && e.Key <= Key.Z) SearchTextBox.Focus();
		switch (e.Key)
		{
			// These keys return focus to the box except when the overflow item has focus, so they
			// still act on that submenu there.
			case Key.Back or Key.Escape when overflowMenuItem is { IsFocused: false }:
			case Key.Left or Key.Right when overflowMenuItem is { IsFocused: false }:
				SearchTextBox.Focus();
				break;
		}
	}

	private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			// Handled so the caret does not move; Down goes to the first result and Up to the
			// last, making the list easy to reach from either end.
			case Key.Down:
				FocusFirstResult();
				e.Handled = true;
				break;
			case Key.Up:
				FocusLastResult();
				e.Handled = true;
				break;
		}
	}

	private void FocusFirstResult()
	{
		foreach (var item in Items)
		{
			// Headers, the box holder and the "more..." item are skipped because they are disabled
			// or have no FoundItem DataContext; results inside the overflow submenu are not in
			// Items.
			if (item is MenuItem mi && mi.IsEnabled && mi.DataContext is FoundItem)
			{
				mi.Focus();
				return;
			}
		}
	}

	private void FocusLastResult()
	{
		for (var i = Items.Count - 1; i >= 0; i--)
		{
			if (Items[i] is MenuItem mi && mi.IsEnabled && mi.DataContext is FoundItem)
			{
				mi.Focus();
				return;
			}
		}
	}

	private void SearchBase_Opened(object sender, RoutedEventArgs e)
	{
		// The canvas point becomes physical screen pixels, and TransformFromDevice turns those
		// into device-independent units, which the offsets use. At 150% scaling, pixel 300 becomes
		// 200.
		var pos = Graph.GraphCanvas.PointToScreen(_pendingMousePos);
		PresentationSource source = PresentationSource.FromVisual(Graph.GraphCanvas);
		// Without a presentation source the pixel values are used unchanged.
		if (source?.CompositionTarget != null)
			pos = source.CompositionTarget.TransformFromDevice.Transform(pos);
		HorizontalOffset = pos.X;
		VerticalOffset = pos.Y;
		SearchTextBox.Focus();
	}

	private void SearchBase_Closed(object sender, RoutedEventArgs e)
	{
		// Replace mode and connection references on the graph are reset whether the menu closed by
		// confirming or by cancelling.
		Graph.IsReplaceMode = false;
		ClearSearchList();
		Graph.ClearConnectionReferences();
		// Emptied without refresh so closing does not start a search.
		SetSearchText(string.Empty, refresh: false);
		results = [];
	}

	#endregion

	#region Events

	public delegate void ItemSelectedHandler(FoundItem[] item);
	public event ItemSelectedHandler ItemSelected;
	/// <summary>
	/// params allows raising a single item without building an array.
	/// </summary>
	protected internal virtual void RaiseItemSelected(params FoundItem[] item)
	{
		ItemSelected?.Invoke(item);
	}

	#endregion

	#region Methods (Public)

	public void SearchPortals(Point pos)
	{
		// Each entry point gives Show a new manager instance, so no manager state carries over
		// between openings.
		Show(pos, SearchItemType.Portals, SearchType.Portals, new PortalSearchManager());
	}

	public void SearchExistingNodes(Point pos)
	{
		Show(pos, SearchItemType.ExistingNodes, SearchType.NodeSearch, new ExistingNodeSearchManager());
	}

	public void NavigateExistingNodes(Point pos)
	{
		Show(pos, SearchItemType.ExistingNodes, SearchType.Navigate, new ExistingNodeSearchManager());
	}

	/// <summary>
	/// Uses the current mouse position relative to that canvas.
	/// </summary>
	public void SearchNodes() => SearchNodes(Mouse.GetPosition(O.Graph.GraphCanvas), SearchType.NodeSearch);

	public void SearchNodes(Point pos) => SearchNodes(pos, SearchType.NodeSearch);

	public void SearchNodes(Point pos, SearchType type)
	{
		Show(pos, SearchItemType.Nodes, type, new NodeSearchManager());
	}

	#endregion

	#region Methods (Non-Public)

	/// <summary>
	/// Each listed category brush is looked up once and cached; categories not listed are looked
	/// up under their own key each time.
	/// </summary>
	protected internal SolidColorBrush GetNodeBrush(NodeCategory category)
	{
		// A resource that is not a SolidColorBrush gives null through as, and ??= then repeats the
		// lookup on later calls.
		return category switch
		{
			NodeCategory.Primitive => BrushPrimitive ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			NodeCategory.Landscape => BrushLandscape ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			NodeCategory.Surface => BrushSurface ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			NodeCategory.Modify => BrushModify ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			NodeCategory.Simulate => BrushSimulate ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			NodeCategory.Derive => BrushDerive ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			NodeCategory.Colorize => BrushColorize ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			NodeCategory.Render => BrushRender ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			NodeCategory.Utility => BrushUtility ??= FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush,
			_ => FindResource($"Swatch-Toolbox-{category}") as SolidColorBrush
		};
	}

	#endregion
}
