/*
 * Builds an editor panel for a Colorize layer from two range sliders, five value sliders and a
 * blend-mode combo box. The constructor creates the widgets, arranges them into rows, and then
 * binds each slider by name, through reflection, to a public instance property of Target. When a
 * slider changes, the control copies that slider's PropertyInfo into Property and raises its own
 * Changed event. The combo box instead writes Blend directly on the layer. SetDefault and
 * RefreshFromTarget forward to every slider, and RefreshFromTarget also re-selects the layer's
 * current blend mode in the combo box.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Nodes.V3;
using Control = System.Windows.Controls.Control;
using Orientation = System.Windows.Controls.Orientation;
using GaeaBlendMode = DalsaTec.Gaea.Nodes.BlendMode;
using Grid = System.Windows.Controls.Grid;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Provides a reusable set of QuickMask sliders that bind directly to the Colorize v3 node properties.
/// </summary>
/// <remarks>
/// <para>
/// This control surfaces the eight QuickMask related properties that the Colorize v3 node exposes. Each slider
/// is wired to supply the <see cref="Target"/> instance and the reflected <see cref="Property"/>. Whenever a
/// slider raises its <see cref="SliderEditor.Changed"/> event the control reflects the most recent
/// <see cref="SliderEditor.Property"/> back through <see cref="Property"/> and propagates its own
/// <see cref="Changed"/> notification.
/// </para>
/// </remarks>
public sealed class QuickMaskControl : ContentControl, IEditorControl
{
    private readonly SliderY _heightRange;
    private readonly SliderEditor _heightFalloff;
    private readonly SliderY _slopeRange;
    private readonly SliderEditor _slopeFalloff;
    private readonly SliderEditor _warpStrength;
    private readonly SliderEditor _warpSize;
    private readonly SliderEditor _blend;
    private readonly ComboBox _blendMode;
    private readonly Colorize _layer;

    public QuickMaskControl(IPropable target, PropertyInfo property)
    {
        // A null target throws at once. The blend-mode combo box reads and writes through _layer,
        // so that part needs target to be a Colorize.
        Target = target ?? throw new ArgumentNullException(nameof(target));
        Property = property;
        _layer = target as Colorize;

        _heightRange = CreateRangeSlider("Accent-Purple");
        // The two falloff sliders get Curve 2, and all other value sliders keep the default of 0.
        _heightFalloff = CreateValueSlider("Accent-Purple", 2);
        _slopeRange = CreateRangeSlider("Accent-Teal");
        _slopeFalloff = CreateValueSlider("Accent-Teal", 2);
        _warpStrength = CreateValueSlider("Accent-Magenta");
        _warpSize = CreateValueSlider("Accent-Magenta");
        _blend = CreateValueSlider("Accent-Blue");
        // A NaN height lets the blend slider size to its row, and MinHeight 10 replaces the 22 set
        // by CreateValueSlider.
        _blend.MinHeight = 10;
        _blend.Height = double.NaN;

        _blendMode = new ComboBox
        {
            Margin = new Thickness(8, 0, 0, 0),
            SelectedIndex = 0, // start at first item
        };
        _blendMode.SetResourceReference(StyleProperty, "LiteComboBox");
        _blendMode.ItemsSource = Enum.GetValues<GaeaBlendMode>();
        // The initial selection is set before the SelectionChanged handler is attached, so syncing
        // from the layer does not raise Changed.
        _blendMode.SelectedItem = _layer.Blend;
        _blendMode.SelectionChanged += (_, _) =>
        {
            // The equality check means that re-selecting the layer's current mode writes nothing
            // and raises nothing. RefreshFromTarget relies on this when it resyncs the combo box.
            if (_blendMode.SelectedItem is GaeaBlendMode mode && !EqualityComparer<GaeaBlendMode>.Default.Equals(_layer.Blend, mode))
            {
                _layer.Blend = mode;
                RaiseChanged();
            }
        };

        // Build the layout.
        Content = CreateLayout();

        // GetPropertyInfo throws MissingMemberException if Target's type lacks any of these names,
        // so construction fails for such targets. Each range slider resolves to the SliderY
        // overload, and _blend is bound to Influence2.
        AssignSlider(_heightFalloff, nameof(Colorize.HeightFalloff));
        AssignSlider(_slopeFalloff, nameof(Colorize.SlopeFalloff));
        AssignSlider(_heightRange, nameof(Colorize.HeightRange));
        AssignSlider(_slopeRange, nameof(Colorize.SlopeRange));
        AssignSlider(_warpStrength, nameof(Colorize.WarpStrength));
        AssignSlider(_warpSize, nameof(Colorize.WarpSize));
        AssignSlider(_blend, nameof(Colorize.Influence2));
    }

    /// <inheritdoc cref="IEditorControl.Target"/>
    public IPropable Target { get; set; }

    /// <inheritdoc cref="IEditorControl.Node"/>
    public IPropable Node { get; set; }

    /// <inheritdoc cref="IEditorControl.Property"/>
    public PropertyInfo Property { get; set; }

    /// <inheritdoc cref="IEditorControl.Editor"/>
    public EditorBase Editor { get; set; }

    /// <inheritdoc cref="IEditorControl.Changed"/>
    public event IEditorControl.ChangedHandler Changed;

    public void SetDefault()
    {
        _heightRange.SetDefault();
        _heightFalloff.SetDefault();
        _slopeRange.SetDefault();
        _slopeFalloff.SetDefault();
        _warpStrength.SetDefault();
        _warpSize.SetDefault();
        _blend.SetDefault();
    }

    /// <inheritdoc cref="IEditorControl.RefreshFromTarget"/>
    public void RefreshFromTarget()
    {
        _heightRange.RefreshFromTarget();
        _heightFalloff.RefreshFromTarget();
        _slopeRange.RefreshFromTarget();
        _slopeFalloff.RefreshFromTarget();
        _warpStrength.RefreshFromTarget();
        _warpSize.RefreshFromTarget();
        _blend.RefreshFromTarget();
        // Because the handler ignores a mode equal to the layer's Blend, this resync does not fire
        // Changed.
        _blendMode.SelectedItem = _layer.Blend;
    }

    /// <inheritdoc cref="IEditorControl.RaiseChanged"/>
    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }

    private FrameworkElement CreateBlendRow()
    {
        var row = new DockPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            LastChildFill = true
        };
        // LastChildFill stretches the last child added, so the combo box is docked right and added
        // first, and _blend, added last, takes the remaining width.
        DockPanel.SetDock(_blendMode, Dock.Right); // fixes width
        row.Children.Add(_blendMode);
        row.Children.Add(_blend);

        return row;
    }

    private FrameworkElement CreateLayout()
    {
        var root = new StackPanel
        {
            Margin = new Thickness(24, 0, 0, 0)
        };

        // rows
        root.Children.Add(CreateRangeRow(_heightRange, _heightFalloff));
        root.Children.Add(CreateRangeRow(_slopeRange, _slopeFalloff));

        // Section divider
        root.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 0) });

        // With Rows 1 the two warp sliders share the width equally, and their inner margins of 4
        // each leave an 8-pixel gap between them.
        var grid = new UniformGrid { Rows = 1, Margin = new Thickness(0, 8, 0, 0), };
        _warpSize.Margin = new Thickness(0, 0, 4, 0);
        _warpStrength.Margin = new Thickness(4, 0, 0, 0);
        grid.Children.Add(_warpSize);
        grid.Children.Add(_warpStrength);
        root.Children.Add(grid);

        // footer row with blend slider + blend mode
        root.Children.Add(CreateBlendRow());

        return root;
    }

    private static Grid CreateRangeRow(SliderY rangeSlider, SliderEditor falloffSlider)
    {
        var grid = new Grid();
        // The star widths split the row 7 to 3. For a 300-pixel row, the range slider gets 210 and
        // the falloff column 90, of which the falloff slider's 12-pixel left margin takes a part.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });

        rangeSlider.Margin = new Thickness(0, 4, 0, 4);
        falloffSlider.Margin = new Thickness(12, 4, 0, 4);

        Grid.SetColumn(rangeSlider, 0);
        Grid.SetColumn(falloffSlider, 1);

        grid.Children.Add(rangeSlider);
        grid.Children.Add(falloffSlider);

        return grid;
    }

    private SliderY CreateRangeSlider(string resourceKey)
    {
        return new SliderY
        {
            MinWidth = 50,
            Background = FindBrush(resourceKey),
            Padding = new Thickness(0, 0, 2, 0),
        };
    }

    private SliderEditor CreateValueSlider(string resourceKey, float curve = 0)
    {
        return new SliderEditor
        {
            Height = 22,
            MinWidth = 50,
            MinHeight = 22,
            Curve = curve,
            Padding = new Thickness(0),
            BorderBrush = FindBrush(resourceKey),
        };
    }

    private Brush FindBrush(string resourceKey)
    {
        // The brush is looked up on O.Shell first and then on the current application. If the key
        // is found in neither, or is not a Brush, Transparent is returned instead of throwing.
        return O.Shell.TryFindResource(resourceKey) as Brush
            ?? System.Windows.Application.Current?.TryFindResource(resourceKey) as Brush
            ?? Brushes.Transparent;
    }

    private PropertyInfo GetPropertyInfo(string name)
    {
        // Only public instance properties are found. The exception carries the target's full type
        // name and the missing property name.
        return Target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)
               ?? throw new MissingMemberException(Target.GetType().FullName, name);
    }

    private void AssignSlider(SliderEditor slider, string propertyName)
    {
        slider.Target = Target;
        slider.Property = GetPropertyInfo(propertyName);
        slider.Changed += Slider_Changed;
    }

    private void Slider_Changed(object sender)
    {
        // Property tracks whichever slider changed most recently, so Changed listeners can read
        // which property was edited.
        Property = (sender as SliderEditor).Property;
        RaiseChanged();
    }

    private void AssignSlider(SliderY slider, string propertyName)
    {
        slider.Target = Target;
        slider.Property = GetPropertyInfo(propertyName);
        slider.Changed += SliderY_Changed;
    }

    private void SliderY_Changed(object sender)
    {
        // Same as Slider_Changed, but for the range sliders.
        Property = (sender as SliderY).Property;
        RaiseChanged();
    }
}
