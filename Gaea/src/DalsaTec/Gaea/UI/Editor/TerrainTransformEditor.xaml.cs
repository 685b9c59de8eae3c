/*
 * Edits a TerrainTransform held in AdditionalObject: when the template is applied, eight
 * SliderEditor controls are bound by reflection to its properties, and two combo boxes are bound
 * to its BlendMode and MaskMode enums. Node and AdditionalObject must be set before
 * OnApplyTemplate runs, because AssignSlider copies them into each slider and looks up properties
 * on AdditionalObject's runtime type. Every edit ends in this control's Changed event. Slider
 * edits other than X and Y, and mask-mode edits, first call the transform's own RaiseChanged.
 * UpdateSliders pulls the current property values back into the sliders.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea.UI.Editor;

/// <summary>
///     Interaction logic for TerrainTransformEditor.xaml
/// </summary>
public partial class TerrainTransformEditor : IEditorControl
{
    public TerrainTransformEditor()
    {
        InitializeComponent();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // X and Y pass false, so their edits raise only this control's Changed and not the
        // transform's RaiseChanged.
        AssignSlider(sliX, nameof(TerrainTransform.X), false);
        AssignSlider(sliY, nameof(TerrainTransform.Y), false);
        AssignSlider(sliZ, nameof(TerrainTransform.Z));
        AssignSlider(sliBase, nameof(TerrainTransform.Base));
        AssignSlider(sliScale, nameof(TerrainTransform.Scale));
        AssignSlider(sliRotate, nameof(TerrainTransform.Rotate));
        AssignSlider(sliShaper, nameof(TerrainTransform.Shaper));
        AssignSlider(sliMaskBias, nameof(TerrainTransform.MaskBias));

        var xform = AdditionalObject as TerrainTransform;
        if (xform != null)
        {
            // Combo items are matched to enum members by position: SelectedIndex is the enum's
            // integer value, so item order must follow the enum's member order.
            cboBlendMode.SelectedIndex = (int)xform.BlendMode;
            cboMaskMode.SelectedIndex = (int)xform.MaskMode;
        }

        // Handlers are attached only after the initial selection is set, so loading the stored
        // modes does not write them back or raise Changed.
        cboBlendMode.SelectionChanged += CboBlendMode_SelectionChanged;
        cboMaskMode.SelectionChanged += CboMaskMode_SelectionChanged;
    }

    private void CboMaskMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var xform = AdditionalObject as TerrainTransform;
        if (xform != null)
        {
            xform.MaskMode = (TerrainBlendMask)cboMaskMode.SelectedIndex;
            xform.RaiseChanged();
        }

        RaiseChanged();
    }

    private void CboBlendMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var xform = AdditionalObject as TerrainTransform;
        if (xform != null)
        {
            // Unlike the mask-mode handler, this one does not call the transform's RaiseChanged,
            // so only this control's Changed fires.
            xform.BlendMode = (TerrainBlendMode)cboBlendMode.SelectedIndex;
        }

        RaiseChanged();
    }

    private void AssignSlider(SliderEditor s, string prop, bool affectsCache = true)
    {
        s.Node = Node;
        s.AdditionalObject = AdditionalObject;
        s.Property = GetPropertyInfo(prop);
        // With affectsCache true, the transform's RaiseChanged runs before this control's Changed,
        // so the transform's listeners are notified first.
        if (affectsCache)
            s.Changed += _ =>
            {
                (AdditionalObject as TerrainTransform).RaiseChanged();
                RaiseChanged();
            };
        else
            s.Changed += _ => { RaiseChanged(); };
        s.Margin = new Thickness(10, 3, 10, 3);
    }

    public Node Node { get; set; }
    public PropertyInfo Property { get; set; }
    public IPropable AdditionalObject { get; set; }
    public EditorBase Editor { get; set; }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler? Changed;

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }

    internal void UpdateSliders()
    {
        // Each value is unboxed straight to float, so every bound property must be of type float,
        // and each slider's Property must already have been assigned by OnApplyTemplate.
        sliX.Value = (float)sliX.Property.GetValue(AdditionalObject)!;
        sliY.Value = (float)sliY.Property.GetValue(AdditionalObject)!;
        sliZ.Value = (float)sliZ.Property.GetValue(AdditionalObject)!;
        sliBase.Value = (float)sliBase.Property.GetValue(AdditionalObject)!;
        sliScale.Value = (float)sliScale.Property.GetValue(AdditionalObject)!;
        sliShaper.Value = (float)sliShaper.Property.GetValue(AdditionalObject)!;
        sliMaskBias.Value = (float)sliMaskBias.Property.GetValue(AdditionalObject)!;
        sliRotate.Value = (float)sliRotate.Property.GetValue(AdditionalObject)!;
        sliX.UpdateUIElements(true);
        sliY.UpdateUIElements(true);
        sliZ.UpdateUIElements(true);
        sliBase.UpdateUIElements(true);
        sliScale.UpdateUIElements(true);
        sliShaper.UpdateUIElements(true);
        sliMaskBias.UpdateUIElements(true);
        sliRotate.UpdateUIElements(true);
    }

    internal PropertyInfo? GetPropertyInfo(string name)
    {
        // Scans the public properties of AdditionalObject's runtime type for an exact,
        // case-sensitive name match and returns the first one it finds; if nothing matches, it
        // returns null.
        PropertyInfo[] properties = AdditionalObject.GetType().GetProperties();
        for (int i = 0; i < properties.Length; i++)
        {
            PropertyInfo property = properties[i];
            if (property.Name == name)
                return property;
        }

        return null!;
    }
}
