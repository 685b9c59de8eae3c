/*
 * Lists the child nodes of a stack group so they can be reordered, recolored and rebuilt, acting
 * as a property editor for a group Target. Populate is the shared refresh path. It rebuilds
 * Children from the group's child ids, shows or hides the colorize toolbar, and creates the color
 * context menu on first use. Loaded, SetDefault, the target constructor, SetColor and MoveNode all
 * call it. Edits go to the graph's node and group elements, and then the list is rebuilt from the
 * group.
 */
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Nodes.V3;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IPropable = DalsaTec.Gaea.Engine.Fx.IPropable;
using Node = DalsaTec.Gaea.Engine.Fx.Node;

namespace DalsaTec.Gaea.Controls;

public partial class StackLayers : UserControl, IEditorControl
{
	public IPropable Target { get; set; }
	public PropertyInfo Property { get; set; }
	public EditorBase Editor { get; set; }

	public void SetDefault()
	{
		Populate();
	}
	
	/// <summary>
	/// Holds the group's child nodes in stack order. The list binds to this same instance, so it
	/// has to be rebound after each change.
	/// </summary>
	readonly List<Node> Children = [];
	private ContextMenu _ctxNodeMenu;
	
	public StackLayers()
	{
		InitializeComponent();
		Loaded -= StackLayers_Loaded;
		Loaded += StackLayers_Loaded;
	}

	public StackLayers(IPropable target, PropertyInfo prop) : this()
	{
		Property = prop;
		Target = target;
		Populate();
	}
	
	private void StackLayers_Loaded(object sender, RoutedEventArgs e)
	{
		Populate();
	}
	
	/// <summary>
	/// A group that is not a stack collapses the control and returns before the menu is built. A
	/// target that is not a group skips the list rebuild but still runs the toolbar and menu steps
	/// against whatever Children holds.
	/// </summary>
	private void Populate()
	{
		if (Target is Group g)
		{
			if (!g.IsStack)
			{
				WPF.Collapse(this);
				return;
			}

			Children.Clear();
			Children.AddRange(g.Children.Select(x => O.Graph.Source[x].Node));
			// Clearing ItemsSource first makes the list re-read Children, because assigning the
			// same List instance again would not refresh it.
			list.ItemsSource = null;
			list.ItemsSource = Children;
		}

		if (Children.Any(x => x is Colorize))
		{
			WPF.Visible(colorToolbar);
			WPF.Visible(btnByID);
			var cs = Children.OfType<Colorize>().ToArray();
			// The By ID button shows as checked only when every Colorize child has ColorByID set.
			btnByID.IsChecked = cs.All(x => x.ColorByID);
		}
		else
		{
			WPF.Collapse(btnByID);
			WPF.Collapse(colorToolbar);
		}

		// The menu is built once and reused. Item tags carry the color index that SetColor parses:
		// 0 clears the color, and 1 to 16 pick named brushes, each taken at name and enum index i
		// - 1.
		if (_ctxNodeMenu is null)
		{
			_ctxNodeMenu = new ContextMenu();
			var mHeader = new MenuItem { Header = "Set Node Color", Tag = "HEADER" };
			_ctxNodeMenu.Items.Add(mHeader);
			_ctxNodeMenu.Items.Add(new Separator());
			_ctxNodeMenu.Items.Add(DynamicMenuItem(0, "Clear Color"));
			_ctxNodeMenu.Items.Add(new Separator());
			for (int i = 1; i <= 16; i++)
			{
				var mi = DynamicMenuItem(i, WPF.MarkBrushNames[i - 1]);
				mi.BorderBrush = WPF.GetBrush((MarkBrushes)i - 1);
				_ctxNodeMenu.Items.Add(mi);
			}

			list.ContextMenu = _ctxNodeMenu;
		}
	}

	private void SetColor(object sender, RoutedEventArgs e)
	{
		if (list.SelectedItem is Node n)
		{
			// Tag holds the integer color index assigned in DynamicMenuItem.
			var colorIndex = int.Parse((sender as MenuItem).Tag.ToString());
			// Both the graph element and the node get the color, and then the explorer and export
			// views are refreshed to show it.
			ElementHelper.NodeElement(n).CustomColor = colorIndex;
			n.CustomColor = colorIndex;
			O.Explorer?.RefreshDataView();
			O.AssetArea?.RecreateExportView();
			Populate();
		}
	}

	MenuItem DynamicMenuItem(int colorIndex, string header = null)
	{
		var m = new MenuItem { Header = header, Tag = colorIndex };
		m.Icon = "generic-stripes";
		m.Click += SetColor;
		return m;
	}

	public void RefreshFromTarget()
	{
	}
	
	public event IEditorControl.ChangedHandler Changed;
	/// <summary>
	/// Changed is not raised here. Instead, the group's element is asked to refresh its node stack.
	/// </summary>
	public void RaiseChanged()
	{
		if (Target is Group g)
		{
			ElementHelper.GroupElement(g)?.RefreshNodeStack();
		}
	}

	private void BtnByID_OnClick(object sender, RoutedEventArgs e)
	{
		var colorizers = Children.OfType<Colorize>().ToArray();
		// If no colorizer has ColorByID set, all are switched on; otherwise all are switched off.
		// With two colorizers, one on and one off, turnOn is false and both end up off.
		var turnOn = colorizers.All(x => x.ColorByID == false);
		btnByID.IsChecked = turnOn;
		foreach (var colorize in colorizers)
		{
			colorize.ColorByID = turnOn;
		}
		
		RefreshChildren();
	}

	private void BtnRefresh_OnClick(object sender, RoutedEventArgs e)
	{
		RefreshChildren();
	}

	private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		UpdateOrderToolbar();
	}

	private void UpdateOrderToolbar()
	{
		// SelectedIndex is -1 when nothing is selected, which disables both buttons. With three
		// items and index 2, up is enabled and down is not.
		var idx = list.SelectedIndex;
		btnMoveUp.IsEnabled = idx > 0;
		btnMoveDown.IsEnabled = idx >= 0 && idx < list.Items.Count - 1;
	}

	private void RefreshChildren()
	{
		// Every child is invalidated in order of X position, and then only the one furthest right
		// is built.
		var nodes = Children.OrderBy(x => x.Position.X).ToArray();
		foreach (var node in nodes)
		{
			node.InvalidateNode();
		}

		B.SafelyBuildNode(nodes.Last(), true);
	}

	private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
	{
		MoveNode(-1);
	}

	private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
	{
		MoveNode(1);
	}

	private void MoveNode(int offset)
	{
		if (Target is not Group g || list.SelectedItem is not Node n)
		{
			return;
		}

		// A move past either end is ignored. So is a move when the group or node element cannot be
		// found or the group element refuses it.
		var currentIndex = list.SelectedIndex;
		var newIndex = currentIndex + offset;
		if (newIndex < 0 || newIndex >= Children.Count)
		{
			return;
		}

		var groupEl = O.Graph.Groups.FirstOrDefault(x => x.Id == g.Id);
		if (groupEl is null)
		{
			return;
		}

		var nodeEl = O.Graph.Source.Values.FirstOrDefault(x => x.Node.Id == n.Id);
		if (nodeEl is null)
		{
			return;
		}

		if (!groupEl.MoveStackNode(nodeEl, newIndex))
		{
			return;
		}

		// Populate rebinds the list, so the moved node is reselected at its new index and scrolled
		// into view.
		Populate();
		list.SelectedIndex = newIndex;
		list.ScrollIntoView(list.SelectedItem);
	}

	private void List_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		if (list.SelectedItem is Node n)
		{
			// Double-clicking selects the node's element in the graph.
			O.Graph.Source[n.Id].Select();
		}
	}
}
