/*
 * A popup command palette that lists registered actions and runs the chosen one. Typing restarts a
 * 60 ms dispatcher timer, and its tick calls RefreshSearch. That method fills Results with the
 * favorite actions when the query is empty, or otherwise with up to MaxResults search hits whose
 * handlers take no parameters, and then selects the first row. Preview key handling moves the
 * selection, Enter executes and Escape closes. A successful execution raises ActionExecuted and
 * closes the popup. Favorites is a static list, so toggling a favorite affects every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Commands;
using Color = System.Windows.Media.Color;
using Orientation = System.Windows.Controls.Orientation;
using Timer = System.Threading.Timer;

namespace DalsaTec.Gaea.Popups;

/// <summary>
/// Interaction logic for CommandFinder.xaml
/// </summary>
public partial class CommandFinder : Popup
{
    public sealed class CommandResult
    {
        public CommandResult(QAction action)
        {
            Action = action;
        }

        public QAction Action { get; }

        public string Title => Action.Title;

        public string Description => Action.Description;

        public string Category => Action.Category;

        /// <summary>
        /// Reads the shared static Favorites list on each access, so it reflects toggles made by
        /// any instance.
        /// </summary>
        public bool IsFavorite => Favorites.Contains(Action.Id);

        public string Icon => Action.Icon;

        public string ShortcutText
        {
            get
            {
                // Spaces out the separators, e.g. "Ctrl+E" becomes "Ctrl + E". A "None" or blank
                // value becomes empty, which makes ShortcutVisibility collapse.
                var value = Action.Shortcut.ToString().Replace("+", " + ");
                return string.IsNullOrWhiteSpace(value) || value == "None" ? "" : value;
            }
        }

        public Visibility ShortcutVisibility => string.IsNullOrWhiteSpace(ShortcutText) ? Visibility.Collapsed : Visibility.Visible;
    }

    private readonly DispatcherTimer searchTimer;

    private static List<string> Favorites = new List<string> { "build.export","build.settings","bake.clear-passive-cache", "node.combine-inputs", "node.cycle-render-intent", };

    public event Action<QAction>? ActionExecuted;

    public ObservableCollection<CommandResult> Results { get; } = new();

    public int MaxResults { get; set; } = 40;

    public CommandFinder()
    {
        InitializeComponent();

        searchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(60)
        };
        // Stopping inside Tick makes the timer one-shot, so each restart produces a single search.
        searchTimer.Tick += (_, _) =>
        {
            searchTimer.Stop();
            RefreshSearch();
        };

        DataContext = this;
    }

    public void Open(string initialText = "")
    {
        txtSearch.Text = initialText;
        RefreshSearch();
        FocusSearch();
    }

    private void CommandFinder_OnLoaded(object sender, RoutedEventArgs e)
    {
        Open();
    }

    private void TxtSearch_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Stop followed by Start resets the interval, so the search runs 60 ms after the last
        // keystroke.
        searchTimer.Stop();
        searchTimer.Start();
    }

    private void CommandFinder_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        var searchHasFocus = txtSearch.IsKeyboardFocusWithin;
        var resultsHaveFocus = lstCommands.IsKeyboardFocusWithin;

        // Enter only executes with no modifiers held, while Escape closes regardless of modifiers.
        if (e.Key == Key.Enter && modifiers == ModifierKeys.None)
        {
            ExecuteSelected();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            IsOpen = false;
            e.Handled = true;
            return;
        }

        // Navigation keys are left alone whenever any modifier is held.
        if (modifiers != ModifierKeys.None)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                MoveSelection(1);
                e.Handled = true;
                break;

            case Key.Up:
                MoveSelection(-1);
                e.Handled = true;
                break;

            case Key.PageDown:
                MoveSelection(8);
                e.Handled = true;
                break;

            case Key.PageUp:
                MoveSelection(-8);
                e.Handled = true;
                break;

            case Key.Home:
                // Home and End act on the list only when it has focus. In the search box they keep
                // their normal caret behavior.
                if (resultsHaveFocus && !searchHasFocus)
                {
                    SelectIndex(0);
                    e.Handled = true;
                }
                break;

            case Key.End:
                if (resultsHaveFocus && !searchHasFocus)
                {
                    SelectIndex(Results.Count - 1);
                    e.Handled = true;
                }
                break;
        }
    }

    private void RefreshSearch()
    {
        var query = txtSearch.Text;

        CommandResult[] results;

        // Empty query = favorite commands, not every command in the app
        if (WPF.IsEmpty(query))
        {
            results = QActions.Registry.All
                .Where(x => Favorites.Contains(x.Id))
                .Select(x => new CommandResult(x))
                .ToArray();
        }
        else
        {
            // Asks for four times MaxResults (160 by default), so that after dropping actions that
            // need parameters there are usually still enough left to take MaxResults.
            results = QActions.Registry
                .Search(query, MaxResults * 4)
                .Where(CanAppearInPalette)
                .Select(x => new CommandResult(x))
                .Take(MaxResults)
                .ToArray();
        }

        Results.Clear();

        foreach (var result in results)
        {
            Results.Add(result);
        }

        txtEmpty.Text = string.IsNullOrWhiteSpace(query)
            ? "No commands registered"
            : "No matching commands";

        // The message is shown only when the list is empty.
        txtEmpty.Visibility = Results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        SelectFirstRunnable();
    }
    
    private static bool CanAppearInPalette(QAction action)
    {
        // A null Handler gives null, which is not equal to 0, so such actions are excluded. The
        // favorites path for an empty query does not apply this filter.
        return action.Handler?.Method.GetParameters().Length == 0;
    }

    private void SelectFirstRunnable()
    {
        if (Results.Count == 0)
        {
            lstCommands.SelectedIndex = -1;
            return;
        }

        // FirstOrDefault over all results, so this selects index 0 whenever Results is non-empty.
        var first = Results
            .Select((x, i) => new { Item = x, Index = i })
            .FirstOrDefault();

        SelectIndex(first?.Index ?? 0);
    }

    private void MoveSelection(int delta)
    {
        if (Results.Count == 0)
        {
            return;
        }

        var current = lstCommands.SelectedIndex;

        // With no current selection, a move selects the first row instead of stepping from -1.
        if (current < 0)
        {
            SelectFirstRunnable();
            return;
        }

        // Clamped to the list, e.g. a current row of 3 with PageUp (-8) gives 0.
        SelectIndex(Math.Clamp(current + delta, 0, Results.Count - 1));
    }

    private void SelectIndex(int index)
    {
        if (Results.Count == 0)
        {
            return;
        }

        // Clamping makes out-of-range requests safe. ScrollIntoView keeps the chosen row visible.
        index = Math.Clamp(index, 0, Results.Count - 1);

        lstCommands.SelectedIndex = index;
        lstCommands.ScrollIntoView(Results[index]);
    }

    private void ExecuteSelected()
    {
        // Falls back to the first result when nothing is selected. This is null when the list is
        // empty, and Execute ignores null.
        var item = lstCommands.SelectedItem as CommandResult ?? Results.FirstOrDefault();
        Execute(item);
    }

    private void Execute(CommandResult? item)
    {
        if (item == null)
        {
            return;
        }

        // If the command does not run, the popup stays open and the event is not raised.
        if (!QActions.Execute(item.Action.Id))
        {
            return;
        }

        ActionExecuted?.Invoke(item.Action);
        IsOpen = false;
    }

    private void FocusSearch()
    {
        // Queued at Input priority rather than done inline. SelectAll makes new typing replace any
        // initial text.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            txtSearch.Focus();
            Keyboard.Focus(txtSearch);
            txtSearch.SelectAll();
        }), DispatcherPriority.Input);
    }

    public void Show()
    {
        IsOpen = true;
        Open();
    }

    private void MenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // Toggles the favorite state of the selected row, or of the first row if nothing is
        // selected.
        var item = (lstCommands.SelectedItem as CommandResult) ?? Results.FirstOrDefault();
        
        var action = item.Action.Id;
        if (Favorites.Contains(action))
        {
            Favorites.Remove(action);
        } else Favorites.Add(action);
    }

    private void LstCommands_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox list)
            return;

        // Hit-tests at the cursor and walks up to the owning ListBoxItem, so a release over empty
        // list space runs nothing.
        var hitResult = VisualTreeHelper.HitTest(list, e.GetPosition(list));
        var item = WPF.FindAncestor<ListBoxItem>(hitResult?.VisualHit)?.DataContext as CommandResult;

        if (item != null)
        {
            Execute(item);
        }
    }
}
