namespace DalsaTec.Gaea.Commands;

using System;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls;

/// <summary>
/// Central attached properties for binding actions from XAML
/// </summary>
public static class QA {

    /// <summary>
    /// Setting an action id on a FrameworkElement fills in its caption, icon, tooltip and checked
    /// state from the registered action; an id not found in the registry leaves the element
    /// untouched.
    /// </summary>
    public static readonly DependencyProperty ActionIdProperty =
        DependencyProperty.RegisterAttached(
            "ActionId", typeof(string), typeof(QA),
            new FrameworkPropertyMetadata(null, OnActionIdChanged));

    public static readonly DependencyProperty ParameterProperty =
        DependencyProperty.RegisterAttached(
            "Parameter", typeof(object), typeof(QA),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty UseCheckedStateProperty =
        DependencyProperty.RegisterAttached(
            "UseCheckedState", typeof(bool), typeof(QA),
            new FrameworkPropertyMetadata(false));

    public static string GetActionId(DependencyObject obj)
        => (string)obj.GetValue(ActionIdProperty);

    public static void SetActionId(DependencyObject obj, string value)
        => obj.SetValue(ActionIdProperty, value);

    public static object? GetParameter(DependencyObject obj)
        => obj.GetValue(ParameterProperty);

    public static void SetParameter(DependencyObject obj, object? value)
        => obj.SetValue(ParameterProperty, value);

    public static bool GetUseCheckedState(DependencyObject obj)
        => (bool)obj.GetValue(UseCheckedStateProperty);

    public static void SetUseCheckedState(DependencyObject obj, bool value)
        => obj.SetValue(UseCheckedStateProperty, value);

    private static void OnActionIdChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
        // We apply metadata when loaded so layout is present, and so bindings have had a chance to resolve.
        if (obj is not FrameworkElement fe) {
            return;
        }

        // Removing first keeps the handler registered only once when the id changes more than once
        // before or after loading.
        fe.Loaded -= Element_Loaded;
        fe.Loaded += Element_Loaded;

        // Applying immediately as well covers elements that are already loaded when the id is set;
        // the Loaded pass runs again once bindings have resolved.
        ApplyActionMetadata(obj);
    }

    private static void Element_Loaded(object sender, RoutedEventArgs e) {
        if (sender is DependencyObject d) {
            ApplyActionMetadata(d);
        }
    }

    private static void ApplyActionMetadata(DependencyObject obj) {
        var id = GetActionId(obj);
        if (string.IsNullOrWhiteSpace(id)) {
            return;
        }

        if (!QActions.Registry.TryGet(id, out var action)) {
            return;
        }

        // Icon names use dashes for dots, so "file.open" becomes "file-open".
        var cleanIcon = action.Id.Replace(".", "-");

        var param = GetParameter(obj)?.ToString();

        // ---- MenuItem ----
        if (obj is MenuItem mi) {
            // Only a locally set header counts as already set; a header from a style or template
            // is still replaced by the title.
            if (mi.ReadLocalValue(HeaderedItemsControl.HeaderProperty) == DependencyProperty.UnsetValue) {
                mi.Header = action.Title;
            }

            if (string.IsNullOrEmpty(mi.Icon?.ToString())) {
                mi.Icon = cleanIcon;
            }

            // The shortcut text is always overwritten, and an empty shortcut clears it to an empty
            // string.
            mi.InputGestureText = action.Shortcut.GetDisplayString();

            // The checked state is copied only when the element opts in and the action reports a
            // bool state; otherwise the current check is kept.
            if (GetUseCheckedState(mi) && action.TryGetState<bool>(out var miChecked)) {
                mi.IsCheckable = true;
                mi.IsChecked = miChecked;
            }

            if (mi.ToolTip == null) {
                // The parameter text is used only when the description is empty, so one action can
                // show a per-element hint.
                mi.ToolTip = action.Title + ": " + WPF.IfEmpty(action.Description, param);
            }

            return;
        }

        // ---- QButton ----
        if (obj is QButton qb) {
            if (qb.ReadLocalValue(ContentControl.ContentProperty) == DependencyProperty.UnsetValue) {
                qb.Content = action.Title;
            }

            if (string.IsNullOrEmpty(qb.Icon)) {
                qb.Icon = cleanIcon;
            }

            // Only set if not already there
            if (qb.ToolTip == null) {
                qb.ToolTip = action.Title + ": " + WPF.IfEmpty(action.Description, param);
            }

            return;
        }

        // ---- QToggle ----
        if (obj is QToggle qt) {
            if (qt.ReadLocalValue(ContentControl.ContentProperty) == DependencyProperty.UnsetValue) {
                qt.Content = action.Title;
            }

            if (string.IsNullOrEmpty(qt.Icon)) {
                qt.Icon = cleanIcon;
            }

            if (qt.ToolTip == null) {
                // Toggles build their tooltip from the description alone and ignore the parameter.
                qt.ToolTip = action.Title + ": " + action.Description;
            }

            if (GetUseCheckedState(qt) && action.TryGetState<bool>(out var tChecked)) {
                qt.IsChecked = tChecked;
            }

            return;
        }

        // ---- Button ----
        if (obj is Button btn) {
            // Plain buttons get no icon, only content and tooltip.
            if (btn.ReadLocalValue(ContentControl.ContentProperty) == DependencyProperty.UnsetValue) {
                btn.Content = action.Title;
            }

            if (btn.ToolTip == null) {
                btn.ToolTip = action.Title + ": " + WPF.IfEmpty(action.Description, param);
            }

            return;
        }

        // ---- ToggleButton ----
        if (obj is System.Windows.Controls.Primitives.ToggleButton tb) {
            if (tb.ReadLocalValue(ContentControl.ContentProperty) == DependencyProperty.UnsetValue) {
                tb.Content = action.Title;
            }

            if (tb.ToolTip == null) {
                tb.ToolTip = action.Title + ": " + action.Description;
            }

            if (GetUseCheckedState(tb) && action.TryGetState<bool>(out var tbChecked)) {
                tb.IsChecked = tbChecked;
            }

            return;
        }
    }

}
