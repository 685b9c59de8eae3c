/*
 * Keeps a fixed number of MemoryDot slots, where a null slot is empty, and draws them as clickable
 * items in the template's PART_Grid. EnsureItems sizes the slot array from DotCount, and every
 * public entry point calls it first. Store, Delete and ResetAll change slots, raise their event
 * and then rebuild every grid child. Recall only reads a slot and raises its event. A primary
 * click stores into an empty slot or recalls a filled one, and each item's context menu offers
 * store or replace, recall, delete and reset all. RebuildDots does nothing until OnApplyTemplate
 * has found the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalsaTec.Gaea.Controls
{
  public sealed class MemoryDotControl : Control
  {
    private UniformGrid _grid;
    /// <summary>
    /// A null entry is an empty slot. The array starts empty, and the constructor's EnsureItems
    /// call gives it the default DotCount of nine slots before any template exists.
    /// </summary>
    private MemoryDot[] _items = Array.Empty<MemoryDot>();

    public static readonly DependencyProperty DotCountProperty = DependencyProperty.Register(
        nameof(DotCount), typeof(int), typeof(MemoryDotControl),
        new PropertyMetadata(9, OnDotCountChanged));

    public static readonly DependencyProperty CurrentMemoryDotProperty = DependencyProperty.Register(
        nameof(CurrentMemoryDot), typeof(MemoryDot), typeof(MemoryDotControl),
        new PropertyMetadata(null));

    public static readonly DependencyProperty DotSizeProperty = DependencyProperty.Register(
        nameof(DotSize), typeof(double), typeof(MemoryDotControl),
        new PropertyMetadata(12.0, OnVisualPropertyChanged));

    public static readonly DependencyProperty DotMarginProperty = DependencyProperty.Register(
        nameof(DotMargin), typeof(Thickness), typeof(MemoryDotControl),
        new PropertyMetadata(new Thickness(2), OnVisualPropertyChanged));

    /// <summary>
    /// Passed straight to the grid; the default 0 lets UniformGrid choose the column count from the
    /// number of children.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
        nameof(Columns), typeof(int), typeof(MemoryDotControl),
        new PropertyMetadata(0, OnVisualPropertyChanged));

    static MemoryDotControl()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(MemoryDotControl),
        new FrameworkPropertyMetadata(typeof(MemoryDotControl)));
    }

    public MemoryDotControl()
    {
      EnsureItems();
    }

    public int DotCount
    {
      get => (int)GetValue(DotCountProperty);
      set => SetValue(DotCountProperty, value);
    }

    public int Columns
    {
      get => (int)GetValue(ColumnsProperty);
      set => SetValue(ColumnsProperty, value);
    }

    public MemoryDot CurrentMemoryDot
    {
      get => (MemoryDot)GetValue(CurrentMemoryDotProperty);
      set => SetValue(CurrentMemoryDotProperty, value);
    }

    public double DotSize
    {
      get => (double)GetValue(DotSizeProperty);
      set => SetValue(DotSizeProperty, value);
    }

    public Thickness DotMargin
    {
      get => (Thickness)GetValue(DotMarginProperty);
      set => SetValue(DotMarginProperty, value);
    }

    /// <summary>
    /// The getter returns a new list each time, so changing that list changes no slot. The setter
    /// clears every slot, then copies at most as many entries as there are slots. Entries that are
    /// not MemoryDot leave their slot empty, and extra entries are dropped. No Stored or Deleted
    /// events are raised here.
    /// </summary>
    public List<object> Items
    {
      get
      {
        EnsureItems();
        return _items.Cast<object>().ToList();
      }
      set
      {
        EnsureItems();
        Array.Clear(_items);

        if (value != null)
        {
          int count = Math.Min(value.Count, _items.Length);
          for (int i = 0; i < count; i++)
          {
            if (value[i] is MemoryDot dot)
              _items[i] = dot;
          }
        }

        RebuildDots();
      }
    }

    public event EventHandler<MemoryDotEventArgs> DotStored;
    public event EventHandler<MemoryDotEventArgs> DotRecalled;
    public event EventHandler<MemoryDotEventArgs> DotDeleted;
    public event EventHandler AllReset;

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();

      EnsureItems();

      _grid = GetTemplateChild("PART_Grid") as UniformGrid;
      RebuildDots();
    }

    /// <summary>
    /// Overwrites the slot whether or not it was filled. DotStored is raised before the grid is
    /// rebuilt. Returns true on success, and a bad index throws instead of returning false.
    /// </summary>
    public bool Store(int index, MemoryDot dot)
    {
      ArgumentNullException.ThrowIfNull(dot);

      EnsureItems();
      ValidateIndex(index);

      _items[index] = dot;

      DotStored?.Invoke(this, new MemoryDotEventArgs(index, dot));
      RebuildDots();

      return true;
    }

    /// <summary>
    /// Falls back to a new MemoryDot when CurrentMemoryDot is null, so a click on an empty slot
    /// fills it.
    /// </summary>
    public bool Store(int index)
    {
      return Store(index, CurrentMemoryDot ?? new MemoryDot());
    }

    /// <summary>
    /// For an empty slot this returns false with dot null and raises no event. No slot changes, so
    /// the grid is not rebuilt.
    /// </summary>
    public bool Recall(int index, out MemoryDot dot)
    {
      EnsureItems();
      ValidateIndex(index);

      dot = _items[index];

      if (dot == null)
        return false;

      DotRecalled?.Invoke(this, new MemoryDotEventArgs(index, dot));
      return true;
    }

    /// <summary>
    /// Discards the success flag; an empty slot yields null.
    /// </summary>
    public MemoryDot Recall(int index)
    {
      Recall(index, out var dot);
      return dot;
    }

    public bool Delete(int index)
    {
      EnsureItems();
      ValidateIndex(index);

      var dot = _items[index];

      if (dot == null)
        return false;

      _items[index] = null;

      DotDeleted?.Invoke(this, new MemoryDotEventArgs(index, dot));
      RebuildDots();

      return true;
    }

    public void ResetAll()
    {
      EnsureItems();
      Array.Clear(_items);

      AllReset?.Invoke(this, EventArgs.Empty);
      RebuildDots();
    }

    public bool IsStored(int index)
    {
      EnsureItems();
      ValidateIndex(index);

      return _items[index] != null;
    }

    public MemoryDot GetDot(int index)
    {
      EnsureItems();
      ValidateIndex(index);

      return _items[index];
    }

    public void Refresh()
    {
      EnsureItems();
      RebuildDots();
    }

    /// <summary>
    /// The primary click acts by slot state: a filled slot is recalled and an empty one is stored.
    /// </summary>
    private void HandlePrimaryClick(int index)
    {
      if (IsStored(index))
      {
        Recall(index);
        return;
      }

      Store(index);
    }

    /// <summary>
    /// The size is max(1, DotCount), so a count of 0 or less still gives one slot. Array.Resize
    /// keeps the leading slots: going from 9 to 4 keeps slots 0 to 3 and loses the rest, while
    /// growing appends empty slots.
    /// </summary>
    private void EnsureItems()
    {
      int target = Math.Max(1, DotCount);

      if (_items.Length == target)
        return;

      Array.Resize(ref _items, target);
    }

    /// <summary>
    /// Every call discards and recreates all items and their menus, so per-item state does not
    /// survive a rebuild.
    /// </summary>
    private void RebuildDots()
    {
      if (_grid == null)
        return;

      EnsureItems();

      _grid.Children.Clear();
      _grid.Columns = Columns;

      for (int i = 0; i < _items.Length; i++)
      {
        // A for loop shares one variable across iterations. Without this copy, every click handler
        // would see the final value, which is one past the last slot, and ValidateIndex would
        // throw.
        int index = i;
        var dot = _items[index];

        var dotItem = new MemoryDotItem
        {
          Index = index,
          IsStored = dot != null,
          Label = dot?.Label ?? string.Empty,
          ToolTip = dot?.Label ?? "Empty",
          Width = DotSize,
          Height = DotSize,
          Margin = DotMargin
        };

        dotItem.Click += (_, _) => HandlePrimaryClick(index);
        dotItem.ContextMenu = CreateContextMenu(index);

        _grid.Children.Add(dotItem);
      }
    }

    /// <summary>
    /// Headers and enabled states are fixed from the slot's state when the menu is built. They stay
    /// current because Store, Delete and ResetAll each rebuild the grid.
    /// </summary>
    private ContextMenu CreateContextMenu(int index)
    {
      bool stored = IsStored(index);

      var menu = new ContextMenu();

      var store = new MenuItem
      {
        Header = stored ? "Replace" : "Store"
      };
      store.Click += (_, _) => Store(index);

      var recall = new MenuItem
      {
        Header = "Recall",
        IsEnabled = stored
      };
      recall.Click += (_, _) => Recall(index);

      var delete = new MenuItem
      {
        Header = "Delete",
        IsEnabled = stored
      };
      delete.Click += (_, _) => Delete(index);

      var resetAll = new MenuItem
      {
        Header = "Reset All"
      };
      resetAll.Click += (_, _) => ResetAll();

      menu.Items.Add(store);
      menu.Items.Add(recall);
      menu.Items.Add(delete);
      menu.Items.Add(new Separator());
      menu.Items.Add(resetAll);

      return menu;
    }

    /// <summary>
    /// With nine slots the valid range is 0 to 8, and the message states that range.
    /// </summary>
    private void ValidateIndex(int index)
    {
      if (index < 0 || index >= _items.Length)
        throw new ArgumentOutOfRangeException(nameof(index), index,
          $"Index must be between 0 and {_items.Length - 1}.");
    }

    /// <summary>
    /// RebuildDots resizes only once the grid exists, so the array is resized here first to follow
    /// DotCount even before the template is applied.
    /// </summary>
    private static void OnDotCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (d is not MemoryDotControl control)
        return;

      control.EnsureItems();
      control.RebuildDots();
    }

    private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (d is MemoryDotControl control)
        control.RebuildDots();
    }
  }
}
