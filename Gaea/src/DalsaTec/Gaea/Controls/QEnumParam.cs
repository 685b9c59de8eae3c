/*
 * A parameter control that picks one entry from ItemsSource by index and shows that item's text in
 * the value slot. The index changes by vertical drag, arrow keys, an optional mouse wheel, or a
 * context menu that lists every item. Each path brackets the change with BeginInteraction and
 * EndInteraction and goes through SetSelectedIndex, which coerces the index, calls
 * RaiseValueChanging and RaiseValueChange, and redraws. CoerceIndex clamps the index to the list
 * or wraps it around, depending on WrapAround. With DontDrag set, releasing the left button opens
 * the menu, and dragging and the wheel are ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalsaTec.Gaea.Controls
{
	public class QEnumParam : QParamControl
	{
		/// <summary>
		/// Binds two-way by default, so index changes made by the control flow back to a bound
		/// source.
		/// </summary>
		public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
			nameof(SelectedIndex),
			typeof(int),
			typeof(QEnumParam),
			new FrameworkPropertyMetadata(
				0,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnDisplayPropertyChanged));

		public static readonly DependencyProperty DefaultIndexProperty = DependencyProperty.Register(
			nameof(DefaultIndex),
			typeof(int),
			typeof(QEnumParam),
			new FrameworkPropertyMetadata(0, OnDisplayPropertyChanged));

		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
			nameof(ItemsSource),
			typeof(IEnumerable),
			typeof(QEnumParam),
			new FrameworkPropertyMetadata(null, OnDisplayPropertyChanged));

		/// <summary>
		/// The vertical movement, in device-independent units, that moves the selection by one item
		/// while dragging. The default is 18.
		/// </summary>
		public static readonly DependencyProperty DragThresholdProperty = DependencyProperty.Register(
			nameof(DragThreshold),
			typeof(double),
			typeof(QEnumParam),
			new FrameworkPropertyMetadata(18.0));

		public static readonly DependencyProperty WrapAroundProperty = DependencyProperty.Register(
			nameof(WrapAround),
			typeof(bool),
			typeof(QEnumParam),
			new FrameworkPropertyMetadata(false));

		public static readonly DependencyProperty UseMouseWheelProperty = DependencyProperty.Register(
			nameof(UseMouseWheel),
			typeof(bool),
			typeof(QEnumParam),
			new FrameworkPropertyMetadata(false));

		public static readonly DependencyProperty DontDragProperty = DependencyProperty.Register(
			nameof(DontDrag),
			typeof(bool),
			typeof(QEnumParam),
			new PropertyMetadata(false));

		private readonly ContextMenu _menu = new ContextMenu();
		private Point _downPoint;
		private Point _lastPoint;
		private double _dragAccumulator;

		public int SelectedIndex
		{
			get => (int)GetValue(SelectedIndexProperty);
			set => SetValue(SelectedIndexProperty, value);
		}

		public int DefaultIndex
		{
			get => (int)GetValue(DefaultIndexProperty);
			set => SetValue(DefaultIndexProperty, value);
		}

		public IEnumerable ItemsSource
		{
			get => (IEnumerable)GetValue(ItemsSourceProperty);
			set => SetValue(ItemsSourceProperty, value);
		}

		public double DragThreshold
		{
			get => (double)GetValue(DragThresholdProperty);
			set => SetValue(DragThresholdProperty, value);
		}

		public bool WrapAround
		{
			get => (bool)GetValue(WrapAroundProperty);
			set => SetValue(WrapAroundProperty, value);
		}

		public bool UseMouseWheel
		{
			get => (bool)GetValue(UseMouseWheelProperty);
			set => SetValue(UseMouseWheelProperty, value);
		}

		public bool DontDrag
		{
			get => (bool)GetValue(DontDragProperty);
			set => SetValue(DontDragProperty, value);
		}

		public object SelectedItem
		{
			get
			{
				// The items are rebuilt on every read. The index is coerced, so an out-of-range
				// SelectedIndex still yields an item.
				var items = ToArray(ItemsSource);

				if (items.Length == 0)
					return null;

				return items[CoerceIndex(SelectedIndex, items.Length)];
			}
		}

		protected override void UpdateCursor()
		{
			if (DontDrag)
			{
				Cursor = null;
				return;
			}

			Cursor = IsBlockedForInput() ? null : Cursors.SizeNS;
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			// Only arms a possible drag. OnMouseMove and OnMouseLeftButtonUp later decide whether
			// it became a drag or a click.
			if (DontDrag || IsBlockedForInput())
				return;

			Focus();
			_pressed = true;
			_dragging = false;
			_dragAccumulator = 0;
			_downPoint = e.GetPosition(this);
			_lastPoint = _downPoint;
			CaptureMouse();
			e.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (DontDrag)
				return;

			if (!_pressed)
			{
				UpdateCursor();
				return;
			}

			if (IsBlockedForInput())
				return;

			var point = e.GetPosition(this);

			if (!_dragging)
			{
				var delta = point - _downPoint;

				// A drag starts only after at least 5 units of vertical travel that also exceeds
				// the horizontal travel. For example, a delta of (3, 6) starts a drag, but (8, 6)
				// does not.
				if (Math.Abs(delta.Y) < 5 || Math.Abs(delta.Y) < Math.Abs(delta.X))
					return;

				_dragging = true;
				BeginInteraction(SelectedIndex);
			}

			// Screen Y grows downward, so moving the pointer up gives a positive dy and raises the
			// index.
			var dy = _lastPoint.Y - point.Y;
			_lastPoint = point;
			Drag(dy);
			e.Handled = true;
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			if (DontDrag)
			{
				OpenEnumMenu();
				e.Handled = true;
				return;
			}

			if (!_pressed)
				return;

			var wasDragging = _dragging;

			_pressed = false;
			_dragging = false;
			ReleaseMouseCapture();

			// A release without a drag counts as a click and opens the menu instead.
			if (wasDragging) EndInteraction(SelectedIndex); else OpenEnumMenu();

			e.Handled = true;
		}

		protected override object? DragEndValue => SelectedIndex;

		protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
		{
			if (IsBlockedForInput())
				return;

			OpenEnumMenu();
			e.Handled = true;
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			// Each wheel event moves exactly one item, whatever the size of Delta.
			if (DontDrag || !UseMouseWheel || IsBlockedForInput())
				return;

			BeginInteraction(SelectedIndex);
			Step(e.Delta > 0 ? 1 : -1);
			EndInteraction(SelectedIndex);
			e.Handled = true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (IsBlockedForInput())
				return;

			if (e.Key == Key.Left || e.Key == Key.Right)
			{
				BeginInteraction(SelectedIndex);
				Step(e.Key == Key.Right ? 1 : -1);
				EndInteraction(SelectedIndex);
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Enter)
			{
				OpenEnumMenu();
				e.Handled = true;
			}
		}

		private void Drag(double dy)
		{
			// While Alt is held, movement is dropped rather than accumulated, and MoveDash is
			// skipped as well.
			if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
				return;

			var items = ToArray(ItemsSource);

			if (items.Length == 0)
				return;

			MoveDash(dy);
			// Movement left over below one threshold carries into the next move. For example, with
			// a threshold of 18, an accumulated 40 gives 2 steps with 4 left over.
			_dragAccumulator += dy;

			var steps = 0;

			while (_dragAccumulator >= DragThreshold)
			{
				steps++;
				_dragAccumulator -= DragThreshold;
			}

			while (_dragAccumulator <= -DragThreshold)
			{
				steps--;
				_dragAccumulator += DragThreshold;
			}

			if (steps != 0)
				SetSelectedIndex(SelectedIndex + steps, items.Length);
		}

		private void Step(int direction)
		{
			var items = ToArray(ItemsSource);

			if (items.Length == 0)
				return;

			SetSelectedIndex(SelectedIndex + direction, items.Length);
			MoveDash(direction);
		}

		private void OpenEnumMenu()
		{
			var items = ToArray(ItemsSource);

			// The menu is anchored to ValueText, so it is not shown while that element is null.
			if (items.Length == 0 || ValueText == null)
				return;

			var selected = CoerceIndex(SelectedIndex, items.Length);

			_menu.Items.Clear();

			for (var i = 0; i < items.Length; i++)
			{
				// Copied on each pass so that every click handler selects its own index rather
				// than the shared loop variable.
				var index = i;
				var item = new MenuItem
				{
					Header = items[i]?.ToString(),
					IsCheckable = true,
					IsChecked = index == selected,
					StaysOpenOnClick = false,
					Tag = index,
					HorizontalContentAlignment = HorizontalAlignment.Left,
					MinWidth = 5
				};

				item.Click += (_, _) =>
				{
					BeginInteraction(SelectedIndex);
					SetSelectedIndex(index, items.Length);
					EndInteraction(SelectedIndex);
				};

				_menu.Items.Add(item);
			}

			_menu.PlacementTarget = ValueText;
			_menu.Placement = PlacementMode.Bottom;
			_menu.IsOpen = true;
		}

		private void SetSelectedIndex(int index, int itemCount)
		{
			var oldValue = SelectedIndex;
			var newValue = CoerceIndex(index, itemCount);

			// Nothing is raised when coercion leaves the index unchanged, for example when
			// stepping past the last item without WrapAround.
			if (newValue == oldValue)
				return;

			RaiseValueChanging(oldValue, newValue);
			// SetCurrentValue leaves any binding on SelectedIndex in place, which SetValue would
			// replace.
			SetCurrentValue(SelectedIndexProperty, newValue);
			UpdateDisplay();
			RaiseValueChange(oldValue, newValue);
		}

		private int CoerceIndex(int index, int itemCount)
		{
			// An empty list maps every index to 0.
			if (itemCount <= 0)
				return 0;

			if (!WrapAround)
				return Math.Clamp(index, 0, itemCount - 1);

			// Adding itemCount before the second modulo maps negative indices into range. For
			// example, index -1 with 4 items gives (-1 + 4) % 4 = 3.
			return (index % itemCount + itemCount) % itemCount;
		}

		protected override void ResetToDefault()
		{
			var items = ToArray(ItemsSource);

			BeginInteraction(SelectedIndex);
			SetSelectedIndex(DefaultIndex, items.Length);
			EndInteraction(SelectedIndex);
		}

		protected override void UpdateDisplay()
		{
			var items = ToArray(ItemsSource);
			var selected = CoerceIndex(SelectedIndex, items.Length);
			var text = items.Length == 0 ? "" : items[selected]?.ToString() ?? "";
			// Compares the raw SelectedIndex, not the coerced one, against DefaultIndex.
			SetResetGlyph(SelectedIndex == DefaultIndex);
			SetValueText(text);
		}

		/// <summary>
		/// An object[] source is returned as it is. Any other sequence is enumerated into a new
		/// array, and null gives an empty array.
		/// </summary>
		private static object[] ToArray(IEnumerable source)
		{
			if (source == null)
				return Array.Empty<object>();

			if (source is object[] array)
				return array;

			var items = new List<object>();

			foreach (var item in source)
				items.Add(item);

			return items.ToArray();
		}

		private static void OnDisplayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((QEnumParam)d).UpdateDisplay();
		}
	}
}
