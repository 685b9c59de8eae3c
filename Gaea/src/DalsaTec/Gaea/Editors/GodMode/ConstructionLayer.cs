/*
 * Keeps one GizmoConstruction per placement of the viewport's Construction node, lets the user
 * select and drag those placements, and reports each edit through events. RefreshPlacements
 * matches the gizmo dictionary to Node.Placements by Id, while gizmo events carry their placement
 * Id in Tag and route through SelectPlacement, BeginInteraction, ApplyGizmoPose and
 * CommitInteraction or CancelInteraction. A single snapshot, taken when an edit begins, lets a
 * cancel restore the placement. That snapshot is shared by gizmo drags and the public
 * Begin/Commit/CancelPlacementEdit calls, so only one edit is open at a time. Interactive previews
 * are throttled, and each commit or cancel raises a final preview, with commits optionally
 * building the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using DalsaTec.Gaea.Controls.Gizmos;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Fx.GodMode;

namespace DalsaTec.Gaea.Editors.GodMode;

public sealed class ConstructionLayer : ViewportLayer
{
    public delegate void SelectionChangedHandler(object sender, ConstructionPlacement? placement);

    public delegate void PlacementChangedHandler(object sender, ConstructionPlacement placement);
    public delegate void PlacementEditHandler(object sender, ConstructionPlacement placement);
    public delegate void PreviewRequestedHandler(object sender, ConstructionPreviewRequest request);

    public event SelectionChangedHandler? PlacementSelectionChanged;
    public event PlacementChangedHandler? PlacementChanged;
    public event PlacementEditHandler? EditStarted;
    public event PlacementEditHandler? EditCompleted;
    public event PlacementEditHandler? EditCancelled;
    public event PreviewRequestedHandler? PreviewRequested;

    /// <summary>
    /// Keyed by placement Id. Each gizmo's Tag holds the same Id, which is how gizmo event handlers
    /// find their placement.
    /// </summary>
    private readonly Dictionary<Guid, GizmoConstruction> _gizmos = new();
    private readonly ConstructionBoundaryOverlay _boundaries;
    /// <summary>
    /// Static, so the boundary mode last set on any layer becomes the starting mode of layers
    /// constructed afterwards.
    /// </summary>
    private static ConstructionBoundaryMode _boundaryPreference;
    private Guid? _selectedPlacementId;
    /// <summary>
    /// Set and cleared together with _interactionSnapshot; a non-null snapshot is what
    /// IsInteracting reports.
    /// </summary>
    private Guid? _interactionPlacementId;
    private ConstructionPlacement? _interactionSnapshot;
    /// <summary>
    /// Starts at MinValue so the first interactive preview of an edit always passes the throttle.
    /// </summary>
    private DateTime _lastInteractivePreview = DateTime.MinValue;

    public ConstructionBoundaryMode BoundaryMode
    {
        get => _boundaries.Mode;
        set
        {
            // Stores the mode for later layers as well as applying it to this layer's overlay.
            _boundaryPreference = value;
            _boundaries.Mode = value;
        }
    }

    public void RefreshBoundaries(bool committed = false) => _boundaries.Refresh(committed);

    public new Gaea.Nodes.Construction? Node
    {
        get => (Gaea.Nodes.Construction?)base.Node;
        set => base.Node = value;
    }
    public Guid? SelectedPlacementId => _selectedPlacementId;
    /// <summary>
    /// Looks the placement up on every read, so it returns null once the placement leaves
    /// Node.Placements, even before RefreshPlacements runs.
    /// </summary>
    public ConstructionPlacement? SelectedPlacement => _selectedPlacementId is { } id ? FindPlacement(id) : null;
    public bool IsInteracting => _interactionSnapshot is not null;
    public double TranslateSnap { get; set; } = 0.025;
    public double RotateSnapDegrees { get; set; } = 15.0;
    public double ScaleSnap { get; set; } = 0.05;
    public double ValueSnap { get; set; } = 0.05;
    /// <summary>
    /// Milliseconds between interactive previews; 33 allows about 30 previews per second.
    /// </summary>
    public int InteractivePreviewInterval { get; set; } = 33;

    public bool FastInteraction { get; set; }

    // True while the editor will rebuild this node itself at commit.
    // Null means the editor provides no such guarantee.
    internal Func<bool>? EditorHandlesCommitBuild { get; set; }

    /// <summary>
    /// True when no delegate is set or it returns false; only a true result skips the explicit
    /// build after a commit.
    /// </summary>
    private bool NeedsExplicitBuild => EditorHandlesCommitBuild?.Invoke() != true;

    public ConstructionLayer()
    {
        _boundaries = new ConstructionBoundaryOverlay(this)
        {
            Mode = _boundaryPreference
        };
        // Always below every gizmo.
        Panel.SetZIndex(_boundaries, int.MinValue);
        Children.Add(_boundaries);
        // Keeps the overlay the same size as the layer and repositions gizmos, whose canvas
        // positions depend on the layer size.
        SizeChanged += (_, __) =>
        {
            _boundaries.Width = ActualWidth;
            _boundaries.Height = ActualHeight;
            UpdateGizmoPositions();
            RefreshBoundaries();
        };
        // Boundaries are recomputed as committed on the final request.
        PreviewRequested += (_, request) =>
            RefreshBoundaries(request == ConstructionPreviewRequest.Final);
    }

    public override void Init()
    {
        // Runs once; later updates go through GetPoseFromNode and Update, which both call
        // RefreshPlacements.
        if (HasInitialized)
            return;

        RefreshPlacements();
        // RefreshPlacements already selects the first placement when none is selected; this
        // repeats the same rule.
        if (_selectedPlacementId == null && Node.Placements.Count > 0)
            SelectPlacement(Node.Placements[0].Id);
        HasInitialized = true;
        RefreshBoundaries(committed: true);
        // Canvas coordinates resolve during the deferred layout pass.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, UpdateGizmoPositions);
    }

    public void RefreshPlacements()
    {
        if (Node == null)
            return;

        var validIds = Node.Placements
            .Select(placement => placement.Id)
            .ToHashSet();

        // ToArray copies the stale keys first, because RemoveGizmo modifies the dictionary being
        // enumerated.
        foreach (var id in _gizmos.Keys.Where(id => !validIds.Contains(id)).ToArray())
            RemoveGizmo(id);

        // Creates gizmos for new placements and re-syncs existing ones, so changes made to the
        // node outside this layer show up here.
        for (var i = 0; i < Node.Placements.Count; i++)
        {
            var placement = Node.Placements[i];
            placement.Color = placement.Color;
            if (!_gizmos.TryGetValue(placement.Id, out var gizmo))
            {
                gizmo = CreateGizmo(placement);
                _gizmos.Add(placement.Id, gizmo);
                Children.Add(gizmo);
            }

            SyncGizmo(placement, gizmo);
            // The selected gizmo sits above the others.
            Panel.SetZIndex(gizmo,
                _selectedPlacementId is { } selId && placement.Id == selId
                    ? 1000
                    : i);
        }

        // A selection whose placement was removed is cleared with a null event; the block below
        // then selects Placements[0], so a removal can raise two selection events, null and then
        // the new placement.
        if (_selectedPlacementId is { } selectedId && !validIds.Contains(selectedId))
        {
            _selectedPlacementId = null;
            PlacementSelectionChanged?.Invoke(this, null);
        }

        // A placement removed mid-edit (undo, delete) ends its interaction, so IsInteracting does
        // not stay true.
        if (_interactionPlacementId is { } interactionId && !validIds.Contains(interactionId))
        {
            _interactionSnapshot = null;
            _interactionPlacementId = null;
        }

        if (_selectedPlacementId == null && Node.Placements.Count > 0)
            SelectPlacement(Node.Placements[0].Id);

        RefreshBoundaries(committed: true);
        // Deferred like in Init, so gizmos created here are positioned after layout.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, UpdateGizmoPositions);
    }

    public override void GetPoseFromNode()
    {
        RefreshPlacements();
    }

    public override void Update()
    {
        RefreshPlacements();
    }

    public void SelectPlacement(Guid id)
    {
        var placement = FindPlacement(id);
        if (placement is null)
            return;

        // Computed before the assignment, so reselecting the current id raises no event but still
        // resets activity and z-order.
        var changed = _selectedPlacementId != id;
        _selectedPlacementId = id;

        // Makes the chosen gizmo the only active one and lifts it to z-index 1000; the others
        // return to their list index.
        for (var i = 0; i < Node.Placements.Count; i++)
        {
            var item = Node.Placements[i];
            if (!_gizmos.TryGetValue(item.Id, out var gizmo))
                continue;

            var isOwn = item.Id == id;
            gizmo.IsActive = isOwn;
            Panel.SetZIndex(gizmo, isOwn ? 1000 : i);
        }

        RefreshBoundaries();
        if (changed)
            PlacementSelectionChanged?.Invoke(this, placement);
    }

    /// <summary>
    /// Returns early when nothing is selected, so no null event is raised twice.
    /// </summary>
    public void ClearSelection()
    {
        if (_selectedPlacementId == null)
            return;

        _selectedPlacementId = null;

        for (var i = 0; i < Node.Placements.Count; i++)
        {
            var placement = Node.Placements[i];
            if (!_gizmos.TryGetValue(placement.Id, out var gizmo))
                continue;

            gizmo.IsActive = false;
            Panel.SetZIndex(gizmo, i);
        }

        RefreshBoundaries();
        PlacementSelectionChanged?.Invoke(this, null);
    }

    /// <summary>
    /// Opens an edit from code rather than from a drag; callers then report changes through
    /// NotifyPlacementChanged and end with CommitPlacementEdit or CancelPlacementEdit.
    /// </summary>
    public void BeginPlacementEdit(Guid id)
    {
        SelectPlacement(id);
        BeginInteraction(id);
    }

    public void NotifyPlacementChanged(Guid id, bool requestInteractivePreview = true)
    {
        var placement = FindPlacement(id);
        if (placement is null)
            return;

        SyncGizmo(placement);
        // Boundaries count as committed only when no edit is open, matching how gizmo drags
        // refresh them.
        RefreshBoundaries(committed: !IsInteracting);
        PlacementChanged?.Invoke(this, placement);
        if (requestInteractivePreview)
            RequestInteractivePreview();
    }

    /// <summary>
    /// The node is built only if buildNode, BuildNode and NeedsExplicitBuild are all true.
    /// CommitInteraction raises EditCompleted even when no edit was open for this id.
    /// </summary>
    public void CommitPlacementEdit(Guid id, bool buildNode = true)
    {
        var placement = FindPlacement(id);
        if (placement is null)
            return;

        SyncGizmo(placement);
        CommitInteraction(id);
        PreviewRequested?.Invoke(this, ConstructionPreviewRequest.Final);
        if (buildNode && BuildNode && NeedsExplicitBuild)
            B.SafelyBuildNode(Node, true, false);
    }

    /// <summary>
    /// The final preview is requested even when CancelInteraction finds no matching open edit and
    /// changes nothing.
    /// </summary>
    public void CancelPlacementEdit(Guid id)
    {
        CancelInteraction(id);
        PreviewRequested?.Invoke(this, ConstructionPreviewRequest.Final);
    }

    /// <summary>
    /// Pushes the new steps to every existing gizmo; gizmos created later get them from CreateGizmo
    /// and SyncGizmo.
    /// </summary>
    public void SetSnap(double translate, double rotateDegrees, double scale, double value)
    {
        TranslateSnap = translate;
        RotateSnapDegrees = rotateDegrees;
        ScaleSnap = scale;
        ValueSnap = value;
        foreach (var gizmo in _gizmos.Values)
            ApplySnapSettings(gizmo);
    }

    public void RequestFinalPreview() => PreviewRequested?.Invoke(this, ConstructionPreviewRequest.Final);

    private GizmoConstruction CreateGizmo(ConstructionPlacement placement)
    {
        // The Guid in Tag is what every handler below unpacks; a gizmo without it is ignored.
        var gizmo = new GizmoConstruction { Tag = placement.Id };
        ApplySnapSettings(gizmo);
        gizmo.Activated += GizmoActivated;
        gizmo.ChangeStarted += GizmoChangeStarted;
        gizmo.Changed += GizmoChanged;
        gizmo.ChangeCompleted += GizmoChangeCompleted;
        gizmo.ChangeCancelled += GizmoChangeCancelled;
        return gizmo;
    }

    /// <summary>
    /// Unknown ids are a no-op. Handlers are detached before the gizmo leaves Children.
    /// </summary>
    private void RemoveGizmo(Guid id)
    {
        if (!_gizmos.Remove(id, out var gizmo))
            return;

        gizmo.Activated -= GizmoActivated;
        gizmo.ChangeStarted -= GizmoChangeStarted;
        gizmo.Changed -= GizmoChanged;
        gizmo.ChangeCompleted -= GizmoChangeCompleted;
        gizmo.ChangeCancelled -= GizmoChangeCancelled;
        Children.Remove(gizmo);
    }

    private void GizmoActivated(object? sender, EventArgs e)
    {
        if (sender is GizmoConstruction { Tag: Guid id })
            SelectPlacement(id);
    }

    /// <summary>
    /// Selecting before BeginInteraction makes the dragged gizmo active and raises the selection
    /// event ahead of EditStarted.
    /// </summary>
    private void GizmoChangeStarted(object sender, GizmoConstruction.Pose pose)
    {
        if (sender is not GizmoConstruction { Tag: Guid id })
            return;

        SelectPlacement(id);
        BeginInteraction(id);
    }

    /// <summary>
    /// Writes the live pose into the placement on every move, so the node always holds the dragged
    /// state and only the snapshot keeps the original.
    /// </summary>
    private void GizmoChanged(object sender, GizmoConstruction.Pose pose)
    {
        if (sender is not GizmoConstruction { Tag: Guid id })
            return;

        var placement = ApplyGizmoPose(id, pose);
        if (placement is null)
            return;

        RefreshBoundaries();
        PlacementChanged?.Invoke(this, placement);
        RequestInteractivePreview();
    }

    /// <summary>
    /// The pose is applied before committing so EditCompleted and the final preview see the
    /// released state. Unlike CommitPlacementEdit, there is no caller flag here; the build depends
    /// only on BuildNode and NeedsExplicitBuild.
    /// </summary>
    private void GizmoChangeCompleted(object sender, GizmoConstruction.Pose pose)
    {
        if (sender is not GizmoConstruction { Tag: Guid id })
            return;

        var placement = ApplyGizmoPose(id, pose);
        if (placement is null)
            return;

        PlacementChanged?.Invoke(this, placement);
        CommitInteraction(id);
        PreviewRequested?.Invoke(this, ConstructionPreviewRequest.Final);
        if (BuildNode && NeedsExplicitBuild)
            B.SafelyBuildNode(Node, true, false);
    }

    private void GizmoChangeCancelled(object sender, GizmoConstruction.Pose pose)
    {
        if (sender is not GizmoConstruction { Tag: Guid id })
            return;

        CancelInteraction(id);
        PreviewRequested?.Invoke(this, ConstructionPreviewRequest.Final);
    }

    /// <summary>
    /// Copies every pose field into the placement's transform and MaskBias into its composition;
    /// returns null when the placement no longer exists.
    /// </summary>
    private ConstructionPlacement? ApplyGizmoPose(Guid id, GizmoConstruction.Pose pose)
    {
        var placement = FindPlacement(id);
        if (placement is null)
            return null;

        var transform = placement.Transform;
        transform.X = pose.X;
        transform.Y = pose.Y;
        transform.HeightScale = pose.HeightScale;
        transform.Rotation = pose.Rotation;
        transform.ScaleX = pose.ScaleX;
        transform.ScaleY = pose.ScaleY;
        transform.HeightOffset = pose.HeightOffset;
        transform.Shape = pose.Shape;
        transform.FlipX = pose.FlipX;
        transform.FlipY = pose.FlipY;
        transform.Pivot = pose.Pivot;
        placement.Composition.MaskBias = pose.MaskBias;
        return placement;
    }

    /// <summary>
    /// First drops an open edit whose placement has disappeared. If another edit is still open,
    /// this returns without replacing its snapshot, so a begin for a different id starts no new
    /// edit.
    /// </summary>
    private void BeginInteraction(Guid id)
    {
        if (_interactionSnapshot is not null && _interactionPlacementId is { } current && FindPlacement(current) is null)
        {
            _interactionSnapshot = null;
            _interactionPlacementId = null;
        }
        if (_interactionSnapshot is not null)
            return;

        var placement = FindPlacement(id);
        if (placement is null)
            return;

        _interactionPlacementId = id;
        // The snapshot is the state that a cancelled drag restores. It is cleared by a commit or
        // cancel for the same placement id, or when that placement is removed.
        _interactionSnapshot = placement.Clone(false);
        // Resets the throttle so the first interactive preview of this edit is sent at once.
        _lastInteractivePreview = DateTime.MinValue;
        EditStarted?.Invoke(this, placement);
    }

    /// <summary>
    /// The open edit is cleared only when its id matches, but EditCompleted fires whenever the
    /// placement exists.
    /// </summary>
    private void CommitInteraction(Guid id)
    {
        var placement = FindPlacement(id);
        if (_interactionSnapshot is not null && _interactionPlacementId == id)
        {
            _interactionSnapshot = null;
            _interactionPlacementId = null;
        }
        if (placement is not null)
            EditCompleted?.Invoke(this, placement);
    }

    /// <summary>
    /// Requires an open edit for this same id; otherwise the placement is left as it is.
    /// </summary>
    private void CancelInteraction(Guid id)
    {
        var placement = FindPlacement(id);
        if (placement is null || _interactionSnapshot is null || _interactionPlacementId != id)
            return;

        // The snapshot is copied back and the gizmo re-synced before clearing state, so
        // PlacementChanged handlers still see IsInteracting as true.
        placement.CopyFrom(_interactionSnapshot);
        SyncGizmo(placement);
        PlacementChanged?.Invoke(this, placement);
        _interactionSnapshot = null;
        _interactionPlacementId = null;
        EditCancelled?.Invoke(this, placement);
    }

    /// <summary>
    /// Throttle example with an interval of 33: a preview sent at time t lets a call at t+20 ms be
    /// dropped and a call at t+40 ms go through. Outside an edit, nothing is sent.
    /// </summary>
    private void RequestInteractivePreview()
    {
        if (!IsInteracting)
            return;

        if ((DateTime.UtcNow - _lastInteractivePreview).TotalMilliseconds < InteractivePreviewInterval)
            return;

        _lastInteractivePreview = DateTime.UtcNow;
        PreviewRequested?.Invoke(this, ConstructionPreviewRequest.Interactive);
    }

    private void SyncGizmo(ConstructionPlacement placement)
    {
        if (_gizmos.TryGetValue(placement.Id, out var gizmo))
            SyncGizmo(placement, gizmo);
    }

    /// <summary>
    /// Recomputes IsActive from the current selection and reapplies snap steps, so a full sync
    /// leaves the gizmo consistent with both the placement and this layer.
    /// </summary>
    private void SyncGizmo(ConstructionPlacement placement, GizmoConstruction gizmo)
    {
        var transform = placement.Transform;
        gizmo.Color = MarkColors.Random(placement.Color - 1).ToSolidColorBrush();
        gizmo.Visibility = placement.IsVisible
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        gizmo.IsActive = _selectedPlacementId is { } selectedId && placement.Id == selectedId;
        gizmo.SetPose(new GizmoConstruction.Pose(
            transform.X,
            transform.Y,
            transform.HeightScale,
            transform.Rotation,
            transform.ScaleX,
            transform.ScaleY,
            transform.HeightOffset,
            transform.Shape,
            placement.Composition.MaskBias,
            transform.FlipX,
            transform.FlipY,
            transform.Pivot));
        ApplySnapSettings(gizmo);
    }

    private void ApplySnapSettings(GizmoConstruction gizmo)
    {
        gizmo.TranslateSnap = TranslateSnap;
        gizmo.RotateSnapDegrees = RotateSnapDegrees;
        gizmo.ScaleSnap = ScaleSnap;
        gizmo.ValueSnap = ValueSnap;
    }

    /// <summary>
    /// Deferred through the dispatcher in Init and RefreshPlacements so gizmos measure against the
    /// finished layout.
    /// </summary>
    private void UpdateGizmoPositions()
    {
        foreach (var gizmo in _gizmos.Values)
            gizmo.UpdateVisual();
    }

    /// <summary>
    /// Linear search by Id; returns null when there is no node or no placement with that Id.
    /// </summary>
    private ConstructionPlacement? FindPlacement(Guid id)
    {
        return Node?.Placements.FirstOrDefault(p => p.Id == id);
    }
}
