/*
 * Lets XAML link a menu item, button or toggle to a registered action through the attached
 * ActionId, Parameter and UseCheckedState values. Setting the id fills in the control at once and
 * hooks its Loaded event, which fills it in again on every load, so the checked state follows the
 * registry at load time. ApplyActionMetadata looks the action up in QActions.Registry and keeps
 * any title, icon or tooltip the control already has.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Controls;

namespace DalsaTec.Gaea.Commands;

public static class ActionBinding {
    /// <summary>
    /// Only this property has a change callback, so a change to Parameter or UseCheckedState shows
    /// only at the next Loaded or the next id change.
    /// </summary>
    public static readonly DependencyProperty ActionIdProperty =
        DependencyProperty.RegisterAttached(
            "ActionId",
            typeof(string),
            typeof(ActionBinding),
            new FrameworkPropertyMetadata(null, OnActionIdChanged));

    public static readonly DependencyProperty ParameterProperty =
        DependencyProperty.RegisterAttached(
            "Parameter",
            typeof(object),
            typeof(ActionBinding),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty UseCheckedStateProperty =
        DependencyProperty.RegisterAttached(
            "UseCheckedState",
            typeof(bool),
            typeof(ActionBinding),
            new FrameworkPropertyMetadata(false));

    public static string? GetActionId(DependencyObject obj) =>
        (string?)obj.GetValue(ActionIdProperty);

    public static void SetActionId(DependencyObject obj, string? value) =>
        obj.SetValue(ActionIdProperty, value);

    public static object? GetParameter(DependencyObject obj) =>
        obj.GetValue(ParameterProperty);

    public static void SetParameter(DependencyObject obj, object? value) =>
        obj.SetValue(ParameterProperty, value);

    public static bool GetUseCheckedState(DependencyObject obj) =>
        (bool)obj.GetValue(UseCheckedStateProperty);

    public static void SetUseCheckedState(DependencyObject obj, bool value) =>
        obj.SetValue(UseCheckedStateProperty, value);

    private static void OnActionIdChanged(
        DependencyObject obj,
        DependencyPropertyChangedEventArgs e) {
        if (obj is not FrameworkElement) {
            return;
        }

        if (obj is FrameworkElement f) {
            // Removing the handler first keeps a single handler per element, however often the id
            // changes.
            f.Loaded -= Element_Loaded;
            f.Loaded += Element_Loaded;
        }

        // Applying now covers elements that are already loaded; if UseCheckedState or Parameter is
        // set after the id, only the Loaded pass sees it.
        ApplyActionMetadata(obj);
    }

    private static void Element_Loaded(object? sender,
        RoutedEventArgs e) {
        if (sender is DependencyObject o) {
            ApplyActionMetadata(o);
        }
    }

    private static void ApplyActionMetadata(DependencyObject obj) {
        string? id = GetActionId(obj);
        // A blank or unregistered id leaves the control unchanged.
        if (string.IsNullOrWhiteSpace(id)) {
            return;
        }

        if (!QActions.Registry.TryGet(id, out QAction action)) {
            return;
        }

        // Dots become dashes, so id "view.grid" gives the icon name "view-grid".
        string iconName = action.Id.Replace(".", "-");
        string? parameter = GetParameter(obj)?.ToString();

        // QButton and QToggle come before the base Button and ToggleButton cases, because only the
        // first matching case runs.
        switch (obj) {
            case MenuItem m: {
                // UnsetValue means nothing, not even a binding, was set on the element itself, so
                // a header given in XAML is kept.
                if (m.ReadLocalValue(MenuItem.HeaderProperty)
                    == DependencyProperty.UnsetValue) {
                    m.Header = action.Title;
                }

                if (string.IsNullOrEmpty(m.Icon?.ToString())) {
                    m.Icon = iconName;
                }

                // Always overwritten, so an action without a shortcut gets empty gesture text.
                m.InputGestureText = action.Shortcut.GetDisplayString();

                if (GetUseCheckedState(m)
                    && action.TryGetState(out bool mState)) {
                    // The item becomes checkable only when UseCheckedState is on and the action
                    // reports a state.
                    m.IsCheckable = true;
                    m.IsChecked = mState;
                }

                // Set only while null, so later Loaded passes keep the first tooltip.
                if (m.ToolTip == null) {
                    m.ToolTip = action.Title + ": "
                        + WPF.IfEmpty(action.Description, parameter);
                }

                break;
            }

            case QButton b: {
                if (b.ReadLocalValue(ContentControl.ContentProperty)
                    == DependencyProperty.UnsetValue) {
                    b.Content = action.Title;
                }

                if (string.IsNullOrEmpty(b.Icon)) {
                    b.Icon = iconName;
                }

                if (b.ToolTip == null) {
                    b.ToolTip = action.Title + ": "
                        + WPF.IfEmpty(action.Description, parameter);
                }

                break;
            }

            case QToggle q: {
                if (q.ReadLocalValue(ContentControl.ContentProperty)
                    == DependencyProperty.UnsetValue) {
                    q.Content = action.Title;
                }

                if (string.IsNullOrEmpty(q.Icon)) {
                    q.Icon = iconName;
                }

                if (q.ToolTip == null) {
                    // Toggles show the description alone, without the parameter that buttons and
                    // menu items pass to WPF.IfEmpty.
                    q.ToolTip = action.Title + ": " + action.Description;
                }

                if (GetUseCheckedState(q)
                    && action.TryGetState(out bool qState)) {
                    // Unlike the menu item, the toggle is not made checkable here; only IsChecked
                    // is set.
                    q.IsChecked = qState;
                }

                break;
            }

            case Button b: {
                if (b.ReadLocalValue(ContentControl.ContentProperty)
                    == DependencyProperty.UnsetValue) {
                    b.Content = action.Title;
                }

                if (b.ToolTip == null) {
                    b.ToolTip = action.Title + ": "
                        + WPF.IfEmpty(action.Description, parameter);
                }

                break;
            }

            case ToggleButton t: {
                if (t.ReadLocalValue(ContentControl.ContentProperty)
                    == DependencyProperty.UnsetValue) {
                    t.Content = action.Title;
                }

                if (t.ToolTip == null) {
                    t.ToolTip = action.Title + ": " + action.Description;
                }

                if (GetUseCheckedState(t)
                    && action.TryGetState(out bool tState)) {
                    t.IsChecked = tState;
                }

                break;
            }
        }
    }
}
