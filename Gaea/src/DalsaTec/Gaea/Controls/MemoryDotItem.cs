using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// A single slot in a memory dot grid.
/// Inherits <see cref="Button"/> for clickability, keyboard focus,
/// and Enter/Space activation.
/// </summary>
public sealed class MemoryDotItem : Button
{
	/// <summary>Zero-based position in the grid.</summary>
	public static readonly DependencyProperty IndexProperty =
		DependencyProperty.Register(nameof(Index), typeof(int), typeof(MemoryDotItem),
			new PropertyMetadata(-1));

	/// <summary>Whether this slot currently holds a <see cref="MemoryDot"/>.</summary>
	public static readonly DependencyProperty IsStoredProperty =
		DependencyProperty.Register(nameof(IsStored), typeof(bool), typeof(MemoryDotItem),
			new PropertyMetadata(false));

	/// <summary>
	/// Text rendered inside the dot cell.
	/// Bound to <see cref="MemoryDot.Label"/> — shows “Step”, “Copy”, etc.
	/// </summary>
	public static readonly DependencyProperty LabelProperty =
		DependencyProperty.Register(nameof(Label), typeof(string), typeof(MemoryDotItem),
			new PropertyMetadata(string.Empty));

	/// <summary>
	/// Points the default style key at this type, so a theme style keyed by MemoryDotItem is needed
	/// or the slot renders without a template.
	/// </summary>
	static MemoryDotItem()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(MemoryDotItem),
			new FrameworkPropertyMetadata(typeof(MemoryDotItem)));
	}

	/// <summary>
	/// Defaults to -1, meaning no position has been assigned yet.
	/// </summary>
	public int Index
	{
		get => (int)GetValue(IndexProperty);
		set => SetValue(IndexProperty, value);
	}

	public bool IsStored
	{
		get => (bool)GetValue(IsStoredProperty);
		set => SetValue(IsStoredProperty, value);
	}

	public string Label
	{
		get => (string)GetValue(LabelProperty);
		set => SetValue(LabelProperty, value);
	}
}
