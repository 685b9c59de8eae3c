/*
 * Builds the rows of a graph outline tree. The base item holds the row's dependency properties
 * (icons, item kind, filter match flag, brush) and the graph element it stands for, and starts
 * expanded. Group, graph, note and node subclasses each subscribe in their constructor to a
 * selection or change event on Globals and select themselves when that event names their element.
 * Their mouse handlers pass clicks back to the element: left click selects it, double click moves
 * the view there and raises NodeDoubleClick, and right click opens a context menu at the cursor.
 * Node rows also follow the active filter criteria and fade when they don't match.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;

namespace DalsaTec.Gaea.UI.Controls
{
	internal class TreeViewItemX : TreeViewItem
	{
		public bool SaveIcon
		{
			get => (bool) GetValue(SaveIconProperty);
			set => SetValue(SaveIconProperty, value);
		}
		public bool LockIcon
		{
			get => (bool) GetValue(LockIconProperty);
			set => SetValue(LockIconProperty, value);
		}
		public bool UnderlayIcon
		{
			get => (bool) GetValue(UnderlayIconProperty);
			set => SetValue(UnderlayIconProperty, value);
		}
		public static readonly DependencyProperty SaveIconProperty = DependencyProperty.Register("SaveIcon", typeof(bool), typeof(TreeViewItemX), new PropertyMetadata(false));
		public TreeViewItemXType ItemType { get => (TreeViewItemXType)GetValue(ItemTypeProperty); set => SetValue(ItemTypeProperty, value); }
		/// <summary>
		/// Defaults to Graph; each subclass constructor overwrites it with its own kind.
		/// </summary>
		public static readonly DependencyProperty ItemTypeProperty = DependencyProperty.Register("ItemType", typeof(TreeViewItemXType), typeof(TreeViewItemX), new PropertyMetadata(TreeViewItemXType.Graph));
		public static readonly DependencyProperty LockIconProperty = DependencyProperty.Register("LockIcon", typeof(bool), typeof(TreeViewItemX), new PropertyMetadata(false));
		public static readonly DependencyProperty UnderlayIconProperty = DependencyProperty.Register("UnderlayIcon", typeof(bool), typeof(TreeViewItemX), new PropertyMetadata(false));
		/// <summary>
		/// No default metadata is given, so Icon stays null until it is set.
		/// </summary>
		public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(String), typeof(TreeViewItemX));
		public String Icon
		{
			get => (string) GetValue(IconProperty);
			set => SetValue(IconProperty, value);
		}
		public bool MatchesCriteria { get => (bool)GetValue(MatchesCriteriaProperty); set => SetValue(MatchesCriteriaProperty, value); }
		/// <summary>
		/// Defaults to true, so a row counts as matching before any filter has been applied.
		/// </summary>
		public static readonly DependencyProperty MatchesCriteriaProperty = DependencyProperty.Register("MatchesCriteria", typeof(bool), typeof(TreeViewItemX), new PropertyMetadata(true));

		public Brush ElementBrush { get { return (Brush)GetValue(ElementBrushProperty); } set { SetValue(ElementBrushProperty, value); } }

		public static readonly DependencyProperty ElementBrushProperty = DependencyProperty.Register("ElementBrush", typeof(Brush), typeof(TreeViewItemX));

		private int _Id;
        /// <summary>
        /// Subclasses read this through an "as" cast, so an element of another type makes their
        /// typed property null.
        /// </summary>
        public Element Element { get => _element; set => _element = value; }

		private Element _element;

		public TreeViewItemX()
		{
			IsExpanded = true;
		}
		public int Id { get => _Id;  set => _Id = value; }
    }

	// ReSharper disable once InconsistentNaming
	class TVIGroup : TreeViewItemX
	{
        /// <summary>
        /// Null when Element is not a GroupElement.
        /// </summary>
        public GroupElement Group => Element as GroupElement;

        public TVIGroup() : base()
		{
			ItemType = TreeViewItemXType.Group;
			Globals.AfterGroupSelected += G_AfterGroupSelected;
		}

        private void G_AfterGroupSelected(Group sender)
		{
			if (sender?.GetHashCode() == Group?.Group?.GetHashCode())
			{
				IsSelected = true;
				WPF.ExpandParents (this);
			}
		}

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			Group.GoToLocation();
			Globals.NodeDoubleClick?.Invoke(Group.GraphIndex);
			base.OnMouseDoubleClick(e);
		}
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			// Marking the event handled stops the bubbling MouseLeftButtonUp from reaching the
			// parent tree items, so an ancestor row does not also react to the same click.
			e.Handled = true;
			Group.Select();
			base.OnMouseLeftButtonUp(e);
		}
		protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
		{
			e.Handled = true;
			if (Group?.MainMenuItem.ContextMenu != null)
			{
				Group.Select();
				IsSelected = true;
				// Mouse placement opens the menu at the cursor instead of at the menu's owner.
				Group.MainMenuItem.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
				Group.MainMenuItem.ContextMenu.IsOpen = true;
			}
		}
	}
	class TVIGraph : TreeViewItemX
	{
		public TVIGraph() : base()
		{
			ItemType = TreeViewItemXType.Graph;

            Globals.AfterGraphSelected += G_AfterGraphSelected;
		}
		private void G_AfterGraphSelected(GraphTab sender)
		{
			// Graph tabs are matched by hash code, not by reference.
			if (sender?.GetHashCode() == GraphTab?.GetHashCode())
			{
				IsSelected = true;
			}
		}

		public GraphTab GraphTab { get => _graphTab; set => _graphTab = value; }
		public ListBoxItem GraphTabItem { get => _graphTabItem; set => _graphTabItem = value; }

		private GraphTab _graphTab;
        private ListBoxItem _graphTabItem;

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			// Switches the graph area to this tab's index. This handler does not mark the event
			// handled.
			O.GraphArea.SelectGraphTab (GraphTab.Index);
			base.OnMouseLeftButtonUp(e);
		}
		protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
		{
			e.Handled = true;
			// With no tab list item assigned, a right click only swallows the event.
			if (GraphTabItem != null)
			{
				GraphTabItem.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
				GraphTabItem.ContextMenu.IsOpen = true;
			}
		}
		/// <summary>
		/// The cache key embeds the tab's hash, e.g. a hash of 42 gives "[TVIGRAPH42]"; a null
		/// GraphTab gives "[TVIGRAPH]".
		/// </summary>
		private string varKey => $"[TVIGRAPH{GraphTab?.GetHashCode()}]";

		protected override void OnExpanded(RoutedEventArgs e)
		{
			base.OnExpanded(e);
			// A new key is added with Set and an existing one is overwritten through the indexer.
			// Expanding stores true and collapsing stores false.
			if (!Globals.ApplicationCache.Contains(varKey))
				Globals.ApplicationCache.Set(varKey, true);
			else
				Globals.ApplicationCache[varKey] = true;
			
		}

		protected override void OnCollapsed(RoutedEventArgs e)
		{
			base.OnCollapsed(e);
			if (!Globals.ApplicationCache.Contains(varKey))
				Globals.ApplicationCache.Set(varKey, false);
			else
				Globals.ApplicationCache[varKey] = false;
		}
	}
	class TVINote : TreeViewItemX
	{
		public TVINote() : base()
		{
			ItemType = TreeViewItemXType.Node;
			Globals.AfterNoteSelected += G_AfterNoteSelected;
		}

		private void G_AfterNoteSelected(Note sender)
		{
			if (sender?.GetHashCode() == NoteElement?.Note?.GetHashCode())
			{
				IsSelected = true;
				WPF.ExpandParents (this);
			}
		}

		public NoteElement NoteElement => Element as NoteElement;

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			NoteElement.GoToLocation();
			Globals.NodeDoubleClick?.Invoke(NoteElement.GraphIndex);
			base.OnMouseDoubleClick(e);
		}
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			// Selects the note first, then stops the click from bubbling to parent rows.
			NoteElement.Select();
			e.Handled = true;
			base.OnMouseLeftButtonUp(e);
		}
		protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
		{
			e.Handled = true;
			if (Element is NoteElement ne)
			{
				// Listeners get the graph index before the note is selected and its own menu, if
				// it has one, is opened.
				Globals.NodeSingleClick?.Invoke(ne.GraphIndex);
				ne.Select();
				if (ne.ContextMenu != null)
				{
					ne.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
					ne.ContextMenu.IsOpen = true;
				}
			}
			base.OnMouseRightButtonUp(e);
		}
	}
	class TVINode : TreeViewItemX
	{
		public TVINode() : base()
		{
			ItemType = TreeViewItemXType.Node;
			Globals.AfterNodeChanged += G_AfterNodeChanged;
            DalsaTec.Gaea.Areas.CriteriaChangedEvent.CriteriaChanged += CriteriaChangedEvent_CriteriaChanged;
        }
        /// <summary>
        /// Handles both BuildStart and BuildEnd. Dispatcher.Invoke at Send priority runs the
        /// recheck on this item's UI thread and blocks the caller until it has finished.
        /// </summary>
        private void BuildFinished(Engine.Fx.Node node, Engine.BuildResult result, BuildContext buildcontext)
        {
            	Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(UpdateNodeCriteria));
        }
        internal FilterCriteria CurrentCriteria { get => _criteria; set => _criteria = value; }

		private FilterCriteria _criteria;

		private void CriteriaChangedEvent_CriteriaChanged(FilterCriteria criteria)
		{
			// Stored so that later build events recheck against the same criteria.
			CurrentCriteria = criteria;
			UpdateNodeCriteria();
			// Build hooks are kept only while a filter is active, since results such as Errors or
			// Heavy change after each build. Existing handlers are removed first, so at most one
			// pair stays attached.
			Engine.Fx.Node.BuildStart -= BuildFinished;
			Engine.Fx.Node.BuildEnd -= BuildFinished;
			if (CurrentCriteria != FilterCriteria.None)
            {
                Engine.Fx.Node.BuildStart += BuildFinished;
                Engine.Fx.Node.BuildEnd += BuildFinished;
            }
        }

        internal void UpdateNodeCriteria()
        {
          UpdateNodeCriteria(CurrentCriteria);
        }
		/// <summary>
		/// Each case reads one property of the wrapped engine node and sets MatchesCriteria from
		/// it, then the opacity is set at the end. Node must be non-null for every case except None
		/// and the default.
		/// </summary>
		internal void UpdateNodeCriteria(FilterCriteria criteria)
		{
			switch (criteria)
			{
				case FilterCriteria.None:
					MatchesCriteria = true;
					break;
				case FilterCriteria.MarkedForExport:
					MatchesCriteria = Node.Node.ExportDefinition != null;
					break;
				case FilterCriteria.Generators:
					MatchesCriteria = Node.Node.PrototypeAs.Kind == NodeType.Generator;
					break;
				case FilterCriteria.Simulations:
					MatchesCriteria = Node.Node.PrototypeAs.Type == NodeType.Simulator;
					break;
				case FilterCriteria.Colorizors:
					MatchesCriteria = Node.Node.PrototypeAs.Kind == NodeType.Color;
					break;
				case FilterCriteria.Exportable:
					// Exportable means the encapsulation character sequence has at least two
					// entries.
					MatchesCriteria = Node.Node.FilenameEncapsulationCharacters.Length > 1;
					break;
				case FilterCriteria.Logic:
					MatchesCriteria = Node.Node.PrototypeAs.ProcessTag.Contains("Logic");
					break;
				case FilterCriteria.Heavy:
					// Heavy compares against the mean runtime of all nodes. For example, runtimes
					// 10, 20 and 60 give a mean of 30, so only the node at 60 matches. With no
					// nodes, the threshold falls back to 10000.
					float averageRuntime = Engine.Fx.Node.AllNodes().Any() ? Engine.Fx.Node.AllNodes().Average(x=>x.RunTime) : 10000f;
					MatchesCriteria = Node.Node.RunTime > averageRuntime;
					break;
				case FilterCriteria.Orphans:
					// An orphan must meet all three tests. No port on any node may link to or from
					// this node, its kind must not be Fx, and its export must be absent or
					// disabled.
					bool doesNotConnect = Engine.Fx.Node.AllNodes().All(PinTest);
					bool noFunctionalPorts = Node.Node.PrototypeAs.Kind != NodeType.Fx;
					bool doesNotExport = Node.Node.ExportDefinition == null || !Node.Node.ExportDefinition.Enabled; 
					MatchesCriteria = doesNotConnect && noFunctionalPorts && doesNotExport;
					break;
				case FilterCriteria.Errors:
					MatchesCriteria = Node.Node.Result == Engine.BuildResult.Error;
					break;
				case FilterCriteria.RequiresBaking:
					MatchesCriteria = Node.Node.PrototypeAs.RequiresBaking;
					break;
				case FilterCriteria.Bypassed:
					MatchesCriteria = Node.Node.Bypass == NodeBypassState.On;
					break;
				case FilterCriteria.HasModifiers:
					MatchesCriteria = Node.Node.Modifiers().Count > 0;
					break;
				// Criteria not listed above count as a match.
				default:
					MatchesCriteria = true;
					break;
				
			}
			// Rows fade to 0.35 only while a filter is active and the node fails it. With None,
			// the row always stays at full opacity.
			Node.Opacity = (criteria != FilterCriteria.None && !MatchesCriteria) ? 0.35 : 1.0;
		}
		private void G_AfterNodeChanged(Engine.Fx.Node sender)
		{
			// Nodes are matched by Id rather than by hash code.
			if (sender?.Id == Node?.Node?.Id)
			{
				IsSelected = true;
				WPF.ExpandParents (this);
			}
		}

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			Node.GoToLocation();
			Globals.NodeDoubleClick?.Invoke(Node.GraphIndex);
			base.OnMouseDoubleClick(e);
		}
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			e.Handled = true;
			// Toggles visibility through ItemA before selecting, and the selection is made with
			// true, the same as on right click.
			ItemA.VisibilityToggle(Node.Node);
			Node.Select(true);
			base.OnMouseLeftButtonUp(e);
		}
		public NodeElement Node => Element as NodeElement;

		protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
		{
			e.Handled = true;
			if (Element is NodeElement ne)
			{
				Globals.NodeSingleClick?.Invoke(ne.GraphIndex);
				ne.Select(true);
              	ItemA.VisibilityToggle(ne.Node);
				// Node rows open the graph's shared node menu, not a menu owned by the element.
				ne.Graph._ctxNodeMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
				ne.Graph._ctxNodeMenu.IsOpen = true;
			}
		}

		/// <summary>
		/// True when no port of node x is connected to this node at either end.
		/// </summary>
		private bool PinTest(Engine.Fx.Node x) => x.Ports().All(PortTest);
		/// <summary>
		/// For a port with no connection, both null-conditional chains yield null, which differs
		/// from the Id. An unconnected port therefore passes.
		/// </summary>
		private bool PortTest(Port y) => y.Connection()?.EndNode()?.Id != Node.Id && y.Connection()?.From != Node.Id;
	}
}
