/*
 * Describes one toolbar entry as a Freezable holding dependency properties for text, icon,
 * command, kind, grouping, placement and checked state, plus a child Items collection used as
 * dropdown content. QToolbar watches Placement, Group, Kind and IsChecked to rebuild its display
 * and enforce radio groups, and the template selector picks a visual from Kind.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls;

public sealed class QToolbarItem : Freezable
{
	public static readonly DependencyProperty IdProperty = DependencyProperty.Register(
		nameof(Id), 
		typeof(string), 
		typeof(QToolbarItem), 
		new PropertyMetadata(null));
	
	public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
		nameof(Text), 
		typeof(string), 
		typeof(QToolbarItem), 
		new PropertyMetadata(null));
	
	public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
		nameof(Icon), 
		typeof(object), 
		typeof(QToolbarItem), 
		new PropertyMetadata(null));
	
	/// <summary>
	/// Defaults to Button; the template selector also falls back to the button template for any
	/// kind it does not list.
	/// </summary>
	public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
		nameof(Kind), 
		typeof(QToolbarItemKind),
		typeof(QToolbarItem), 
		new PropertyMetadata(QToolbarItemKind.Button));
	
	/// <summary>
	/// Adjacent items whose non-blank groups differ get a separator between them; the comparison is
	/// ordinal, so "Edit" and "edit" count as different groups.
	/// </summary>
	public static readonly DependencyProperty GroupProperty = DependencyProperty.Register(
		nameof(Group), 
		typeof(string), 
		typeof(QToolbarItem), 
		new PropertyMetadata(null));

	public static readonly DependencyProperty IconStyleProperty = DependencyProperty.Register(
		nameof(IconStyle),
		typeof(IconStyle),
		typeof(QToolbarItem),
		new PropertyMetadata(IconStyle.Icon));
	
	/// <summary>
	/// Separate from Group: it is read only for Radio items, and a blank value means checking the
	/// item affects no others.
	/// </summary>
	public static readonly DependencyProperty RadioGroupProperty = DependencyProperty.Register(
		nameof(RadioGroup), 
		typeof(string), 
		typeof(QToolbarItem),
		new PropertyMetadata(null));
	
	public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
		nameof(Command), 
		typeof(ICommand), 
		typeof(QToolbarItem), 
		new PropertyMetadata(null));
	
	public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
		nameof(CommandParameter), 
		typeof(object), 
		typeof(QToolbarItem), 
		new PropertyMetadata(null));
	
	/// <summary>
	/// Defaults to Toolbar, so new items are visible until they are moved to the overflow.
	/// </summary>
	public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(
		nameof(Placement), 
		typeof(QToolbarPlacement), 
		typeof(QToolbarItem), 
		new PropertyMetadata(QToolbarPlacement.Toolbar));
	
	/// <summary>
	/// Bindings to IsChecked write back by default, so checking an item in the UI updates the bound
	/// source.
	/// </summary>
	public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
		nameof(IsChecked), 
		typeof(bool), 
		typeof(QToolbarItem), 
		new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

	/// <summary>
	/// The setter is private, so only Separator can produce a generated item; QToolbar uses the
	/// flag to keep these out of its customization entries.
	/// </summary>
	private static readonly DependencyPropertyKey IsGeneratedPropertyKey = DependencyProperty.RegisterReadOnly(
		nameof(IsGenerated), 
		typeof(bool), 
		typeof(QToolbarItem), 
		new PropertyMetadata(false));
	
	public static readonly DependencyProperty IsGeneratedProperty = IsGeneratedPropertyKey.DependencyProperty;

	public QToolbarItem()
	{
		Items = [];
	}

	/// <summary>
	/// A plain CLR collection rather than a dependency property, so Freezable cloning does not copy
	/// it and a clone starts with the empty list made by the constructor.
	/// </summary>
	public ObservableCollection<QToolbarItem> Items { get; }

	public string? Id
	{
		get => (string?)GetValue(IdProperty);
		set => SetValue(IdProperty, value);
	}

	public string? Text
	{
		get => (string?)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public object? Icon
	{
		get => GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	public QToolbarItemKind Kind
	{
		get => (QToolbarItemKind)GetValue(KindProperty);
		set => SetValue(KindProperty, value);
	}

	public string? Group
	{
		get => (string?)GetValue(GroupProperty);
		set => SetValue(GroupProperty, value);
	}

	public IconStyle IconStyle
	{
		get => (IconStyle)GetValue(IconStyleProperty);
		set => SetValue(IconStyleProperty, value);
	}
	
	public string? RadioGroup
	{
		get => (string?)GetValue(RadioGroupProperty);
		set => SetValue(RadioGroupProperty, value);
	}

	public ICommand? Command
	{
		get => (ICommand?)GetValue(CommandProperty);
		set => SetValue(CommandProperty, value);
	}

	public object? CommandParameter
	{
		get => GetValue(CommandParameterProperty);
		set => SetValue(CommandParameterProperty, value);
	}

	public QToolbarPlacement Placement
	{
		get => (QToolbarPlacement)GetValue(PlacementProperty);
		set => SetValue(PlacementProperty, value);
	}

	public bool IsChecked
	{
		get => (bool)GetValue(IsCheckedProperty);
		set => SetValue(IsCheckedProperty, value);
	}

	public bool IsGenerated
	{
		get => (bool)GetValue(IsGeneratedProperty);
		private set => SetValue(IsGeneratedPropertyKey, value);
	}

	/// <summary>
	/// Returns a new instance on each call; QToolbar calls it during every rebuild, so separators
	/// are never shared between rebuilds.
	/// </summary>
	public static QToolbarItem Separator()
	{
		return new QToolbarItem
		{
			Kind = QToolbarItemKind.Separator,
			IsGenerated = true
		};
	}

	/// <summary>
	/// Freezable needs this factory when it creates copies; copied dependency property values are
	/// then applied to the new instance.
	/// </summary>
	protected override Freezable CreateInstanceCore()
	{
		return new QToolbarItem();
	}
}
