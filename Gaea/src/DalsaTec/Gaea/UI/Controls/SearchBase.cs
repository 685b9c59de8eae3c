/*
 * Runs a WPF context menu whose first item holds a search text box, with result rows whose headers
 * are FoundItem objects below it. Each public entry point closes the menu, sets the item kind and
 * search kind, installs a new search manager bound back to this menu, records the point, and
 * reopens the menu there through Show. Typing is passed to Manager.Search, and Enter, Escape and
 * comma are passed to the manager's key actions. Event handlers are wired on Loaded. Closing the
 * menu turns off the graph's replace mode, removes result rows, clears the graph's connection
 * references and empties the text.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Controls;

public class SearchBase : ContextMenu
{
     internal TextBox SearchTextBox;
     /// <summary>
     /// Set back to false whenever ClearSearchList or ResetValues runs.
     /// </summary>
     internal bool HasOverflow;
     /// <summary>
     /// The "More..." item; ClearSearchList empties its child items but keeps the item itself.
     /// </summary>
     internal MenuItem? OverflowMenuItem;
     internal GraphControl Graph;

     /// <summary>
     /// This default manager has no Base set; every entry point below replaces it with a new
     /// manager whose Base is this menu.
     /// </summary>
     private SearchManager manager = new NodeSearchManager();
     private SearchItemType type;
     private SearchType searchType;
     public SearchManager Manager {
         get => manager;
         set => manager = value; }
     public SearchItemType Type {
         get => type;
         set => type = value; }
     public SearchType SearchType {
         get => searchType;
         set => searchType = value; }

     /// <summary>
     /// Reads the current manager, so the value can change each time an entry point swaps the
     /// manager.
     /// </summary>
     public bool IsMultiSelect => Manager.IsMultiSelect;

     /// <summary>
     /// Filled lazily by GetNodeBrush, one field per category that it caches.
     /// </summary>
     protected SolidColorBrush? BrushPrimitive;
     protected SolidColorBrush? BrushLandscape;
     protected SolidColorBrush? BrushSurface;
     protected SolidColorBrush? BrushModify;
     protected SolidColorBrush? BrushSimulate;
     protected SolidColorBrush? BrushDerive;
     protected SolidColorBrush? BrushColorize;
     protected SolidColorBrush? BrushRender;
     protected SolidColorBrush? BrushUtility;
     /// <summary>
     /// Always item 0 of the menu; StaysOpenOnClick keeps the menu open when this item is clicked.
     /// </summary>
     protected MenuItem miSearchBoxHolder;
     public SearchBase(GraphControl _graph)
     {
         Graph = _graph;
         
         SearchTextBox = new TextBox();
         SearchTextBox.Text = string.Empty;
         // If no resource has this key, TryFindResource returns null and the text box keeps its
         // default style.
         SearchTextBox.Style = (Style)TryFindResource("SearchTextboxStyle");
             
         // Handlers are attached in the Loaded handler rather than here.
         Loaded += SearchBase_Loaded;
         OverflowMenuItem = new MenuItem() { Header = "More..." };
         
         miSearchBoxHolder = new MenuItem() { Header = SearchTextBox, StaysOpenOnClick = true };

         // Key handling assumes this layout: index 0 is the search box and result rows start at
         // index 1.
         Items.Add(miSearchBoxHolder);
         SearchTextBox.Focus();
     }
     private void SearchBase_Loaded(object sender, RoutedEventArgs e)
     {
            // Each handler is removed before it is added so that a repeated Loaded event does not
            // attach it twice.
            SearchTextBox.TextChanged -= SearchTextBox_TextChanged;
            SearchTextBox.TextChanged += SearchTextBox_TextChanged;
            SearchTextBox.PreviewKeyDown -= SearchTextBox_PreviewKeyDown;
            SearchTextBox.PreviewKeyDown += SearchTextBox_PreviewKeyDown;
            SearchTextBox.KeyDown -= SearchTextBox_KeyDown;
            SearchTextBox.KeyDown += SearchTextBox_KeyDown;
            PreviewKeyDown -= SearchBase_PreviewKeyDown;
            PreviewKeyDown += SearchBase_PreviewKeyDown;
            Opened -= SearchBase_Opened;
            Opened += SearchBase_Opened;
            Closed -= SearchBase_Closed;
            Closed += SearchBase_Closed;
            PreviewMouseUp += SearchBase_PreviewMouseUp;
            // With RelativePoint, the offsets set in Show place the menu's top-left corner at that
            // point relative to the graph canvas.
            Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
            PlacementTarget = Graph.GraphCanvas;
     }
     private void SearchBase_PreviewMouseUp(object sender, MouseButtonEventArgs e)
     {
            // A mouse-up on the box holder itself is marked handled, so clicking around the text
            // box is not treated as choosing a menu item.
            if (e.OriginalSource == miSearchBoxHolder)
                e.Handled = true;
     }
     private void Show(Point mousePos)
     {
         // The manager runs an empty-text search before the menu opens.
         Manager.Search(string.Empty);
         HorizontalOffset = mousePos.X;
         VerticalOffset = mousePos.Y;
         IsOpen = true;
     }
     private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
     {
         Manager.Search(SearchTextBox.Text);
     }
     private void ResetValues()
     {
         OverflowMenuItem = new MenuItem() { Header = "More..."};
         HasOverflow = false;
     }
     /// <summary>
     /// Returns the brush stored under key "SearchMenuCategory" plus the category name, e.g.
     /// Surface gives "SearchMenuCategorySurface". A found brush is cached in that category's
     /// field; a failed lookup leaves the field null, so the lookup is tried again on the next
     /// call. The null-forgiving operator only silences the compiler, so callers can still receive
     /// null.
     /// </summary>
     protected internal SolidColorBrush GetNodeBrush(NodeCategory category)
     {
         switch (category)
         {
             case NodeCategory.Primitive:
                 if (BrushPrimitive != null)
                     return BrushPrimitive;
                 
                 // The key is built from the enum constant, which gives the same key as using
                 // category.
                 return (BrushPrimitive = this.TryFindResource($"SearchMenuCategory{NodeCategory.Primitive}") as SolidColorBrush)!;
             case NodeCategory.Landscape:
                 if (BrushLandscape != null)
                     return BrushLandscape;

                 return (BrushLandscape = this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
             case NodeCategory.Surface:
                 if (BrushSurface != null)
                     return BrushSurface;

                 return (BrushSurface = this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
             case NodeCategory.Modify:
                 if (BrushModify != null)
                     return BrushModify;

                 return (BrushModify = this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
             case NodeCategory.Simulate:
                 if (BrushSimulate != null)
                     return BrushSimulate;

                 return (BrushSimulate = this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
             case NodeCategory.Derive:
                 if (BrushDerive != null)
                     return BrushDerive;

                 return (BrushDerive = this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
             case NodeCategory.Colorize:
                 if (BrushColorize != null)
                     return BrushColorize;

                 return (BrushColorize = this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
             case NodeCategory.Render:
                 if (BrushRender != null)
                     return BrushRender;

                 return (BrushRender = this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
             case NodeCategory.Utility:
                 if (BrushUtility != null)
                     return BrushUtility;

                 return (BrushUtility = this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
             // Unlisted categories are looked up under their own key each time and are not cached.
             default:
                 return (this.TryFindResource($"SearchMenuCategory{category}") as SolidColorBrush)!;
         }

     }
     /// <summary>
     /// Result rows are recognised by the runtime type name of their header being exactly
     /// "FoundItem". They are gathered first and removed afterwards because removing from Items
     /// while enumerating it would break the enumeration.
     /// </summary>
     internal void ClearSearchList()
     {
        var itemsToHide = new List<MenuItem>(30);
        
        foreach (var item in Items)
        {
            if (item is not MenuItem mi)
                continue;
            if (mi.Header == null)
                continue;
            if (mi.Header.GetType().Name == "FoundItem")
                itemsToHide.Add(mi);
        }
        
        OverflowMenuItem?.Items.Clear();
        HasOverflow = false;

        if (itemsToHide.Count <= 0)
            return;
        
        foreach (var item in itemsToHide)
        {
            Items.Remove(item);
        }
    }
    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:

                // Enter acts only when there is at least one result row. It always takes item 1, the
                // row just below the search box, as the chosen result.
                if(Items.Count < 2)
                    return;
                
                var miFirst = Items.GetItemAt(1) as MenuItem;
                var find = miFirst?.Header as FoundItem;

                if (find == null)
                    return; 
                    
                // Passes the current text together with the first result row.
                Manager.EnterKeyAction(SearchTextBox.Text, find);
                break;
            case Key.Escape:
                Manager.EscapeKeyAction();
                break;
            // If the text already holds a comma after the caret, the key is left alone and types a
            // comma normally. For "abc,def" with caret 2, IndexOf gives 3 > 2, so a comma is
            // typed; with caret 5 the manager's comma action runs and the key is marked handled,
            // so no comma is inserted.
            case Key.OemComma:
                if (SearchTextBox.Text.Contains(','))
                {
                    if (SearchTextBox.Text.IndexOf(',') > SearchTextBox.CaretIndex)
                        break;
                }

                Manager.CommaKeyAction(SearchTextBox.Text, null);
                e.Handled = true;
                
                    break;
        }
    }
    /// <summary>
    /// Runs on the menu before the text box's own key handlers, so it sees keys pressed while a row
    /// has focus.
    /// </summary>
    private void SearchBase_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // in case someone wants a direct type in..
        switch (e.Key)
        {
            // Any letter key moves focus back to the search box so the letter lands in the query.
            case >= Key.A and <= Key.Z:
                SearchTextBox.Focus();
                break;
        }
        
        switch (e.Key)
        {
            case Key.Tab:
            case Key.Escape:
            case Key.Left:
            case Key.Right:
                // Nothing happens here when there is no overflow item; when the overflow item has
                // focus, focus stays on it.
                if(OverflowMenuItem is not null)
                {
                    if (!OverflowMenuItem.IsFocused) 
                        SearchTextBox.Focus();
                }

                break;
        }
    }
    private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Down moves focus out of the text box into the list: to item 0 if it is highlighted,
            // otherwise to the first result. With no result rows it does nothing.
            case Key.Down:
            {
                if (Items.Count < 2)
                    break;

                if (((MenuItem)Items.GetItemAt(0)).IsHighlighted)
                    ((MenuItem)Items.GetItemAt(0))?.Focus();
                else
                    (Items.GetItemAt(1) as MenuItem)?.Focus();

                break;
            }
            // With more than six items, that is the box plus at least six rows, Up jumps straight
            // to the last item; with fewer, Up keeps its default behaviour.
            case Key.Up:
            {
                if (Items.Count > 6)
                    (Items.GetItemAt(Items.Count - 1) as MenuItem)?.Focus();
                break;
            }
        }
    }
    private void SearchBase_Opened(object sender, RoutedEventArgs e)
    {
        SearchTextBox.Focus();
    }
    private void SearchBase_Closed(object sender, RoutedEventArgs e)
    {
        Graph.IsReplaceMode = false;
        ClearSearchList();
        Graph.ClearConnectionReferences();
        SearchTextBox.Text = "";
    }
    public delegate void ItemSelectedHandler(FoundItem[] item);

    public event ItemSelectedHandler? ItemSelected;
    /// <summary>
    /// The params array lets callers pass one item or several; the event is raised only if a
    /// handler is attached.
    /// </summary>
    protected internal virtual void RaiseItemSelected(params FoundItem[] item)
    {
        ItemSelected?.Invoke(item);
    }
    /// <summary>
    /// The point given to the most recent entry point.
    /// </summary>
    internal Point LastPos;
    public void SearchPortals(Point pos)
    {
        // Closing first means a menu that is already open is reopened at the new point with the
        // new manager.
        IsOpen = false;
        Type = SearchItemType.Portal;
        SearchType = SearchType.PortalSearch;
        Manager = new PortalSearchManager { Base = this };
        LastPos = pos;
        Show(pos);
    }

    public void SearchExistingNodes(Point pos)
    {
        IsOpen = false;
        Type = SearchItemType.ExistingNode;
        SearchType = SearchType.ExistingNodeSearch;
        Manager = new ExistingNodeSearchManager { Base = this };
        LastPos = pos;
        Show(pos);
    }
    
    /// <summary>
    /// Uses the same manager as SearchExistingNodes and differs only in SearchType.
    /// </summary>
    public void NavigateExistingNodes(Point pos)
    {
        IsOpen = false;
        Type = SearchItemType.ExistingNode;
        SearchType = SearchType.NavigateSearch;
        Manager = new ExistingNodeSearchManager { Base = this };
        LastPos = pos;
        Show(pos);
    }

    /// <summary>
    /// The caller can choose the search kind; the item kind is always AddNode.
    /// </summary>
    public void SearchNodes(Point pos, SearchType type = SearchType.NodeSearch)
    {
        IsOpen = false;
        SearchType = type;
        Type = SearchItemType.AddNode;
        LastPos = pos;
        Manager = new NodeSearchManager { Base = this };
        Show(pos);
    }

}
