/*
 * Renders a WPF toolbar from a collection of QToolbarItem objects, splitting them by Placement
 * into the visible ToolbarItems list and an overflow context menu opened from the template's
 * overflow toggle button. Top-level and nested items are hooked for Placement, Group, Kind and
 * IsChecked changes and for collection changes, and most of these call Rebuild, which refills
 * ToolbarItems with group separators and recomputes HasOverflowItems. The overflow menu is built
 * anew on each button click, so it reflects the current state without being kept in sync. Checking
 * a radio item unchecks the other radio items that share its RadioGroup anywhere in the item tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace DalsaTec.Gaea.Controls;

[TemplatePart(Name = PartOverflowButton, Type = typeof(ToggleButton))]
[ContentProperty(nameof(Items))]
public sealed class QToolbar : Control
{
	private const string PartOverflowButton = "PART_OverflowButton";
	
	/// <summary>
	/// Overflow button found in the current template; it stays null when the template has no
	/// ToggleButton with that part name, and then no overflow menu can be opened.
	/// </summary>
	private ToggleButton? _overflowButton;
	
	/// <summary>
	/// Set while EnforceRadioGroup writes IsChecked values, so that the change notifications those
	/// writes raise do not start a nested enforcement pass.
	/// </summary>
	private bool _isUpdatingRadioGroup;

	/// <summary>
	/// Top-level items currently hooked, so they can be unhooked after a Reset.
	/// </summary>
	private readonly List<QToolbarItem> _hookedItems = [];
	
	/// <summary>
	/// Assigning a new collection moves every hook from the old collection to the new one and then
	/// rebuilds.
	/// </summary>
	public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
		nameof(Items), 
		typeof(ObservableCollection<QToolbarItem>), 
		typeof(QToolbar), 
		new PropertyMetadata(null, OnItemsChanged));

	/// <summary>
	/// Output list that templates bind to; it holds only top-level items placed on the toolbar plus
	/// generated separators, and Rebuild refills it in place.
	/// </summary>
	private static readonly DependencyPropertyKey ToolbarItemsPropertyKey =
		DependencyProperty.RegisterReadOnly(
			nameof(ToolbarItems), 
			typeof(ObservableCollection<QToolbarItem>), 
			typeof(QToolbar), 
			new PropertyMetadata(null));
	
	public static readonly DependencyProperty ToolbarItemsProperty = ToolbarItemsPropertyKey.DependencyProperty;
	
	public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
		nameof(Orientation), 
		typeof(Orientation), 
		typeof(QToolbar), 
		new PropertyMetadata(Orientation.Horizontal));
	
	public static readonly DependencyProperty AllowUserCustomizationProperty = DependencyProperty.Register(
		nameof(AllowUserCustomization), 
		typeof(bool), 
		typeof(QToolbar), 
		new PropertyMetadata(true));
	
	/// <summary>
	/// True when at least one top-level item has Overflow placement; child items are not counted.
	/// </summary>
	private static readonly DependencyPropertyKey HasOverflowItemsPropertyKey =
		DependencyProperty.RegisterReadOnly(
			nameof(HasOverflowItems), 
			typeof(bool), 
			typeof(QToolbar), 
			new PropertyMetadata(false));
	
	public static readonly DependencyProperty HasOverflowItemsProperty = HasOverflowItemsPropertyKey.DependencyProperty;

	static QToolbar()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(QToolbar), new FrameworkPropertyMetadata(typeof(QToolbar)));
	}

	public QToolbar()
	{
		// Assigning Items raises OnItemsChanged, which hooks the empty collection and runs Rebuild
		// before the next line has set ToolbarItems.
		Items = [];
		ToolbarItems = [];
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// Detach from the previous template's button so a re-applied template leaves no handler on
		// a button that is no longer shown.
		if (_overflowButton is not null)
		{
			_overflowButton.Click -= OverflowButton_Click;
		}

		_overflowButton = GetTemplateChild(PartOverflowButton) as ToggleButton;
		if (_overflowButton is not null)
		{
			_overflowButton.Click += OverflowButton_Click;
		}

		Rebuild();
	}

	public ObservableCollection<QToolbarItem> Items
	{
		get => (ObservableCollection<QToolbarItem>)GetValue(ItemsProperty);
		set => SetValue(ItemsProperty, value);
	}

	public ObservableCollection<QToolbarItem> ToolbarItems
	{
		get => (ObservableCollection<QToolbarItem>)GetValue(ToolbarItemsProperty);
		private set => SetValue(ToolbarItemsPropertyKey, value);
	}

	public Orientation Orientation
	{
		get => (Orientation)GetValue(OrientationProperty);
		set => SetValue(OrientationProperty, value);
	}

	public bool AllowUserCustomization
	{
		get => (bool)GetValue(AllowUserCustomizationProperty);
		set => SetValue(AllowUserCustomizationProperty, value);
	}

	public bool HasOverflowItems
	{
		get => (bool)GetValue(HasOverflowItemsProperty);
		private set => SetValue(HasOverflowItemsPropertyKey, value);
	}

	private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var toolbar = (QToolbar)d;
		if (e.OldValue is ObservableCollection<QToolbarItem> oldItems)
		{
			toolbar.UnhookItems(oldItems);
		}

		if (e.NewValue is ObservableCollection<QToolbarItem> newItems)
		{
			toolbar.HookItems(newItems);
		}

		toolbar.Rebuild();
	}

	/// <summary>
	/// Subscribes to the collection and, recursively, to every item; only top-level items go into
	/// _hookedItems, because the Reset path must unhook them without any OldItems.
	/// </summary>
	private void HookItems(ObservableCollection<QToolbarItem> items)
	{
		items.CollectionChanged += Items_CollectionChanged;
		foreach (var item in items)
		{
			HookItem(item);
			_hookedItems.Add(item);
		}
	}

	private void UnhookItems(ObservableCollection<QToolbarItem> items)
	{
		items.CollectionChanged -= Items_CollectionChanged;
		foreach (var item in items)
		{
			UnhookItem(item);
		}
		// UnhookItems runs only for a collection that is being replaced, so the whole tracked list
		// is dropped.
		_hookedItems.Clear();
	}

	/// <summary>
	/// Placement, Group and Kind change what Rebuild produces, so they trigger a rebuild, while
	/// IsChecked only drives radio enforcement. The recursion into child items lets nested radio
	/// items take part in enforcement.
	/// </summary>
	private void HookItem(QToolbarItem item)
	{
		DependencyPropertyDescriptor.FromProperty(QToolbarItem.PlacementProperty, typeof(QToolbarItem))
			.AddValueChanged(item, Item_RebuildPropertyChanged);
		DependencyPropertyDescriptor.FromProperty(QToolbarItem.GroupProperty, typeof(QToolbarItem))
			.AddValueChanged(item, Item_RebuildPropertyChanged);
		DependencyPropertyDescriptor.FromProperty(QToolbarItem.KindProperty, typeof(QToolbarItem))
			.AddValueChanged(item, Item_RebuildPropertyChanged);
		DependencyPropertyDescriptor.FromProperty(QToolbarItem.IsCheckedProperty, typeof(QToolbarItem))
			.AddValueChanged(item, Item_IsCheckedChanged);

		item.Items.CollectionChanged += ChildItems_CollectionChanged;
		foreach (var child in item.Items)
		{
			HookItem(child);
		}
	}

	/// <summary>
	/// Mirrors HookItem handler for handler; any handler added there must also be removed here.
	/// </summary>
	private void UnhookItem(QToolbarItem item)
	{
		DependencyPropertyDescriptor.FromProperty(QToolbarItem.PlacementProperty, typeof(QToolbarItem))
			.RemoveValueChanged(item, Item_RebuildPropertyChanged);
		DependencyPropertyDescriptor.FromProperty(QToolbarItem.GroupProperty, typeof(QToolbarItem))
			.RemoveValueChanged(item, Item_RebuildPropertyChanged);
		DependencyPropertyDescriptor.FromProperty(QToolbarItem.KindProperty, typeof(QToolbarItem))
			.RemoveValueChanged(item, Item_RebuildPropertyChanged);
		DependencyPropertyDescriptor.FromProperty(QToolbarItem.IsCheckedProperty, typeof(QToolbarItem))
			.RemoveValueChanged(item, Item_IsCheckedChanged);

		item.Items.CollectionChanged -= ChildItems_CollectionChanged;
		foreach (var child in item.Items)
		{
			UnhookItem(child);
		}
	}

	/// <summary>
	/// A Reset action, such as Clear, carries no OldItems, so the previously hooked items are
	/// unhooked from the tracked list and the current items are hooked again.
	/// </summary>
	private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.Action == NotifyCollectionChangedAction.Reset)
		{
			foreach (var item in _hookedItems)
			{
				UnhookItem(item);
			}

			_hookedItems.Clear();
			foreach (var item in Items)
			{
				HookItem(item);
				_hookedItems.Add(item);
			}
		}

		// For Add, Remove, Replace and Move, OldItems and NewItems carry the affected items; a
		// Move lists the same item in both, so it is unhooked and then hooked again.
		if (e.OldItems is not null)
		{
			foreach (QToolbarItem item in e.OldItems)
			{
				UnhookItem(item);
				_hookedItems.Remove(item);
			}
		}

		if (e.NewItems is not null)
		{
			foreach (QToolbarItem item in e.NewItems)
			{
				HookItem(item);
				_hookedItems.Add(item);
			}
		}

		Rebuild();
	}

	/// <summary>
	/// Child collections are not recorded in _hookedItems; only the items listed in OldItems and
	/// NewItems are unhooked or hooked.
	/// </summary>
	private void ChildItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.OldItems is not null)
		{
			foreach (QToolbarItem item in e.OldItems)
			{
				UnhookItem(item);
			}
		}

		if (e.NewItems is not null)
		{
			foreach (QToolbarItem item in e.NewItems)
			{
				HookItem(item);
			}
		}

		Rebuild();
	}

	private void Item_RebuildPropertyChanged(object? sender, EventArgs e)
	{
		Rebuild();
	}

	private void Item_IsCheckedChanged(object? sender, EventArgs e)
	{
		// Only a change to true matters, because an item being unchecked requires nothing of the
		// rest of its group.
		if (sender is QToolbarItem { IsChecked: true } item)
		{
			EnforceRadioGroup(item);
		}
	}

	private void Rebuild()
	{
		// Covers the constructor call, where Items is assigned while ToolbarItems is still null.
		ToolbarItems ??= [];

		// Refilled in place rather than replaced, so bindings to the same collection receive its
		// change notifications.
		ToolbarItems.Clear();
		foreach (var item in BuildDisplayItems(QToolbarPlacement.Toolbar))
		{
			ToolbarItems.Add(item);
		}

		HasOverflowItems = Items.Any(x => x.Placement == QToolbarPlacement.Overflow);
	}

	/// <summary>
	/// Yields the items with the given placement in order and inserts a separator whenever a
	/// non-blank Group differs from the previous item's group. Example: groups A, A, B give A, A,
	/// separator, B; but A, none, B gives no separator, because the blank item sets previousGroup
	/// to null.
	/// </summary>
	private IEnumerable<QToolbarItem> BuildDisplayItems(QToolbarPlacement placement)
	{
		string? previousGroup = null;
		foreach (var item in Items.Where(x => x.Placement == placement))
		{
			if (!string.IsNullOrWhiteSpace(item.Group) &&
				previousGroup is not null &&
				!string.Equals(previousGroup, item.Group, StringComparison.Ordinal))
			{
				yield return QToolbarItem.Separator();
			}

			yield return item;
			previousGroup = item.Group;
		}
	}

	/// <summary>
	/// Lists the overflow items first, with the same group separator rule as the toolbar. When
	/// customization is allowed, it then adds a checkable entry for each top-level, non-separator
	/// item so the user can move that item between toolbar and overflow.
	/// </summary>
	private ContextMenu BuildOverflowMenu()
	{
		var menu = new ContextMenu();
		string? previousGroup = null;

		foreach (var item in Items.Where(x => x.Placement == QToolbarPlacement.Overflow))
		{
			if (!string.IsNullOrWhiteSpace(item.Group) &&
				previousGroup is not null &&
				!string.Equals(previousGroup, item.Group, StringComparison.Ordinal))
			{
				menu.Items.Add(new Separator());
			}

			menu.Items.Add(CreateMenuItem(item));
			previousGroup = item.Group;
		}

		if (AllowUserCustomization)
		{
			// A divider is added only when overflow items sit above the customization entries.
			if (menu.Items.Count > 0)
			{
				menu.Items.Add(new Separator());
			}

			// Separators are skipped, both those in Items and any generated by
			// QToolbarItem.Separator.
			foreach (var item in Items.Where(x => !x.IsGenerated && x.Kind != QToolbarItemKind.Separator))
			{
				menu.Items.Add(CreatePlacementMenuItem(item));
			}
		}

		return menu;
	}

	/// <summary>
	/// The handlers below capture both item and menuItem, so clicks write straight back to the
	/// source QToolbarItem.
	/// </summary>
	private MenuItem CreateMenuItem(QToolbarItem item)
	{
		var menuItem = new MenuItem
		{
			Header = item.Text,
			Icon = item.Icon,
			Command = item.Command,
			CommandParameter = item.CommandParameter
		};

		switch (item.Kind)
		{
			case QToolbarItemKind.Toggle:
				menuItem.IsCheckable = true;
				menuItem.IsChecked = item.IsChecked;
				// A checkable MenuItem has already flipped IsChecked when Click fires, so its new
				// state is copied back to the item.
				menuItem.Click += (_, _) => item.IsChecked = menuItem.IsChecked;
				break;
			case QToolbarItemKind.Radio:
				menuItem.IsCheckable = true;
				menuItem.IsChecked = item.IsChecked;
				menuItem.Click += (_, _) =>
				{
					// Clicking a radio entry always selects it and never clears it; the explicit
					// call enforces the group even when IsChecked was already true and raised no
					// change.
					item.IsChecked = true;
					EnforceRadioGroup(item);
				};
				break;
			case QToolbarItemKind.Dropdown:
				// A dropdown becomes a submenu built recursively from its children, and its header
				// carries no command.
				menuItem.Command = null;
				foreach (var child in item.Items)
				{
					menuItem.Items.Add(CreateMenuItem(child));
				}
				break;
		}

		return menuItem;
	}

	/// <summary>
	/// StaysOpenOnClick lets several items be moved in one opening; the Placement write raises the
	/// hooked change handler, which rebuilds the toolbar.
	/// </summary>
	private static MenuItem CreatePlacementMenuItem(QToolbarItem item)
	{
		var menuItem = new MenuItem
		{
			Header = item.Text,
			IsCheckable = true,
			IsChecked = item.Placement == QToolbarPlacement.Toolbar,
			StaysOpenOnClick = true
		};
        
		menuItem.Click += (_, _) =>
		{
			item.Placement = menuItem.IsChecked
				? QToolbarPlacement.Toolbar
				: QToolbarPlacement.Overflow;
		};

		return menuItem;
	}

	private void OverflowButton_Click(object sender, RoutedEventArgs e)
	{
		if (_overflowButton is null)
		{
			return;
		}

		// An empty menu, with no overflow items and customization off, is simply not shown.
		var overflowMenu = BuildOverflowMenu();
		if (overflowMenu.Items.Count == 0)
		{
			return;
		}
        
		overflowMenu.PlacementTarget = _overflowButton;
		overflowMenu.Placement = PlacementMode.Bottom;
		overflowMenu.IsOpen = true;
	}

	/// <summary>
	/// Acts only on Radio items with a non-blank RadioGroup, matched ordinally across the whole
	/// tree. Example: checking B in group "view" sets IsChecked false on A and C in "view" and
	/// leaves other groups untouched. The last assignment keeps the selected item checked.
	/// </summary>
	private void EnforceRadioGroup(QToolbarItem selectedItem)
	{
		if (_isUpdatingRadioGroup)
		{
			return;
		}

		if (selectedItem.Kind != QToolbarItemKind.Radio)
		{
			return;
		}

		if (string.IsNullOrWhiteSpace(selectedItem.RadioGroup))
		{
			return;
		}

		try
		{
			_isUpdatingRadioGroup = true;
			foreach (var item in EnumerateAll(Items))
			{
				if (ReferenceEquals(item, selectedItem) ||
					item.Kind != QToolbarItemKind.Radio ||
					!string.Equals(item.RadioGroup, selectedItem.RadioGroup, StringComparison.Ordinal))
				{
					continue;
				}

				item.IsChecked = false;
			}

			selectedItem.IsChecked = true;
		}
		finally
		{
			_isUpdatingRadioGroup = false;
		}
	}

	/// <summary>
	/// Depth-first pre-order walk: each item is yielded before its children, and then its children
	/// before its next sibling.
	/// </summary>
	private static IEnumerable<QToolbarItem> EnumerateAll(IEnumerable<QToolbarItem> items)
	{
		foreach (var item in items)
		{
			yield return item;
			foreach (var child in EnumerateAll(item.Items))
			{
				yield return child;
			}
		}
	}
}
