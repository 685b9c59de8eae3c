/*
 * Adds a right-click context menu to docked panel captions. Register installs a class handler on
 * every UniformGrid; OnRightClick keeps only grids named CaptionGrid, walks up to the owning
 * LayoutAnchorableControl, and builds a menu with a title item, a float/dock toggle and a
 * close/hide item.
 */
using AvalonDock.Controls;
using AvalonDock.Layout;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

public static class AnchorableCaptionMenu
{

	public static void Register()
	{
		// handledEventsToo lets the menu open even when another handler has already marked the
		// release handled.
		EventManager.RegisterClassHandler(
			typeof(UniformGrid),
			UIElement.MouseRightButtonUpEvent,
			new MouseButtonEventHandler(OnRightClick),
			handledEventsToo: true);
	}

	private static void OnRightClick(object sender, MouseButtonEventArgs e)
	{
		// The handler fires for every UniformGrid, so this name check limits it to panel captions.
		if (sender is not UniformGrid caption || caption.Name != "CaptionGrid")
		{
			return;
		}

		var control = FindVisualParent<LayoutAnchorableControl>(caption);
		if (control?.Model is not LayoutAnchorable anchorable)
		{
			return;
		}

		var menu = new ContextMenu
		{
			PlacementTarget = caption,
			Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
		};

		var float_dock = new MenuItem { Icon = anchorable.IsFloating ? "window-dock" : "window-float" };
		float_dock.Header = anchorable.IsFloating ? "Dock" : "Float";
		float_dock.IsEnabled = anchorable.IsFloating || anchorable.CanFloat;
		float_dock.Click += (_, _) =>
		{
			if (anchorable.IsFloating)
			{
				// ContentId is read before Close, then passed to TogglePanel to reopen the panel
				// docked.
				var id = anchorable.ContentId;
				anchorable.Close();
				O.Shell.TogglePanel(id);
			}
			else
			{
				anchorable.Float();
			}
		};

		menu.Items.Add(new MenuItem { Header = Shell.WindowTitles[anchorable.ContentId], Tag = "HEADER" });
		menu.Items.Add(float_dock);
		menu.Items.Add(new Separator());

		var hideClose = new MenuItem { Icon = "bake-clear-passive-cache" };
		hideClose.Header = anchorable.CanClose ? "Close" : "Hide";
		hideClose.IsEnabled = anchorable.CanClose || anchorable.CanHide;
		hideClose.Click += (_, _) =>
		{
			// Close wins over Hide when both are allowed, matching the label chosen above.
			if (anchorable.CanClose)
			{
				anchorable.Close();
			}
			else if (anchorable.CanHide)
			{
				anchorable.Hide();
			}
		};

		menu.Items.Add(hideClose);

		menu.IsOpen = true;
		e.Handled = true;
	}

	private static T? FindVisualParent<T>(DependencyObject child)
		where T : DependencyObject
	{
		// The search starts at the child itself and returns null once the tree root is passed
		// without a match.
		var parent = child;
		while (parent is not null)
		{
			if (parent is T match)
			{
				return match;
			}

			parent = VisualTreeHelper.GetParent(parent);
		}

		return null;
	}

}
