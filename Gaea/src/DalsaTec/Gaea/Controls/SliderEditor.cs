/*
 * Binds a slider to one numeric property of an IPropable through reflection. On load it takes its
 * expression key, display name, range, default and curve from the property and its attributes,
 * then shows the current value. Each raw value change is converted to the property's type and
 * written back before the base class handles it.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Node = DalsaTec.Gaea.Engine.Fx.Node;

namespace DalsaTec.Gaea.Controls;

public class SliderEditor : SliderX, IEditorControl
{
    public IPropable Target { get; set; } = null!;

    public PropertyInfo Property { get; set; } = null!;
    public EditorBase Editor { get; set; } = null!;

    public SliderEditor()
    {
        this.Loaded += SliderEditor_Loaded;
        IsEnabledChanged += SliderEditor_IsEnabledChanged;
    }

    /// <summary>
    /// Sets target and property up front, but setup still waits for Loaded, as with the
    /// parameterless constructor.
    /// </summary>
    public SliderEditor(IPropable node, PropertyInfo prop)
    {
        Target = node;
        Property = prop;
        Loaded += SliderEditor_Loaded;
        IsEnabledChanged += SliderEditor_IsEnabledChanged;
    }

    public void RefreshFromTarget()
    {
        if (Target is null || Property == null)
            return;

        // The value is read as a float whatever the property type, so an int 5 shows as 5.
        SetValueSilently(Convert.ToSingle(Property.GetValue(Target)));
        UpdateUIElements(true);
    }

    void SliderEditor_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        Opacity = IsEnabled ? 1 : 0.5;
    }

    void SliderEditor_Loaded(object sender, RoutedEventArgs e)
    {
        if (Target is null || Property == null)
            return;

        EditorSetup();
        SetupControl(false);

        RefreshFromTarget();
    }

    public void EditorSetup()
    {
        // Node targets get a per-node key made of the node Id, an underscore and the property
        // name; other targets use the bare property name.
        Expression =
            Target is Node node
                ? $"{node.Id}_{Property.Name}"
                : Property.Name;

        DisplayName = Property.GetDisplayName();

        if (Property.FindAttribute(typeof(ParameterAttribute)) is ParameterAttribute parameter)
        {
            Min = parameter.Min;
            Max = parameter.Max;
            DefaultValue = Convert.ToSingle(parameter.Default);
        }

        if (Property.FindAttribute(typeof(CurveAttribute)) is CurveAttribute curve)
        {
            Curve = curve.Curve;
        }

        if (Property.PropertyType == typeof(int))
        {
            ContentType = SliderType.Integer;
        }
    }

    protected override void OnRawValueChanged()
    {
        if (Target != null && Property != null)
        {
            Property.SetValue(Target, Convert.ChangeType(Value, Property.PropertyType));
        }

        base.OnRawValueChanged();
    }
}
