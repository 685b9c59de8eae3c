/*
 * Finds portal ports whose own name or whose node's name contains the typed text and shows them as
 * menu entries in the shared SearchBase. Search gathers matches tab by tab, so results arrive
 * grouped by graph. PopulateItems then adds a disabled coloured header whenever the graph changes
 * and moves entries past the overflow threshold into a submenu. Each entry's Tag carries its
 * FoundItem, which clicks and the Enter key pass to RaiseItemSelected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls.Xaml;
using DalsaTec.Gaea.UI.Graph.Elements;

namespace DalsaTec.Gaea.UI.Controls;

public class PortalSearchManager : SearchManager
{
	public PortalSearchManager()
	{
		base.Mode = SearchItemType.PORTAL;
	}

	public override void Search(string criteria)
	{
		// Both sides of the match are lowercased, so matching ignores case; blank criteria match
		// every portal, since Contains("") is true.
		string expression = criteria.ToLower();
		FoundItemPortal[] array = SearchPortals(expression.Trim());
		// The list is cleared before the empty check, so a search with no matches leaves no stale
		// results.
		Base.ClearSearchList();
		if (array == null || array.Length < 1)
		{
			return;
		}
		FoundItem[] found = array;
		PopulateItems(found);
	}

	private FoundItemPortal[] SearchPortals(string searchText)
	{
		List<FoundItemPortal> list = new List<FoundItemPortal>();
		// Walking tabs in order keeps results grouped by graph, which the header logic in
		// PopulateItems relies on.
		foreach (GraphTab item in User.Tabs)
		{
			foreach (Node item2 in User.Nodes.Values.Where((Node x) => x.GraphIndex == item.GraphIndex))
			{
				if (!item2.Ports.Any((Port x) => x.IsPortal))
				{
					continue;
				}
				foreach (Port item3 in item2.Ports.Where((Port x) => x.IsPortal))
				{
					if (!(item2.Name.ToLower().Contains(searchText) || item3.Name.ToLower().Contains(searchText)))
					{
						continue;
					}
					// Portals on the node whose ID equals User.ActiveNodeID are left out.
					if (!Equals(item2.ID, User.ActiveNodeID))
					{
						FoundItemPortal foundItem = new FoundItemPortal(item3);
						list.Add(foundItem);
					}
				}
			}
		}
		return list.ToArray();
	}

	public void PopulateItems(FoundItem[] found)
	{
		Base.ClearSearchList();
		if (found.Length == 0)
		{
			return;
		}
		int num = 0;
		// num starts at 0 and the loop only adds a header when the graph index changes, so the
		// first tab's header is added here; results in graphs 0, 0, 2 get headers for Tabs[0] and
		// graph 2.
		if (User.Tabs.Count > 1 && found.Length > 1)
		{
			GraphTab graphTab = User.Tabs[num];
			Brush swatch = ElementHelper.GetSwatch(graphTab.Color);
			MenuItem menuItem = new MenuItem();
			menuItem.Header = graphTab.GraphName;
			menuItem.Background = swatch;
			menuItem.IsEnabled = false;
			menuItem.FontSize = User.DefaultFontSize + 2.0;
			menuItem.Padding = new Thickness(User.DefaultFontSize * 0.75 * 2.0, User.DefaultFontSize / 2.0, User.DefaultFontSize / 2.0, User.DefaultFontSize / 2.0);
			Base.Items.Add(menuItem);
		}
		int num2 = 0;
		FoundItem[] array = found;
		foreach (FoundItem foundItem in array)
		{
			// Rejected results are counted too, so the cut-off is by position in found.
			num2++;
			Node node = (foundItem as FoundItemPortal).Port.Parent;
			if (node.GraphIndex != num)
			{
				num = node.GraphIndex;
				GraphTab graphTab2 = User.Tabs.FirstOrDefault((GraphTab x) => x.GraphIndex == num);
				if (graphTab2 != null)
				{
					Brush swatch2 = ElementHelper.GetSwatch(graphTab2.Color);
					MenuItem menuItem2 = new MenuItem();
					menuItem2.Header = graphTab2.GraphName;
					menuItem2.Background = swatch2;
					menuItem2.IsEnabled = false;
					menuItem2.FontSize = User.DefaultFontSize + 2.0;
					menuItem2.Padding = new Thickness(User.DefaultFontSize * 0.75 * 2.0, User.DefaultFontSize / 2.0, User.DefaultFontSize / 2.0, User.DefaultFontSize / 2.0);
					Base.Items.Add(menuItem2);
				}
			}
			MenuItem menuItem3 = CreateItem(foundItem);
			if (menuItem3 != null)
			{
				menuItem3.Click += SearchItem_Click;
				// With a threshold of 10 and 12 results, the 11th and 12th go into the overflow
				// submenu, which is added once.
				if (num2 > base.OverflowThreshold)
				{
					if (!Base.HasOverflow)
					{
						Base.Items.Add(Base.OverflowMenuItem);
						Base.HasOverflow = true;
					}
					Base.OverflowMenuItem.Items.Add(menuItem3);
				}
				else
				{
					Base.Items.Add(menuItem3);
				}
			}
		}
	}

	private void SearchItem_Click(object sender, RoutedEventArgs e)
	{
		Base.RaiseItemSelected((sender as MenuItem).Tag as FoundItem);
	}

	public override void EnterKeyAction(string text, FoundItem item = null)
	{
		object obj;
		// Enter takes the entry at index 5 with several tabs, otherwise index 1, and raises
		// nothing unless its Tag is a FoundItem.
		if (!(((User.Tabs.Count > 1) ? Base.Items[5] : Base.Items[1]) is MenuItem menuItem))
		{
			obj = null;
		}
		else
		{
			object tag = menuItem.Tag;
			obj = tag;
		}
		if (obj is not FoundItem item2)
		{
			return;
		}
		Base.RaiseItemSelected(item2);
	}

	public MenuItem CreateItem(FoundItem item)
	{
		if (!(item is FoundItemPortal foundItemPortal))
		{
			return null;
		}
		// Port types other than ALL give "Node: [Port]"; ALL gives "Node: ".
		string header = (foundItemPortal.Port.GetPortType() != PortType.ALL) ? ("[" + foundItemPortal.Port.Name + "]") : "";
		MenuItem obj = new MenuItem
		{
			Header = string.Concat(foundItemPortal.Port.Parent.Name, ": ", header)
		};
		obj.Tag = item;
		obj.FontSize = User.DefaultFontSize - 2.0;
		obj.Foreground = foundItemPortal.Port.Parent.Definition.Brush;
		obj.Background = ((User.Options.ShowIconsInSearchResults) ? Base.GetNodeBrush(foundItemPortal.Port.Parent.Definition.Category) : null);
		obj.FontWeight = FontWeights.Regular;
		return obj;
	}
}
