/*
 * Binds a grid of parameter controls to one ConstructionPlacement, copying control values into its
 * Transform and Composition on each change and loading them back on refresh. Attach hooks each
 * control's begin, value and end events, and a shared counter merges overlapping edits into one
 * pass that snapshots the placement at its start and restores it on Escape. Programmatic control
 * writes happen under the _refreshing flag so the handlers ignore the events they cause.
 * Context-menu resets use RunCommand to bracket a bulk change with the same start and complete
 * events. The class also serves the host's IEditorControl handshake and saves and restores which
 * sections are expanded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Nodes.Fx.GodMode;

namespace DalsaTec.Gaea.Editors.GodMode;

/// <summary>
/// Editor for the shared <see cref="ConstructionPlacement"/> group on any node that uses
/// God Mode placement.
/// </summary>
public partial class ConstructionPlacementEditor : UserControl, IEditorControl
{
    /// <summary>
    /// The bound placement; ApplyToPlacement, RefreshFromPlacement and RunCommand do nothing while
    /// it is null.
    /// </summary>
    private ConstructionPlacement? _placement;
    /// <summary>
    /// Clone taken at the first BeginEdit of a pass and copied back on cancel; cleared when the
    /// last control ends or a new placement is bound.
    /// </summary>
    private ConstructionPlacement? _editSnapshot;
    /// <summary>
    /// True while code writes control values, so the handlers skip the events those writes raise
    /// instead of re-entering ApplyToPlacement or opening a pass.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Number of controls between BeginEdit and EndEdit; zero means no pass is open.
    /// </summary>
    private int _activeEdits;

    public ConstructionPlacementEditor()
    {
        InitializeComponent();

        // ApplyToPlacement casts SelectedIndex straight to these enums, so a list position has to
        // equal the enum's underlying value.
        qpBlend.ItemsSource = System.Enum.GetValues<TerrainBlendMode>();
        qpMask.ItemsSource  = System.Enum.GetValues<TerrainBlendMask>();
        qpPivot.ItemsSource = System.Enum.GetValues<ConstructionPivot>();

        // ApplyToPlacement reads every control on any change, so the order of these calls does not
        // matter.
        Attach(qpX);
        Attach(qpY);
        Attach(qpRotation);
        Attach(qpPivot);
        Attach(qpScaleX);
        Attach(qpScaleY);
        Attach(qpFlipX);
        Attach(qpFlipY);
        Attach(qpHeight);
        Attach(qpOffset);
        Attach(qpShape);
        Attach(qpBlend);
        Attach(qpMask);
        Attach(qpMaskBias);
        Attach(qpUseThreshold);
        Attach(qpThreshold);
        Attach(qpThresholdFeather);
        Attach(qpInvertMask);
        Attach(qpOpacity);
        Attach(qpSmoothness);
        Attach(qpInvertHeight);
        Attach(qpLockAspect);
        Attach(qpPivotX);
        Attach(qpPivotY);

        qpGrounding.ItemsSource = System.Enum.GetValues<ConstructionGrounding>();
        qpOperation.ItemsSource = System.Enum.GetValues<ConstructionBlendOperation>();

        Attach(qpGrounding);
        Attach(qpGroundingStrength);
        Attach(qpOperation);
        Attach(qpTransition);
        Attach(qpDetail);
        Attach(qpIntegration);
    }

    /// <summary>The mutable construction state this editor is currently bound to.</summary>
    public ConstructionPlacement? Placement
    {
        get => _placement;
        set
        {
            // Assigning the same instance keeps any open pass; a new instance drops the snapshot
            // and counter, which belong to the old placement, so an open pass ends without
            // EditCompleted or EditCancelled.
            if (ReferenceEquals(_placement, value))
            {
                return;
            }
            _placement = value;
            _editSnapshot = null;
            _activeEdits = 0;
            RefreshFromPlacement();
        }
    }

    /// <summary>Raised once when a sustained pass starts, no matter how many controls are edited together.</summary>
    public event EventHandler? EditStarted;

    /// <summary>Raised once when the sustained pass commits, no matter how many controls were edited.</summary>
    public event EventHandler? EditCompleted;

    /// <summary>Raised when the sustained pass is cancelled with Escape.</summary>
    public event EventHandler? EditCancelled;

    #region Mechanics

    /// <summary>
    /// Wires one parameter control using the property-window edit lifecycle. Movement events fire while
    /// the user still owns the pass. Begin clones the live value once; commit may deliver final movement
    /// first, and the accumulator suppresses the duplicate terminal callback.
    /// </summary>
    private void Attach(QParamControl parameter)
    {
        parameter.BeginEdit += (_, _) =>
        {
            if (_refreshing || _placement is null)
            {
                return;
            }
            // Post-increment makes only the 0 to 1 step clone and raise EditStarted: two controls
            // beginning together give 0 to 1 (raise) then 1 to 2 (silent).
            if (_activeEdits++ == 0)
            {
                _editSnapshot = _placement.Clone(false);
                EditStarted?.Invoke(this, EventArgs.Empty);
            }
        };

        // Not gated on the counter, so value changes outside a begin/end pair still write into the
        // placement and raise Changed.
        parameter.ValueChange += (_, _) =>
        {
            if (_refreshing)
            {
                return;
            }
            ApplyToPlacement(parameter);
            RaiseChanged();
        };

        parameter.EndEdit += (_, e) =>
        {
            if (_refreshing || _placement is null)
            {
                return;
            }
            // Cancel restores the whole placement from the snapshot, undoing every control touched
            // in the pass, then reloads the controls so they show the restored values; with no
            // snapshot it falls through to a normal apply.
            if (e.Cancelled && _editSnapshot is not null)
            {
                _placement.CopyFrom(_editSnapshot);
                RefreshFromPlacement();
                RaiseChanged();
            }
            else
            {
                // ApplyToPlacement writes all fields from the controls, so repeating it after the
                // final movement changes nothing; with locked aspect the factor is then 1.
                ApplyToPlacement(parameter);
            }
            // Clamped so an EndEdit without a matching BeginEdit, such as after a rebind zeroed
            // the counter, cannot drive it negative.
            _activeEdits = Math.Max(0, _activeEdits - 1);
            if (_activeEdits != 0)
            {
                return;
            }
            // The last control to end decides whether the whole pass is reported as cancelled or
            // completed.
            if (e.Cancelled)
            {
                EditCancelled?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                EditCompleted?.Invoke(this, EventArgs.Empty);
            }
            // Kept until every control has ended, so a cancel while another control is still
            // editing restores the same start state.
            _editSnapshot = null;
        };
    }

    /// <summary>
    /// Copies every control into the placement, not just the changed one; the changed control
    /// matters only for locked-aspect scaling.
    /// </summary>
    private void ApplyToPlacement(QParamControl changed)
    {
        if (_placement is null)
        {
            return;
        }

        var transform = _placement.Transform;
        transform.X = (float)qpX.Value;
        transform.Y = (float)qpY.Value;
        transform.Rotation = (float)qpRotation.Value;
        transform.Pivot = (ConstructionPivot)qpPivot.SelectedIndex;
        var sx = (float)qpScaleX.Value;
        var sy = (float)qpScaleY.Value;
        transform.LockAspectRatio = qpLockAspect.Value;
        // Locking needs both current scales above zero because the factor divides by them.
        // Example: ScaleX 2, ScaleY 1, user sets X to 30: factor 15, lo max(0.005, 0.01) = 0.01,
        // hi min(5, 10) = 5, factor clamps to 5, giving 10 and 5.
        if (transform.LockAspectRatio && transform.ScaleX > 0f && transform.ScaleY > 0f
            && (ReferenceEquals(changed, qpScaleX) || ReferenceEquals(changed, qpScaleY)))
        {
            // Both axes obey the same live ratio. Clamp the common factor so neither axis crosses
            // the existing 0.01x-10x authoring range.
            var factor = ReferenceEquals(changed, qpScaleX) ? sx / transform.ScaleX : sy / transform.ScaleY;
            var lo = Math.Max(0.01f / transform.ScaleX, 0.01f / transform.ScaleY);
            var hi = Math.Min(10f / transform.ScaleX, 10f / transform.ScaleY);
            // With the stored pair more than 1000:1 apart no common factor fits the range, so sx
            // and sy keep their raw control values.
            if (lo <= hi)
            {
                factor = Math.Clamp(factor, lo, hi);
                sx = transform.ScaleX * factor;
                sy = transform.ScaleY * factor;
            }
            // Writes the linked values back under _refreshing so the controls' own ValueChange
            // events do not re-enter this method.
            _refreshing = true;
            try
            {
                qpScaleX.SetCurrentValue(QFloatParam.ValueProperty, (double)sx);
                qpScaleY.SetCurrentValue(QFloatParam.ValueProperty, (double)sy);
            }
            finally { _refreshing = false; }
        }
        // Assigned only after the factor is computed, since the factor divides by the old ScaleX
        // and ScaleY.
        transform.ScaleX = sx;
        transform.ScaleY = sy;
        transform.CustomPivotX = (float)qpPivotX.Value;
        transform.CustomPivotY = (float)qpPivotY.Value;
        // The custom pivot values are stored whatever the pivot, but their controls are enabled
        // only for the Custom pivot.
        qpPivotX.IsEnabled = qpPivotY.IsEnabled = transform.Pivot == ConstructionPivot.Custom;
        transform.FlipX = qpFlipX.Value;
        transform.FlipY = qpFlipY.Value;

        transform.HeightScale = (float)qpHeight.Value;
        transform.HeightOffset = (float)qpOffset.Value;
        transform.Shape = (float)qpShape.Value;
        transform.InvertHeight = qpInvertHeight.Value;

        _placement.Composition.BlendMode = (TerrainBlendMode)qpBlend.SelectedIndex;
        _placement.Composition.Mask = (TerrainBlendMask)qpMask.SelectedIndex;
        _placement.Composition.MaskBias = (float)qpMaskBias.Value;
        _placement.Composition.UseThreshold = qpUseThreshold.Value;
        _placement.Composition.Threshold = (float)qpThreshold.Value;
        _placement.Composition.ThresholdFeather = (float)qpThresholdFeather.Value;
        _placement.Composition.InvertMask = qpInvertMask.Value;
        _placement.Composition.Opacity = (float)qpOpacity.Value;
        _placement.Composition.Smoothness = (float)qpSmoothness.Value;

        transform.Grounding = (ConstructionGrounding)qpGrounding.SelectedIndex;
        transform.GroundingStrength = (float)qpGroundingStrength.Value;
        _placement.Composition.Operation = (ConstructionBlendOperation)qpOperation.SelectedIndex;
        _placement.Composition.Transition = (float)qpTransition.Value;
        _placement.Composition.DetailPreservation = (float)qpDetail.Value;
        _placement.Composition.Integration = (float)qpIntegration.Value;

        // Recomputed after each apply so switching blend mode, mask, threshold or grounding shows
        // the dependent controls at once.
        UpdateSmoothnessVisibility();
    }

    /// <summary>
    /// Used by the host via RefreshFromTarget and after a cancel or reset; the finally clears
    /// _refreshing even if a write throws, so later user edits are not ignored.
    /// </summary>
    public void RefreshFromPlacement()
    {
        if (_placement is null)
        {
            return;
        }

        _refreshing = true;
        try
        {
            var t = _placement.Transform;
            qpX.SetCurrentValue(QFloatParam.ValueProperty, (double)t.X);
            qpY.SetCurrentValue(QFloatParam.ValueProperty, (double)t.Y);
            qpRotation.SetCurrentValue(QFloatParam.ValueProperty, (double)t.Rotation);
            qpPivot.SetCurrentValue(QEnumParam.SelectedIndexProperty, (int)t.Pivot);
            qpScaleX.SetCurrentValue(QFloatParam.ValueProperty, (double)t.ScaleX);
            qpScaleY.SetCurrentValue(QFloatParam.ValueProperty, (double)t.ScaleY);
            qpLockAspect.SetCurrentValue(QToggleParam.ValueProperty, t.LockAspectRatio);
            qpPivotX.SetCurrentValue(QFloatParam.ValueProperty, (double)t.CustomPivotX);
            qpPivotY.SetCurrentValue(QFloatParam.ValueProperty, (double)t.CustomPivotY);
            qpPivotX.IsEnabled = qpPivotY.IsEnabled = t.Pivot == ConstructionPivot.Custom;
            qpInvertHeight.SetCurrentValue(QToggleParam.ValueProperty, t.InvertHeight);
            qpFlipX.SetCurrentValue(QToggleParam.ValueProperty, t.FlipX);
            qpFlipY.SetCurrentValue(QToggleParam.ValueProperty, t.FlipY);
            qpHeight.SetCurrentValue(QFloatParam.ValueProperty, (double)t.HeightScale);
            qpOffset.SetCurrentValue(QFloatParam.ValueProperty, (double)t.HeightOffset);
            qpShape.SetCurrentValue(QFloatParam.ValueProperty, (double)t.Shape);
            qpBlend.SetCurrentValue(QEnumParam.SelectedIndexProperty, (int)_placement.Composition.BlendMode);
            qpMask.SetCurrentValue(QEnumParam.SelectedIndexProperty, (int)_placement.Composition.Mask);
            qpOpacity.SetCurrentValue(QFloatParam.ValueProperty, (double)_placement.Composition.Opacity);
            qpSmoothness.SetCurrentValue(QFloatParam.ValueProperty, (double)_placement.Composition.Smoothness);
            qpGrounding.SetCurrentValue(QEnumParam.SelectedIndexProperty, (int)t.Grounding);
            qpGroundingStrength.SetCurrentValue(QFloatParam.ValueProperty, (double)t.GroundingStrength);
            qpOperation.SetCurrentValue(QEnumParam.SelectedIndexProperty, (int)_placement.Composition.Operation);
            qpTransition.SetCurrentValue(QFloatParam.ValueProperty, (double)_placement.Composition.Transition);
            qpDetail.SetCurrentValue(QFloatParam.ValueProperty, (double)_placement.Composition.DetailPreservation);
            qpIntegration.SetCurrentValue(QFloatParam.ValueProperty, (double)_placement.Composition.Integration);
            qpUseThreshold.SetCurrentValue(QToggleParam.ValueProperty, _placement.Composition.UseThreshold);
            qpThreshold.SetCurrentValue(QFloatParam.ValueProperty, (double)_placement.Composition.Threshold);
            qpThresholdFeather.SetCurrentValue(QFloatParam.ValueProperty, (double)_placement.Composition.ThresholdFeather);
            qpInvertMask.SetCurrentValue(QToggleParam.ValueProperty, _placement.Composition.InvertMask);
            // Reads the placement rather than the controls, so it is correct even though MaskBias
            // is loaded after it.
            UpdateSmoothnessVisibility();
            qpMaskBias.SetCurrentValue(QFloatParam.ValueProperty, (double)_placement.Composition.MaskBias);
        }
        finally { _refreshing = false; }
    }

    /// <summary>Keeps every parameter inspector aligned with its governing mode.</summary>
    private void UpdateSmoothnessVisibility()
    {
        Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
        // Both callers return early on a null placement, so it is non-null here.
        var mode = _placement!.Composition.BlendMode;
        // Contraharmonic and Harmonic form the blend group; Glue and Smooth form the smooth group;
        // other modes show neither group's controls.
        var blendGroup = mode is TerrainBlendMode.Contraharmonic or TerrainBlendMode.Harmonic;
        var smoothGroup = mode is TerrainBlendMode.Glue or TerrainBlendMode.Smooth;
        // No mask (the full footprint) has no action boundary or bias.
        qpMaskBias.Visibility = Show(_placement.Composition.Mask != TerrainBlendMask.None);
        // The three threshold controls follow UseThreshold together.
        qpThreshold.Visibility = qpThresholdFeather.Visibility = qpInvertMask.Visibility = Show(_placement.Composition.UseThreshold);
        qpSmoothness.Visibility = Show(smoothGroup);
        // Smooth and blend modes expose the operation; only blend modes expose transition and detail.
        qpOperation.Visibility = Show(smoothGroup || blendGroup);
        qpTransition.Visibility = qpDetail.Visibility = Show(blendGroup);
        qpIntegration.Visibility = Show(mode == TerrainBlendMode.Harmonic);
        qpGroundingStrength.Visibility = Show(_placement.Transform.Grounding != ConstructionGrounding.None);
    }
    #endregion

    #region Context-menu Resets

    /// <summary>Every reset goes through this lifecycle so the whole recipe undoes
    /// as one entry, exactly like a property-window drag.</summary>
    private void RunCommand(Action action)
    {
        if (_placement is null)
        {
            return;
        }
        // Unlike Attach this bypasses the counter and snapshot; EditStarted precedes the action so
        // the host sees the state before the reset.
        EditStarted?.Invoke(this, EventArgs.Empty);
        action();
        RefreshFromPlacement();
        RaiseChanged();
        EditCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void ResetTransformExecuted(object? sender, EventArgs e) => RunCommand(() =>
    {
        var t = _placement!.Transform;
        // Chained assignments set both axes to the same default.
        t.X = t.Y = 0.5f; t.ScaleX = t.ScaleY = 1f; t.Rotation = 0f;
        t.FlipX = t.FlipY = false; t.Pivot = ConstructionPivot.Center;
        t.CustomPivotX = t.CustomPivotY = 0.5f; t.LockAspectRatio = false;
    });

    private void ResetHeightExecuted(object? sender, EventArgs e) => RunCommand(() =>
    {
        var t = _placement!.Transform;
        t.HeightScale = 1f; t.HeightOffset = 0f; t.Shape = 0f; t.InvertHeight = false;
        t.Grounding = ConstructionGrounding.None; t.GroundingStrength = 1f;
    });

    /// <summary>
    /// Copies from a fresh default object rather than replacing it, so the Composition instance the
    /// placement holds stays the same.
    /// </summary>
    private void ResetCompositionExecuted(object? sender, EventArgs e) => RunCommand(() =>
        _placement!.Composition.CopyFrom(new ConstructionComposition()));

    private void ResetAllExecuted(object? sender, EventArgs e) => RunCommand(() =>
    {
        // Transform and composition are reset inside one command, so both come back in a single
        // start/complete pair.
        _placement!.Transform.CopyFrom(new ConstructionTransform());
        _placement.Composition.CopyFrom(new ConstructionComposition());
    });

    #endregion


    #region IEditorControl Handshake

    // Shared editor: the host assigns Target and watches Changed. One edit pass covers
    // every control touched within it, detected via the sustained parameter edit lifecycle.
    public Engine.Fx.IPropable? Target { get => Placement; set => Placement = (ConstructionPlacement?)value; }
    /// <summary>
    /// Host-settable but not read anywhere in this class.
    /// </summary>
    public System.Reflection.PropertyInfo? Property { get; set; }
    public Controls.EditorBase Editor { get; set; } = null!;
    /// <summary>
    /// Empty; resets come only through the context-menu handlers.
    /// </summary>
    public void SetDefault() { }
    public void RefreshFromTarget() => RefreshFromPlacement();
    public event Controls.IEditorControl.ChangedHandler? Changed;
    public void RaiseChanged() => Changed?.Invoke(this);

    /// <summary>Shows or hides placement parameters and the sections that hold them.</summary>
    private void UpdatePlacementVisibility(
        bool customPivot, bool groundingStrength, bool blend, bool mask,
        bool feather, bool smoothness, bool transition, bool detailPreservation, bool integration)
    {
        // Unlike UpdateSmoothnessVisibility this is driven by explicit flags and also hides whole
        // rows and sections.
        static Visibility VisibleIf(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
        rowCustomPivot.Visibility = VisibleIf(customPivot);
        qpPivotX.Visibility = qpPivotY.Visibility = VisibleIf(customPivot);
        qpGroundingStrength.Visibility = VisibleIf(groundingStrength);
        qpBlend.Visibility = VisibleIf(blend);
        qpMask.Visibility = VisibleIf(mask);
        // Bias appears only when both the mask and feather flags are set.
        qpMaskBias.Visibility = VisibleIf(mask && feather);
        sectionMasking.Visibility = VisibleIf(mask);
        qpSmoothness.Visibility = VisibleIf(smoothness);
        qpTransition.Visibility = VisibleIf(transition);
        qpDetail.Visibility = VisibleIf(detailPreservation);
        qpIntegration.Visibility = VisibleIf(integration);
        // The integration section stays visible while any of its four controls is shown.
        sectionTerrainIntegration.Visibility = VisibleIf(smoothness || transition || detailPreservation || integration);
    }

    /// <summary>
    /// Fixed list of sections whose expansion state is captured and restored.
    /// </summary>
    private IEnumerable<Expander> PlacementSections()
    {
        yield return sectionTransform;
        yield return sectionElevation;
        yield return sectionComposition;
        yield return sectionMasking;
        yield return sectionTerrainIntegration;
    }

    /// <summary>Preserves editor-local reveal state across node recreation without changing the serialized node model.</summary>
    public Dictionary<string, bool> CapturePlacementExpansionState()
    {
        // Keyed by each Expander's Name with ordinal comparison, so the keys match only if the
        // names match exactly, case included.
        var state = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var section in PlacementSections())
        {
            state[section.Name] = section.IsExpanded;
        }
        return state;
    }

    /// <summary>Only known sections are restored.</summary>
    public void RestorePlacementExpansionState(IReadOnlyDictionary<string, bool>? state)
    {
        if (state is null)
        {
            return;
        }
        foreach (var section in PlacementSections())
        {
            // Sections without a key keep their current state, and keys naming no section are
            // ignored.
            if (state.TryGetValue(section.Name, out var expanded))
            {
                section.IsExpanded = expanded;
            }
        }
    }

    private void QpHelp_OnCommandExecuted(object sender, EventArgs e)
    {
        // Opens a new sidebar browser window on the relative Markdown path each time the command
        // runs.
        new BrowserWindow("Construction Help", new Uri("Resources\\Documentation\\Construction.md", UriKind.Relative), BrowserWindowMode.Sidebar, null, null, BrowserCssMode.Append).Show();
    }
    #endregion
}
