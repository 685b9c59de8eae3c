/*
 * Shows each graph tab's groups, nodes and notes as a tree, rebuilt from the graph's current
 * elements, and marks items against a chosen filter. Event subscriptions are added on Loaded and
 * removed on Unloaded, guarded by a flag. Graph changes restart a one-shot timer so that a burst
 * of edits causes a single rebuild. Add, remove and lock events update one node item in place,
 * while underlay events rebuild the whole tree. Each rebuild walks the tabs in order: groups
 * first, then ungrouped nodes, then ungrouped notes, sharing one id set so no item is listed
 * twice. The lock and underlay buttons either set that state from the selected node or pan to and
 * select the node that already holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Humanizer;
using DalsaTec.Gaea.Options;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Timer = System.Timers.Timer;
using Group = DalsaTec.Gaea.Engine.Fx.Group;

namespace DalsaTec.Gaea.Areas;

/// <summary>
/// Interaction logic for ExplorerArea.xaml
/// </summary>
public partial class ExplorerArea : Area
{

  /// <summary>
  /// Fires 300 ms after Start and only once per Start. RefreshDataView restarts it, so a burst of
  /// edits produces one rebuild 300 ms after the last edit. Elapsed runs off the UI thread, which
  /// is why its handler goes through the Dispatcher.
  /// </summary>
  private readonly Timer refreshDataViewTimer = new(300) { AutoReset = false };
  private readonly NodeTreeFilter _filter;
  /// <summary>
  /// Loaded and Unloaded can each occur more than once. This flag keeps the handlers from being
  /// subscribed twice or removed when they were never added.
  /// </summary>
  private bool eventsAttached;

  internal FilterCriteria FilterCriteria { get; set; }

  /// <summary>
  /// Holds every node item made since the last rebuild. The filter reads it, and NodeModified looks
  /// items up in it by id.
  /// </summary>
  internal List<TVINode> TreeNodes = [];
  internal List<TVIGraph> TreeGraphs = [];

  public ExplorerArea()
  {
    InitializeComponent();
    // The lambda reads the field at each call, so the filter always sees the current list rather
    // than a snapshot taken here.
    _filter = new NodeTreeFilter(() => TreeNodes);
    Loaded += ExplorerArea_Loaded;
    Unloaded += ExplorerArea_Unloaded;
    Tree.SelectedItemChanged += Tree_SelectedItemChanged;
    btnLocked.Click += BtnLocked_Click;
    btnUnderlay.Click += BtnUnderlay_Click;
  }

  private void ExplorerArea_Loaded(object sender, RoutedEventArgs e)
  {
    AttachEvents();
    O.Shell.ToolbarLoaded();
  }

  private void ExplorerArea_Unloaded(object sender, RoutedEventArgs e)
  {
    DetachEvents();
  }

  private void AttachEvents()
  {
    if (eventsAttached)
    {
      return;
    }

    eventsAttached = true;
    G.AfterGraphModified += Graph_AfterGraphModified;
    G.AfterNodeAdded += NodeModified;
    G.AfterNodeRemoved += NodeModified;

    G.AfterNodePreviewLocked += G_AfterNodePreviewLocked;
    G.AfterNodeUnderlay += G_AfterNodeUnderlay;
    G.AfterNodeUnunderlay += G_AfterNodeUnUnderlay;
    BuildOrchestrator.NodeFinished += OnBuildFinished;

    refreshDataViewTimer.Elapsed += RefreshDataViewTimer_Elapsed;
  }

  private void DetachEvents()
  {
    if (!eventsAttached)
    {
      return;
    }

    eventsAttached = false;
    G.AfterGraphModified -= Graph_AfterGraphModified;
    G.AfterNodeAdded -= NodeModified;
    G.AfterNodeRemoved -= NodeModified;

    G.AfterNodePreviewLocked -= G_AfterNodePreviewLocked;
    G.AfterNodeUnderlay -= G_AfterNodeUnderlay;
    G.AfterNodeUnunderlay -= G_AfterNodeUnUnderlay;
    BuildOrchestrator.NodeFinished -= OnBuildFinished;

    refreshDataViewTimer.Elapsed -= RefreshDataViewTimer_Elapsed;
  }

  private void OnBuildFinished(Node node, BuildResult result, BuildContext buildContext)
  {
    // Queued on this control's dispatcher so the filter runs on the UI thread, whichever thread
    // raised the event.
    Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
    {
      if (FilterCriteria == FilterCriteria.None) return;

      ApplyFilterCriteria();
    });
  }

  #region Preview & Underlay

  /// <summary>
  /// With no underlay set (id 0) and a node selected, the selected node becomes the underlay.
  /// Otherwise the view pans to the current underlay node and selects it. With neither set, the
  /// else branch looks up id 0 and returns if no element has that id.
  /// </summary>
  private static void BtnUnderlay_Click(object sender, RoutedEventArgs e)
  {
    // if node underlay is 0 then Nothing is assigned
    if (N.UnderlayNodeId == 0 && N.Selected != null)
    {
      if (O.Graph.Source.TryGetValue(N.Selected.Id, out var value))
      {
        O.Graph.SetUnderlay(value);
      }
    }
    else
    {
      // Underlay has a value, so just select it
      if (!O.Graph.Source.TryGetValue(N.UnderlayNodeId, out var value)) return;
      O.Graph.PanToElementLocation(value);
      value.Select();
    }
  }

  /// <summary>
  /// Mirrors the underlay button, using ProjectSession.LockedNodeId. The first branch toggles the
  /// lock on the selected node, and the second jumps to the node that is already locked.
  /// </summary>
  private static void BtnLocked_Click(object sender, RoutedEventArgs e)
  {
    if (ProjectSession.LockedNodeId == 0 && N.Selected != null)
    {
      if (O.Graph.Source.TryGetValue(N.Selected.Id, out var value))
      {

        O.Graph.ToggleLockPreview(value);
      }
    }
    else
    {
      if (!O.Graph.Source.TryGetValue(ProjectSession.LockedNodeId, out var value)) return;
      O.Graph.PanToElementLocation(value);
      value.Select();
    }
  }


  private void G_AfterNodePreviewLocked(Node sender, bool state)
  {
    if (state)
    {
      btnLocked.ToolTip = $"Go to {sender.Name} (Preview Locked)";
      WPF.Visible(btnLocked);
      btnLocked.Opacity = 1;
    }
    else
    {
      CollapseNodeLockedButton();
    }
    // Refreshes this node's tree item so that its lock icon follows the new state.
    NodeModified(sender);
  }

  internal void CollapseNodeLockedButton()
  {
    WPF.Collapse(btnLocked);
    btnLocked.Opacity = 0.5;
    btnLocked.ToolTip = $"Click to lock preview to current node";
  }

  private void G_AfterNodeUnderlay(Node sender)
  {
    btnUnderlay.ToolTip = $"Go to {sender.Name} (Underlay / Height Reference)";
    WPF.Visible(btnUnderlay);
    btnUnderlay.Opacity = 1;
    // A full rebuild is needed because every item's UnderlayIcon is compared against
    // N.UnderlayNodeId, so the previous underlay node's icon must also be cleared.
    RecreateTree();
  }

  private void G_AfterNodeUnUnderlay(Node sender)
  {
    CollapseUnderlayButton();
    RecreateTree();
  }

  internal void CollapseUnderlayButton()
  {
    WPF.Collapse(btnUnderlay);
    btnUnderlay.Opacity = 0.5;
    btnUnderlay.ToolTip = $"Click to set current node as Underlay / Height Reference";
  }

  #endregion

  #region UI and View methods

  /// <summary>
  /// Updates an existing item in place by passing it to CreateNodeTreeItem. A node that has no item
  /// yet is not added here. The filter is then re-applied, because the node's match may have
  /// changed.
  /// </summary>
  private void NodeModified(Node sender)
  {
    var tvi = TreeNodes.FirstOrDefault(x => x.Id == sender.Id);

    if (tvi != null)
    {
      if (O.Graph.Source.TryGetValue(sender.Id, out var value))
      {
        CreateNodeTreeItem(value, tvi);
      }
    }

    if (FilterCriteria == FilterCriteria.None) return;

    ApplyFilterCriteria();
  }

  private void Graph_AfterGraphModified()
  {
    RefreshDataView();
  }

  private void RefreshDataViewTimer_Elapsed(object sender, ElapsedEventArgs e)
  {
    Dispatcher.BeginInvoke(DispatcherPriority.Render, RecreateTree);
  }

  internal void RefreshDataView()
  {
    // Nothing is scheduled while O.IsLoading is true.
    if (O.IsLoading)
    {
      return;
    }

    // Stopping before starting restarts the 300 ms countdown instead of keeping an earlier
    // deadline.
    refreshDataViewTimer.Stop();
    refreshDataViewTimer.Start();
  }
  #endregion

  #region FILTER CRITERIA AK

  internal void CriteriaChanged(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem s) return;

    // The menu item's Tag must parse as a FilterCriteria name. A missing or unknown Tag leaves the
    // filter unchanged.
    if (!Enum.TryParse(s.Tag?.ToString(), out FilterCriteria criteria)) return;
    FilterCriteria = criteria;

    // The None criterion restores the plain filter icon and default border. Any other criterion
    // shows a clear icon, a red border and the humanized name in the tooltip.
    miCriteriaMenu.Icon = criteria == FilterCriteria.None ? "filter" : "xmark-circle";
    miCriteriaMenu.BorderBrush = criteria == FilterCriteria.None ? (Brush)FindResource("Icon-Default") : WPF.GetBrush(BrushName.Red);
    miCriteriaMenu.ToolTip = criteria == FilterCriteria.None ? "Apply Filter" : $"Filter applied: {criteria.Humanize()}";
    WPF.Check(s, new[]
    {
      miCriteriaNone,
      miCriteriaMarkedExport,
      miCriteriaError,
      miCriteriaHeavyNodes,
      miOrphanNodes,
      miCriteriaGenerators,
      miCriteriaSimulations,
      miCriteriaColorizer,
      miCriteriaExportable,
      miCriteriaLogic,
      miCriteriaRequiresBaking,
      miBypassedNodes,
      miHasModifiers
    });

    ApplyFilterCriteria();
  }

  internal void ApplyFilterCriteria()
  {
    // Dispatcher processing stays suspended until the method returns, so no layout or render
    // happens while the match flags are half updated.
    using var _ = Dispatcher.DisableProcessing();

    _filter.Apply(FilterCriteria);
    UpdateContainerFilterState();
  }

  /// <summary>
  /// Must run after _filter.Apply has set the node flags. A group matches when any of its direct
  /// node children matches. A graph matches when any direct node or group child matches.
  /// </summary>
  private void UpdateContainerFilterState()
  {
    foreach (var g in TreeGraphs)
    {
      foreach (var gr in g.Items.OfType<TVIGroup>())
      {
        gr.MatchesCriteria = gr.Items.OfType<TVINode>().Any(x => x.MatchesCriteria);
      }

      g.MatchesCriteria = g.Items.OfType<TVINode>().Any(x => x.MatchesCriteria)
        || g.Items.OfType<TVIGroup>().Any(x => x.MatchesCriteria);
    }
  }

  #endregion
  public void RecreateVariables()
  {

  }

  private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
  {
    if (e.NewValue is TreeViewItemX { } newTreeViewItemX)
    {
      lastId = newTreeViewItemX.Id;
    }
  }

  /// <summary>
  /// Id of the last selected tree item. Each rebuild reselects the item with this id.
  /// </summary>
  internal int lastId;

  /// <summary>
  /// Clears all items and both lists, then builds them again from scratch. Icon settings and muted
  /// brushes are read before any item is created, because the Apply*IconState methods depend on
  /// them. Example: node 5 inside group 2 on tab 0 is added to ids by CreateGroups, so
  /// CreateUngroupedNodes skips it.
  /// </summary>
  public void RecreateTree()
  {
    Tree.Items.Clear();
    TreeNodes.Clear();
    TreeGraphs.Clear();

    B.AssignBuildOrder();

    var ids = new HashSet<int>();

    iconState = User.Options.Nodes.DataViewIcons;
    mutedText = (Brush)FindResource("DataView-Foreground");
    mutedIcon = (Brush)FindResource("DataView-Icon");

    foreach (var tab in N.Terrain.GraphTabs)
    {
      var graphItem = CreateGraphTreeItem(tab);

      CreateGroups(tab, graphItem, ids);
      CreateUngroupedNodes(tab, graphItem, ids);
      CreateUngroupedNotes(tab, graphItem, ids);

      Tree.Items.Add(graphItem);
      TreeGraphs.Add(graphItem);
    }

    if (FilterCriteria != FilterCriteria.None)
    {
      ApplyFilterCriteria();
    }
  }

  private TVIGraph CreateGraphTreeItem(GraphTab tab)
  {
    // Expansion state is stored per tab index, for example "Graph_1_Expanded". A tab with no
    // stored key starts expanded.
    var expandedKey = $"Graph_{tab.Index}_Expanded";

    var graphItem = new TVIGraph
    {
      Header = tab.Name,
      GraphTab = tab,
      Id = tab.Index,
      IsSelected = tab.Index == lastId,
      IsExpanded = !N.SessionData.ContainsKey(expandedKey) || (bool)N.SessionData[expandedKey],
      GraphTabItem = (ListBoxItem)O.GraphArea.GraphTabsListBox.ItemContainerGenerator.ContainerFromItem(tab),
      Foreground = mutedText,
      ToolTip = tab.Name
    };

    ApplyGraphIconState(graphItem, tab);
    return graphItem;
  }

  private void CreateGroups(GraphTab tab, TVIGraph graphItem, HashSet<int> ids)
  {
    foreach (var (_, group) in G.GetGraphGroups(tab.Index))
    {
      // A group with no matching GroupElement is skipped. Its children are then not added to ids,
      // so they can appear under the graph in the ungrouped pass.
      var groupElement = O.Graph.Groups.FirstOrDefault(x => x.Id == group.Id);

      if (groupElement != null)
      {
        var groupItem = CreateGroupTreeItem(group, groupElement);

        ids.Add(group.Id);
        CreateGroupNodes(group, groupItem, ids);
        CreateGroupNotes(group, groupItem, ids);

        graphItem.Items.Add(groupItem);
      }
    }
  }

  private TVIGroup CreateGroupTreeItem(Group group, GroupElement groupElement)
  {
    var brush = WPF.GetBrush((MarkBrushes)group.Color);
    var groupItem = new TVIGroup
    {
      Header = group.Name,
      Id = group.Id,
      Element = groupElement,
      IsSelected = group.Id == lastId,
      Foreground = mutedText,
      Icon = GraphControl.GetEnumDescription(group.GroupIcon)
    };

    ApplyGroupIconState(groupItem, brush);
    return groupItem;
  }

  private void CreateGroupNodes(Group group, TVIGroup groupItem, HashSet<int> ids)
  {
    // Keeps only the child ids that are nodes in the graph and orders them left to right by X
    // position.
    var children = group.Children.Where(G.Graph.Nodes.ContainsKey).Select(x => G.Graph.Nodes[x])
      .OrderBy(x => x.Position.X);

    foreach (var child in children)
    {
      if (!O.Graph.Source.TryGetValue(child.Id, out var node))
      {
        continue;
      }

      var nodeItem = CreateNodeTreeItem(node);

      ids.Add(child.Id);
      groupItem.Items.Add(nodeItem);
    }
  }

  private void CreateGroupNotes(Group group, TVIGroup groupItem, HashSet<int> ids)
  {
    var notes = group.Children
      .Where(G.Graph.Notes.ContainsKey)
      .Select(x => G.Graph.Notes[x])
      .OrderBy(x => x.Position.X);

    foreach (var child in notes)
    {
      var note = O.Graph.Notes.FirstOrDefault(x => x.Id == child.Id);
      if (note == null)
      {
        continue;
      }

      var noteItem = CreateNoteTreeItem(note);

      ids.Add(child.Id);
      groupItem.Items.Add(noteItem);
    }
  }

  private void CreateUngroupedNodes(GraphTab tab, TVIGraph graphItem, HashSet<int> ids)
  {
    // All node elements sorted by X. Those on other tabs, or already placed inside a group, are
    // skipped.
    var children = O.Graph.Source.OrderBy(x => x.Value.Position.X);
    foreach (var (id, value) in children)
    {
      if (ids.Contains(id) || value.Node.GraphIndex != tab.Index)
      {
        continue;
      }

      var nodeItem = CreateNodeTreeItem(value);

      ids.Add(id);
      graphItem.Items.Add(nodeItem);
    }
  }

  private void CreateUngroupedNotes(GraphTab tab, TVIGraph graphItem, HashSet<int> ids)
  {
    // Notes keep the order of O.Graph.Notes and are not sorted by position.
    foreach (var child in O.Graph.Notes)
    {
      if (ids.Contains(child.Id) || child.Note.GraphIndex != tab.Index)
      {
        continue;
      }

      var noteItem = CreateNoteTreeItem(child);

      ids.Add(child.Id);
      graphItem.Items.Add(noteItem);
    }
  }

  /// <summary>
  /// Without tviNode, a new item is created and appended to TreeNodes. With tviNode, the same item
  /// is overwritten in place and not added again.
  /// </summary>
  private TVINode CreateNodeTreeItem(NodeElement node, TVINode tviNode = null)
  {
    var add = false;
    if (tviNode == null)
    {
      tviNode = new TVINode();
      add = true;
    }

    tviNode.Header = node.Node.Name;
    tviNode.Id = node.Id;
    tviNode.Element = node;
    tviNode.IsSelected = node.Id == lastId;
    // Bookmarked nodes use the bright brush, and all other nodes use the muted text brush.
    tviNode.Foreground = N.CurrentTerrain.State.NodeBookmarks.Contains(node.Id) ? WPF.GetBrush(BrushName.Bright) : mutedText;
    tviNode.SaveIcon = node.Node.SaveDefinition != null;
    tviNode.LockIcon = node.Node.IsPreviewLocked;
    tviNode.CustomColor = node.Node.CustomColor;
    tviNode.UnderlayIcon = N.UnderlayNodeId == node.Node.Id;
    ApplyNodeIconState(tviNode, node);

    if (add)
    {
      TreeNodes.Add(tviNode);
    }

    return tviNode;
  }

  private TVINote CreateNoteTreeItem(NoteElement note)
  {
    // strip headings
    var mdTooltip = Regex.Replace(note.Note.Markdown, @"[#\*]", "");

    // strip newlines and headings
    var mdDisplay = Regex.Replace(note.Note.Markdown, @"[\r\n#\*]", "");
    // Example: a 25-character note shows its first 20 characters followed by "...". The tooltip
    // keeps line breaks, because only # and * are removed from it.
    var mdText = mdDisplay.Length > 20 ? mdDisplay[..20] + "..." : mdDisplay;
    var noteItem = new TVINote
    {
      Header = mdText,
      Id = note.Id,
      Element = note,
      IsSelected = note.Id == lastId,
      Foreground = mutedText,
      ToolTip = mdTooltip
    };

    ApplyNoteIconState(noteItem, note);

    return noteItem;
  }

  #region Icons

  /// <summary>
  /// These three values are set at the start of each RecreateTree. In-place updates from
  /// NodeModified reuse them.
  /// </summary>
  Brush mutedText;
  Brush mutedIcon;
  IconState iconState;

  /// <summary>
  /// Color uses the tab's swatch, and Muted uses the muted icon brush. Hide clears the icon.
  /// Default leaves the item's own styling.
  /// </summary>
  private void ApplyGraphIconState(TVIGraph item, GraphTab tab)
  {
    switch (iconState)
    {
      case IconState.Color:
        item.BorderBrush = ElementHelper.GetSwatch(tab.Color);
        break;
      case IconState.Muted:
        item.BorderBrush = mutedIcon;
        break;
      case IconState.Hide:
        item.Icon = string.Empty;
        break;
      case IconState.Default:
      default:
        break;
    }
  }

  private void ApplyGroupIconState(TVIGroup item, SolidColorBrush brush)
  {
    switch (iconState)
    {
      case IconState.Color:
        item.BorderBrush = brush;
        item.Background = ElementHelper.MakeTransparentBrush(brush);
        break;
      case IconState.Muted:
        item.BorderBrush = mutedIcon;
        // This cast requires the DataView-Foreground resource to be a SolidColorBrush. Any other
        // brush type throws InvalidCastException.
        item.Background = ElementHelper.MakeTransparentBrush((SolidColorBrush)mutedText);
        break;
      case IconState.Hide:
        item.Icon = string.Empty;
        item.BorderBrush = mutedIcon;
        item.Background = ElementHelper.MakeTransparentBrush((SolidColorBrush)mutedText);
        break;
      case IconState.Default:
      default:
        break;
    }
  }

  private void ApplyNodeIconState(TVINode item, NodeElement node)
  {
    // The family icon is set before the switch so that Hide can blank it afterwards.
    item.Icon = node.Node.Metadata.FamilyIcon;
    switch (iconState)
    {
      case IconState.Color:
        item.BorderBrush = node.BorderBrush;
        break;
      case IconState.Muted:
        item.BorderBrush = mutedIcon;
        break;
      case IconState.Hide:
        item.Icon = string.Empty;
        break;
      case IconState.Default:
      default:
        break;
    }
  }

  private void ApplyNoteIconState(TVINote item, NoteElement note)
  {
    switch (iconState)
    {
      case IconState.Color:
        item.BorderBrush = note.Background;
        break;
      case IconState.Muted:
        item.BorderBrush = mutedIcon;
        break;
      case IconState.Hide:
        item.Icon = string.Empty;
        break;
      case IconState.Default:
      default:
        break;
    }
  }

  #endregion

  /// <summary>
  /// Forwards the element that raised the event to O.Shell, which runs the action tied to that
  /// element.
  /// </summary>
  private void Execute(object sender, RoutedEventArgs e)
  {
    O.Shell.ExecuteActionFromElement(sender);
  }
}
