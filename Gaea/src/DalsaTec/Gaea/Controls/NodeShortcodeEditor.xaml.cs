  /*
   * Edits per-name shortcode overrides against a map of defaults, shown in a filtered DataGrid.
   * Load makes one row per default, sorted by name ignoring case, and seeds each row with its
   * override if one exists, else with the default. Any edit to a row's code re-runs conflict
   * detection over all rows. TryGetOverrides commits pending edits and refuses the result while an
   * overridden row shares a code with another row. Otherwise it merges the rows into a copy of the
   * saved overrides.
   */
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Data;
  using System.Windows.Input;
  using System.Windows.Media;

  namespace DalsaTec.Gaea.Controls
  {
    public partial class NodeShortcodeEditor : UserControl
    {
      private List<ShortcodeRow> _rows = new();
      /// <summary>
      /// TryGetOverrides starts from this copy, so keys for names that are not among the defaults
      /// pass through unchanged.
      /// </summary>
      private Dictionary<string, string> _savedOverrides = new();
      private ListCollectionView _view;

      public NodeShortcodeEditor()
      {
        InitializeComponent();
      }

      public void Load(
        IReadOnlyDictionary<string, string> defaults,
        Dictionary<string, string> overrides)
      {
        // Keeps the caller's comparer, so later key lookups match the same way the caller's
        // dictionary does.
        _savedOverrides = new Dictionary<string, string>(overrides, overrides.Comparer);

        _rows = defaults
          .OrderBy(entry => entry.Key, StringComparer.CurrentCultureIgnoreCase)
          .Select(entry => new ShortcodeRow(
            entry.Key,
            entry.Value,
            overrides.TryGetValue(entry.Key, out string code) ? code : entry.Value))
          .ToList();

        foreach (ShortcodeRow row in _rows)
          row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ShortcodeRow.Code)) UpdateConflicts(); };

        UpdateConflicts();

        _view = new ListCollectionView(_rows) { Filter = MatchesFilter };
        Shortcodes.ItemsSource = _view;
      }

      /// <summary>
      /// Rows are grouped by code, ignoring case. A group is a conflict only if it has more than
      /// one row and at least one of them is overridden, so defaults that clash only with each
      /// other are not flagged. Example: A and B both default to bl, which is no conflict; once C
      /// is set to BL, all three rows are marked.
      /// </summary>
      private void UpdateConflicts()
      {
        var shortcodes = _rows
          .Where(row => row.EffectiveCode.Length > 0)
          .GroupBy(row => row.EffectiveCode, System.StringComparer.OrdinalIgnoreCase)
          .Where(group => group.Count() > 1 && group.Any(row => row.IsOverridden))
          .SelectMany(group => group)
          .ToHashSet();

        foreach (ShortcodeRow row in _rows)
          row.HasConflict = shortcodes.Contains(row);

        if (shortcodes.Any())
          WPF.Visible(txbConflicts);
        else
          WPF.Collapse(txbConflicts);
      }

      public bool TryGetOverrides(
        out Dictionary<string, string> overrides,
        out string error)
      {
        // Assigned before the early returns, so a failed call still hands back the saved overrides
        // unchanged.
        overrides = new Dictionary<string, string>(_savedOverrides, _savedOverrides.Comparer);
        if (!CommitEdit())
        {
          error = "Finish editing the current shortcode.";
          return false;
        }

        UpdateConflicts();
        ShortcodeRow conflict = _rows.FirstOrDefault(row => row.HasConflict && row.IsOverridden);
        if (conflict != null)
        {
          // First cannot fail here, because a flagged row always shares its code with at least one
          // other row.
          ShortcodeRow owner = _rows.First(row => row != conflict
            && string.Equals(row.EffectiveCode, conflict.EffectiveCode, System.StringComparison.OrdinalIgnoreCase));
          error =
            $"\"{conflict.EffectiveCode}\" is already used by {owner.Name}. " +
            $"Choose another shortcode for {conflict.Name}.";
          return false;
        }

        // An overridden row writes its trimmed code. Every other row removes its key, so a row
        // reset or blanked back to its default drops its override.
        foreach (ShortcodeRow row in _rows)
        {
          if (row.IsOverridden)
            overrides[row.Name] = row.EffectiveCode;
          else
            overrides.Remove(row.Name);
        }

        error = null;
        return true;
      }

      private bool MatchesFilter(object item)
      {
        var row = (ShortcodeRow)item;
        if (OverridesOnly.IsChecked == true && !row.IsOverridden)
          return false;

        // An empty search box matches every row, because Contains with an empty string is true.
        string text = SearchBox.Text.Trim();
        return row.Name.Contains(text, System.StringComparison.OrdinalIgnoreCase)
          || row.DefaultCode.Contains(text, System.StringComparison.OrdinalIgnoreCase)
          || row.EffectiveCode.Contains(text, System.StringComparison.OrdinalIgnoreCase);
      }

      private bool CommitEdit()
      {
        // Commits the cell, then the row; if the cell commit fails, the row commit is skipped.
        return Shortcodes.CommitEdit(DataGridEditingUnit.Cell, true)
          && Shortcodes.CommitEdit(DataGridEditingUnit.Row, true);
      }

      private void FilterChanged(object sender, System.Windows.RoutedEventArgs e)
      {
        // The view is refreshed only after a pending edit has committed, because a
        // ListCollectionView cannot refresh while an item is being edited.
        if (_view != null && CommitEdit())
          _view.Refresh();
      }

      private void ResetClicked(object sender, System.Windows.RoutedEventArgs e)
      {
        if (((System.Windows.FrameworkElement)sender).DataContext is ShortcodeRow row && CommitEdit())
        {
          // Setting Code raises its change notification, so conflicts are recomputed. The refresh
          // lets the overrides-only filter hide the row.
          row.Code = row.DefaultCode;
          _view?.Refresh();
        }
      }

      private void Shortcodes_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
      {
        // Acts only when the editor sits inside a ScrollViewer. The grid's wheel event is marked
        // handled, and a new MouseWheel is raised from the editor itself. That event bubbles to
        // the outer scroller instead of scrolling the grid.
        DependencyObject parent = VisualTreeHelper.GetParent(this);
        while (parent != null && parent is not ScrollViewer)
          parent = VisualTreeHelper.GetParent(parent);
        if (parent == null)
          return;

        e.Handled = true;
        RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
          RoutedEvent = MouseWheelEvent
        });
      }

      private sealed class ShortcodeRow : INotifyPropertyChanged
      {
        private string _code;
        private bool _hasConflict;

        public ShortcodeRow(string name, string defaultCode, string code)
        {
          _code = code;
          Name = name;
          DefaultCode = defaultCode;
        }

        public string Name { get; }
        public string DefaultCode { get; }

        /// <summary>
        /// A blank or whitespace Code means the default applies; any other value is trimmed.
        /// </summary>
        public string EffectiveCode => string.IsNullOrWhiteSpace(Code)
          ? DefaultCode
          : Code.Trim();

        /// <summary>
        /// Compared ignoring case, so changing only the letter case does not count as an override.
        /// </summary>
        public bool IsOverridden => !string.Equals(
          EffectiveCode, DefaultCode, System.StringComparison.OrdinalIgnoreCase);

        public bool HasConflict
        {
          get => _hasConflict;
          set
          {
            if (_hasConflict == value)
              return;

            _hasConflict = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasConflict)));
          }
        }

        public string Code
        {
          get => _code;
          set
          {
            // String equality here is case-sensitive, so a change of case alone still notifies.
            if (_code == value)
              return;

            _code = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Code)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOverridden)));
          }
        }

        public event PropertyChangedEventHandler PropertyChanged;
      }
    }
  }
