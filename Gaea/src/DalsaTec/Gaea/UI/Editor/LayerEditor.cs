/*
 * A WPF editor control for one blend layer. OnApplyTemplate takes the layer from AdditionalObject,
 * fills the blend-mode list from the enum and selects the layer's current source and mode. It then
 * hooks list selections and seven sliders to RaiseChanged. RaiseChanged writes both list
 * selections back to the layer, refreshes which sliders show, and raises Changed. Node,
 * AdditionalObject and LayerName must be set before the template is applied.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea.UI.Editor;

/// <summary>
///     Interaction logic for LayerEditor.xaml
/// </summary>
public partial class LayerEditor : UserControl, IEditorControl, IComponentConnector
{
    /// <summary>
    /// Subscribers receive the control, its current order and whether the move is upward.
    /// </summary>
    public delegate void OrderChangedHandler(object sender, int currentOrder, bool up);

    private string _Name;

    private Node _Node;

    private event IEditorControl.ChangedHandler ChangedEvent;

    private event OrderChangedHandler OrderChangedEvent;

    private PropertyInfo _Property;

    private IPropable _obj;

    private EditorBase _editor;

    public LayerEditor()
    {
        InitializeComponent();
    }

    public string LayerName
    {
        get => _Name;
        set => _Name = value;
    }

    public Node Node
    {
        get => _Node;
        set => _Node = value;
    }

    public PropertyInfo Property
    {
        get => _Property;
        set => _Property = value;
    }

    public IPropable AdditionalObject
    {
        get => _obj;
        set => _obj = value;
    }

    public EditorBase Editor
    {
        get => _editor;
        set => _editor = value;
    }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler Changed
    {
        add => ChangedEvent = (IEditorControl.ChangedHandler)Delegate.Combine(ChangedEvent, value);
        remove => ChangedEvent = (IEditorControl.ChangedHandler)Delegate.Remove(ChangedEvent, value);
    }

    public void RaiseChanged()
    {
        // The selected index is cast straight to the enum, so list position n stands for enum
        // value n. An index of -1 (no selection) is cast as well.
        Layer.Source = (MaskSource)lstSource.SelectedIndex;
        Layer.Mode = (BlendMode)lstBlendMode.SelectedIndex;
        SliderVisibility();
        ChangedEvent?.Invoke(this);
    }

    public override void OnApplyTemplate()
    {
        // The name is appended to whatever inlines the label already holds.
        Label.Inlines.Add(LayerName);
        Label.Foreground = FindResource("TextBrush") as Brush;
        // AdditionalObject must be a BlendLayer. Otherwise Layer is null and reading Layer.Source
        // below throws.
        Layer = AdditionalObject as BlendLayer;

        lstBlendMode.Items.Clear();
        foreach (var en in Enum.GetValues(typeof(BlendMode)).Cast<Enum>())
        {
            lstBlendMode.Items.Add(en.EnumDisplayString());
        }

        // Queued at background priority, so it runs after this method finishes and reads the
        // selections set below.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, SliderVisibility);

        // The selections are set before the handlers are attached, so the initial values do not
        // fire RaiseChanged.
        lstSource.SelectedIndex = (int)Layer.Source;
        lstBlendMode.SelectedIndex = (int)Layer.Mode;

        lstSource.SelectionChanged += delegate(object _, SelectionChangedEventArgs _) { RaiseChanged(); };

        lstBlendMode.SelectionChanged += delegate(object _, SelectionChangedEventArgs _) { RaiseChanged(); };

        // Each slider is bound by property name through reflection on AdditionalObject.
        AssignSlider(sliRange, nameof(BlendLayer.Range));
        AssignSlider(sliFalloff, nameof(BlendLayer.Falloff));
        AssignSlider(sliRange2, nameof(BlendLayer.Range2));
        AssignSlider(sliFalloff2, nameof(BlendLayer.Falloff2));
        AssignSlider(sliWarp, nameof(BlendLayer.Warp));
        AssignSlider(sliWarpSize, nameof(BlendLayer.WarpSize));
        AssignSlider(sliBlend, nameof(BlendLayer.Blend));
    }

    /// <summary>
    /// Bound to the same node and object as this control. Its changes bubble up through
    /// RaiseChanged.
    /// </summary>
    private void AssignSlider(SliderEditor s, string prop)
    {
        s.Node = Node;

        s.AdditionalObject = AdditionalObject;
        s.Changed += delegate(object _) { RaiseChanged(); };
        // Gets null if AdditionalObject has no property with this name.
        s.Property = GetPropertyInfo(prop);
        if (s.LabelForeground is null)
        {
            s.LabelForeground = FindResource("TextBrush") as Brush;
        }
    }

    /// <summary>
    /// Same wiring as the SliderEditor overload, for the SliderY type.
    /// </summary>
    private void AssignSlider(SliderY s, string prop)
    {
        s.Node = Node;
        s.Property = GetPropertyInfo(prop);
        s.AdditionalObject = AdditionalObject;
        s.Changed += delegate(object _) { RaiseChanged(); };
        if (s.LabelForeground is null)
        {
            s.LabelForeground = FindResource("TextBrush") as Brush;
        }
    }

    private void SliderVisibility()
    {
        // For Luminosity, bwo2 is true: Range, Falloff and Warp show, labelled Low and High
        // Threshold, while Range2 and Falloff2 hide. For Height, only Range2 and Falloff2 show.
        // Any other source hides all five. WarpSize and Blend are never touched.
        var bwo2 = lstSource.SelectedIndex is (int)MaskSource.Alpha or (int)MaskSource.Luminosity or (int)MaskSource.InverseAlpha or (int)MaskSource.InverseNegative
            or (int)MaskSource.Saturation or (int)MaskSource.InverseSaturation;
        var bw = lstSource.SelectedIndex is (int)MaskSource.Height;
        sliRange.Visibility = bwo2.ToVisibility();
        sliFalloff.Visibility = bwo2.ToVisibility();
        sliRange2.Visibility = bw.ToVisibility();
        sliFalloff2.Visibility = bw.ToVisibility();
        sliWarp.Visibility = bwo2.ToVisibility();
        if (bw)
        {
            sliRange.DisplayName = "Range";
            sliRange2.DisplayName = "Range Offset";
            sliFalloff.DisplayName = "Falloff";
            sliFalloff2.DisplayName = "Falloff Offset";
        }
        else
        {
            sliRange.DisplayName = "Low Threshold";
            sliFalloff.DisplayName = "High Threshold";
        }
    }

    internal PropertyInfo GetPropertyInfo(string name)
    {
        foreach (var pr in AdditionalObject.GetType().GetProperties())
        {
            // The comparison is exact and case-sensitive, and the first match is returned.
            if (String.Equals(pr.Name, name))
            {
                return pr;
            }
        }

        return null;
    }

    public event OrderChangedHandler OrderChanged
    {
        add => OrderChangedEvent = (OrderChangedHandler)Delegate.Combine(OrderChangedEvent, value);
        remove => OrderChangedEvent = (OrderChangedHandler)Delegate.Remove(OrderChangedEvent, value);
    }

    protected virtual void RaiseOrderChanged(int currentOrder, bool up)
    {
        OrderChangedEvent?.Invoke(this, currentOrder, up);
        // Subscribers see the order change first. RaiseChanged then also writes the list
        // selections back to the layer.
        RaiseChanged();
    }

    /// <summary>
    /// Assigned only in OnApplyTemplate and read by RaiseChanged.
    /// </summary>
    private BlendLayer Layer;
}
