/*
 * Searches the nodes already in the project graph by name or id and shows the matches as menu
 * items in the base search menu. Search lowercases and trims the query, SearchNodes filters and
 * ranks the matches, and PopulateItems rebuilds the menu. Each menu item carries its FoundItem in
 * Tag, so clicking it or pressing Enter raises the item-selected event with that node. Escape
 * removes the connection being dragged on the graph.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Helpers;

namespace DalsaTec.Gaea.UI.Controls
{
	public class ExistingNodeSearchManager : SearchManager
	{
		public ExistingNodeSearchManager() : base(isMultiSelect: true, SearchItemType.NewNode)
		{
			base.Mode = SearchItemType.NewNode;
		}

        public override void Search(string criteria)
        {
            string txt = criteria.ToLower();
            FoundItem[] results = SearchNodes(txt.Trim());
            // PopulateItems is the only place that clears the list, so it runs even with no match.
            if (results != null)
            {
				PopulateItems(results);
			}
        }

		private FoundItem[] SearchNodes(string searchText)
		{
			Node[] nodes = Graph.ProjectGraph.Nodes();
			List<FoundItem> potentials = new List<FoundItem>();
			potentials.AddRange(nodes.Where((Node x) =>
				x.Name.ToLower().HasLowerInclusion(searchText)
				|| x.Id.ToString().HasLowerInclusion(searchText)
				|| x.Name.ToLower().ToLower().HasLowerSameDelimiter(searchText)
				|| x.Name.ToLower().ToLower().HasLowerSubset(searchText)).Select((Node x) => new FoundItem(x))
				.ToArray());

			// Descending order on a bool puts true first, so matches with two subsets in the name
			// lead, then two subsets in the id, then name subsets; remaining ties go to the node
			// whose Location has the shorter length.
			return potentials.OrderByDescending((FoundItem x) => x.Name.HasTwoSubsetsInLowerInclusion(searchText))
				.ThenByDescending((FoundItem x) => x.NodeId.ToString().HasTwoSubsetsInLowerInclusion(searchText))
				.ThenByDescending((FoundItem x) => x.Name.ToLower().HasLowerSubset(searchText))
				.ThenBy((FoundItem x) => (Graph.ProjectGraph.GetNode(x.NodeId).Location).Length())
				.ToArray();
		}

		public void PopulateItems(FoundItem[] found)
		{
			base.Base.ClearSearchList();
			if (found.Length == 0)
			{
				return;
			}
			// Only non-null menu items are counted. With an OverflowThreshold of 10 and 12 items,
			// the first 10 go to the top level and items 11 and 12 go into the overflow submenu.
			int itemCount = 0;
			FoundItem[] array = found;
			for (int j = 0; j < array.Length; j++)
			{
				FoundItem item = array[j];
				MenuItem menuItem = CreateItem(item);
				if (menuItem == null)
				{
					continue;
				}
				itemCount++;
                menuItem.Click += SearchItem_Click;
				if (itemCount > base.OverflowThreshold)
				{
					// HasOverflow makes sure the overflow entry is added to the menu only once,
					// however many items spill into it.
					if (!base.Base.HasOverflow)
					{
						base.Base.Items.Add(base.Base.OverflowMenuItem);
						base.Base.HasOverflow = true;
					}
					base.Base.OverflowMenuItem.Items.Add(menuItem);
				}
				else
				{
					base.Base.Items.Add(menuItem);
				}
			}
		}

		private void SearchItem_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Tag holds the FoundItem set in CreateNodeMenuItem; if the sender is not a MenuItem,
			// the array holds a single null.
			base.Base.RaiseItemSelected(new FoundItem[1] { sender as MenuItem != null ? ((MenuItem)sender).Tag as FoundItem : null });
		}

		public MenuItem CreateItem(FoundItem item)
		{
			return CreateNodeMenuItem(item);
		}

		private MenuItem CreateNodeMenuItem(FoundItem item)
		{
			MenuItem newItem = new MenuItem();
			newItem.Header = item.Name;
			// When icons are turned off, both the icon and the node colour brush are left null.
			newItem.Icon = (User.Options.ShowIconsInSearchResults ? item.Metadata.Icon() : null);
			newItem.Foreground = ((User.Options.ShowIconsInSearchResults ? base.Base.GetNodeBrush(item.Metadata.Color()) : null));
			newItem.Tag = item;
			newItem.MinWidth = 98;
			newItem.InputGestureText = "Node";
			return newItem;
		}

		public override void EscapeKeyAction()
		{
			base.Base.Graph.RemoveDraggedConnection();
		}

		/// <summary>
		/// Nothing is selected unless the menu holds at least five entries; otherwise the FoundItem
		/// tagged on the entry at index 1 is raised.
		/// </summary>
		public override void EnterKeyAction(string text, FoundItem item = null)
		{
			if (base.Base.Items.Count < 5)
			{
				return;
			}
            FoundItem found = ((base.Base.Items.GetItemAt(1) as MenuItem != null) ? (((MenuItem)base.Base.Items.GetItemAt(1)).Tag as FoundItem) : null);
			base.Base.RaiseItemSelected(new FoundItem[1] { found });
		}
	}
}
