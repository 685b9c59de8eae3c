/*
 * Edits one numeric property, read and written by reflection, on the node or on AdditionalObject
 * when that is set. On load it takes its range, default and curve from attributes on the property,
 * and uses whole-number mode for int properties, before calling SetupControl. Each value change is
 * converted to the property's type and written back before base listeners run.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using System.Windows.Controls;
using System.Windows;
using System.Reflection;
using Gaea.Editor.Framework.Util;
using Gaea.Editor.NodePopups;
using DalsaTec.Themes;

namespace DalsaTec.Gaea.UI.Editor;

public class SliderEditor : SliderX, IEditorControl
{
    public Node Node { get; set; }
    public PropertyInfo Property { get; set; }
    public IPropable AdditionalObject { get; set; }

    public EditorBase Editor { get; set; }

    #region Constructor

    public SliderEditor()
    {
        InitializeComponent();
        this.Loaded += SliderEditor_Loaded;
    }

    public SliderEditor(Node node, PropertyInfo prop)
    {
        InitializeComponent();
        this.Loaded += SliderEditor_Loaded;
        // Only this constructor hooks the dimming, so sliders built without a node never fade when
        // disabled.
        this.IsEnabledChanged += SliderEditor_IsEnabledChanged;
        Node = node;
        Property = prop;
    }

    #endregion

    private void SliderEditor_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        this.Opacity = IsEnabled ? 1.0 : 0.5;
    }

    void SliderEditor_Loaded(object sender, RoutedEventArgs e)
    {
        if (Property is null)
            return;

        var rangeAtt = Property.GetCustomAttribute(typeof(ParameterAttribute)) as ParameterAttribute;

        if (rangeAtt is not null)
        {
            Min = rangeAtt.MinValue;
            Max = rangeAtt.MaxValue;
            // Assigning Value can fire OnRawValueChanged, which writes this same value straight
            // back to the property.
            Value = Convert.ToSingle(AdditionalObject is null ? Property.GetValue(Node, null) : Property.GetValue(AdditionalObject, null));
            DefaultValue = Convert.ToSingle(rangeAtt.DefValue);
        }

        var curveAtt = Property.GetCustomAttribute(typeof(CurveAttribute)) as CurveAttribute;

        if (curveAtt is not null)
            Curve = curveAtt.Curve;

        if (Property.PropertyType.Equals(typeof(int)))
            ContentType = SliderType.IntAsFloat;

        this.SetupControl();
    }

    protected override void OnRawValueChanged()
    {
        // AdditionalObject wins over Node, matching the load path; ChangeType rounds floats for
        // int properties, e.g. 3.6f becomes 4.
        if (Node != null && AdditionalObject is null)
            Property.SetValue(Node, Convert.ChangeType(Value, Property.PropertyType));
        else
            Property.SetValue(AdditionalObject, Convert.ChangeType(Value, Property.PropertyType));

        base.OnRawValueChanged();
    }
}
