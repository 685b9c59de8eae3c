/*
 * A menu item that asks before it removes. A right-click turns its header into a red "Remove?",
 * and the next left-click runs the remove action instead of the normal one. Moving the mouse away,
 * the parent submenu closing, or the item unloading restores the saved header and color.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea;

public class RemovableMenuItem : MenuItem
{
    private const string RemoveText = "Remove?";
    private readonly Action _onClick;
    private readonly Action _onRemove;
    private object _originalHeader;
    private bool _isRemoving;
    /// <summary>
    /// The parent is remembered so the SubmenuClosed handler can be detached later.
    /// </summary>
    private MenuItem _parentMenu;

    public RemovableMenuItem(Action onClick, Action onRemove)
    {
        _onClick = onClick;
        _onRemove = onRemove;

        PreviewMouseLeftButtonDown += OnLeftClick;
        PreviewMouseRightButtonDown += OnRightClick;
        MouseLeave += (_, _) => Reset();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so the handler is detached from the old parent first to
        // avoid subscribing twice.
        if (_parentMenu != null)
            _parentMenu.SubmenuClosed -= OnParentSubmenuClosed;

        _parentMenu = ItemsControlFromItemContainer(this) as MenuItem;

        if (_parentMenu != null)
            _parentMenu.SubmenuClosed += OnParentSubmenuClosed;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_parentMenu != null)
        {
            _parentMenu.SubmenuClosed -= OnParentSubmenuClosed;
            _parentMenu = null;
        }
        Reset();
    }

    private void OnParentSubmenuClosed(object sender, RoutedEventArgs e)
    {
        // SubmenuClosed is routed and also arrives from nested submenus. Only the parent's own
        // close resets the item.
        if (e.OriginalSource == _parentMenu)
            Reset();
    }

    private void OnLeftClick(object sender, MouseButtonEventArgs e)
    {
        if (_isRemoving)
            _onRemove?.Invoke();
        else
            _onClick?.Invoke();
        // Handling the preview event stops MenuItem's own mouse-down processing from running as
        // well.
        e.Handled = true;
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        if (!_isRemoving)
        {
            // The header is saved only on the first right-click, so a second right-click cannot
            // overwrite it with "Remove?".
            _originalHeader = Header;
            Header = RemoveText;
            Foreground = (Brush)FindResource("Red4");
            _isRemoving = true;
        }
        e.Handled = true;
    }

    public void Reset()
    {
        // Returns early when not in remove mode, so every trigger can call it without checks.
        if (!_isRemoving) return;
        Header = _originalHeader;
        Foreground = (Brush)FindResource("Menu-Foreground");
        _originalHeader = null;
        _isRemoving = false;
    }
}
