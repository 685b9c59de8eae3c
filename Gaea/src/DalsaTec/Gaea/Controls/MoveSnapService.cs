/*
 * Computes offsets that align a dragged graph element with nearby elements during a move.
 * Initialize must run first: it takes a snapshot of on-screen elements that are not being moved,
 * and Clear drops that snapshot and any held snap between drags. For each proposed position
 * GetSnap collects edge and/or centre alignments per axis and keeps the best one within the snap
 * threshold. When none is near, it keeps the alignment found earlier until the element drifts past
 * a larger release distance. The result gives a per-axis offset plus the guide coordinate and
 * target element for each axis that snapped.
 */
using System.Windows;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

#nullable enable

/// <summary>
/// Holds state for one drag at a time: the target snapshot and one lock per axis.
/// </summary>
internal sealed class MoveSnapService
{
    private readonly GraphControl _parent;
    /// <summary>
    /// Filled by Initialize and read by every GetSnap call; empty before the first Initialize and
    /// after Clear, so GetSnap then finds no fresh candidates.
    /// </summary>
    private Element[] _targets = Array.Empty<Element>();

    /// <summary>
    /// The last alignment found on each axis; ApplyLock reuses it while no fresh candidate is in
    /// range.
    /// </summary>
    private SnapCandidate? _lockedX;
    private SnapCandidate? _lockedY;

    /// <summary>
    /// Release distances exceed snap distances so a snapped element is held a little beyond where
    /// it caught, e.g. on Y it snaps within 10 and lets go past 18.
    /// </summary>
    public double SnapThresholdX { get; set; } = 55;
    public double ReleaseThresholdX { get; set; } = 75;

    public double SnapThresholdY { get; set; } = 10;
    public double ReleaseThresholdY { get; set; } = 18;

    /// <summary>
    /// A second, tighter limit on X that applies both when catching and when holding; with the
    /// defaults an X candidate must lie within 25, not 55.
    /// </summary>
    public double MaxSnapPullX { get; set; } = 25;

    public SnapToItemMode Mode { get; set; }

    private enum Axis
    {
        X,
        Y
    }

    private enum SnapKind
    {
        Edge,
        Center
    }

    /// <summary>
    /// Delta is the signed amount to add to the position, Distance its absolute value, Guide the
    /// target coordinate aligned to, and DraggedAnchor the dragged coordinate measured when the
    /// candidate was found.
    /// </summary>
    private struct SnapCandidate
    {
        public double Delta;
        public double Distance;
        public double Guide;
        public double DraggedAnchor;
        public Element Target;
        public SnapKind Kind;
        public Axis Axis;
    }

    public MoveSnapService(GraphControl parent)
    {
        _parent = parent;
    }

    public void Initialize(
        IEnumerable<Element> movingElements,
        Element mainElement)
    {
        // A set turns the per-element exclusion test into a hash lookup.
        var movingSet = movingElements.ToHashSet();

        var viewport = _parent.GetViewportFrustum();

        // Candidates are the elements of the parent's Source plus O.Graph.Groups, minus the
        // elements being moved and minus anything whose GraphIndex is not -1.
        IEnumerable<Element> allElements =
            _parent.Source.Values
                .Concat<Element>(O.Graph.Groups)
                .Where(x => !movingSet.Contains(x))
                .Where(x => x.GraphIndex == -1);

        if (Features.UseGroupAwareSnapping)
        {
            allElements = allElements.Where(x =>
                IsValidSnapTarget(mainElement, x));
        }

        // Only elements whose bounds touch the viewport at Initialize time are kept; the list is
        // not refreshed during the drag, so elements scrolled into view later are ignored until
        // the next Initialize.
        allElements = allElements.Where(x =>
        {
            var bounds = new Rect(
                x.Position.X,
                x.Position.Y,
                x.ActualWidth,
                x.ActualHeight);

            return bounds.IntersectsWith(viewport);
        });

        _targets = allElements.ToArray();
    }

    private static bool IsValidSnapTarget(Element moving, Element target)
    {
        // A moving node with a matching group snaps only to nodes passing the group comparison
        // below; a node with no matching group snaps to nodes that also have none and to groups.
        if (moving is NodeElement movingNode)
        {
            var group =
                O.Graph.Groups.FirstOrDefault(x => x.Id == movingNode.Group);

            if (group != null)
            {
                return target is NodeElement n &&
                       n.Group == group.Group.Id;
            }

            if (target is NodeElement otherNode)
            {
                return O.Graph.Groups.FirstOrDefault(
                           x => x.Id == otherNode.Group) == null;
            }

            if (target is GroupElement)
            {
                return true;
            }
        }

        // A moving group snaps to other groups and to nodes with no matching group; every other
        // pairing is rejected.
        if (moving is GroupElement)
        {
            if (target is GroupElement)
            {
                return true;
            }

            if (target is NodeElement targetNode)
            {
                return O.Graph.Groups.FirstOrDefault(
                           x => x.Id == targetNode.Group) == null;
            }
        }

        return false;
    }

    public SnapResult GetSnap(
        Element element,
        Float2 proposedPosition)
    {
        // Bounds at the proposed position, using the element's current rendered size.
        var draggedBounds = new Rect(
            proposedPosition.X,
            proposedPosition.Y,
            element.ActualWidth,
            element.ActualHeight);

        SnapCandidate? bestX = null;
        SnapCandidate? bestY = null;

        foreach (var target in _targets)
        {
            var targetBounds = new Rect(
                target.Position.X,
                target.Position.Y,
                target.ActualWidth,
                target.ActualHeight);

            // Edge mode pairs each dragged edge with both target edges on the same axis, so a
            // dragged left edge can line up with a target's left or right, giving four X and four
            // Y tests per target.
            if (Mode is SnapToItemMode.EdgeOnly or SnapToItemMode.EdgeAndCenter)
            {
                AddCandidate(
                    ref bestX,
                    draggedBounds.Left,
                    targetBounds.Left,
                    target,
                    targetBounds.Left,
                    SnapKind.Edge,
                    Axis.X);

                AddCandidate(
                    ref bestX,
                    draggedBounds.Left,
                    targetBounds.Right,
                    target,
                    targetBounds.Right,
                    SnapKind.Edge,
                    Axis.X);

                AddCandidate(
                    ref bestX,
                    draggedBounds.Right,
                    targetBounds.Left,
                    target,
                    targetBounds.Left,
                    SnapKind.Edge,
                    Axis.X);

                AddCandidate(
                    ref bestX,
                    draggedBounds.Right,
                    targetBounds.Right,
                    target,
                    targetBounds.Right,
                    SnapKind.Edge,
                    Axis.X);

                AddCandidate(
                    ref bestY,
                    draggedBounds.Top,
                    targetBounds.Top,
                    target,
                    targetBounds.Top,
                    SnapKind.Edge,
                    Axis.Y);

                AddCandidate(
                    ref bestY,
                    draggedBounds.Top,
                    targetBounds.Bottom,
                    target,
                    targetBounds.Bottom,
                    SnapKind.Edge,
                    Axis.Y);

                AddCandidate(
                    ref bestY,
                    draggedBounds.Bottom,
                    targetBounds.Top,
                    target,
                    targetBounds.Top,
                    SnapKind.Edge,
                    Axis.Y);

                AddCandidate(
                    ref bestY,
                    draggedBounds.Bottom,
                    targetBounds.Bottom,
                    target,
                    targetBounds.Bottom,
                    SnapKind.Edge,
                    Axis.Y);
            }

            // Centre mode adds one centre-to-centre test per axis; in EdgeAndCenter both sets
            // compete and IsBetter settles near ties.
            if (Mode is SnapToItemMode.CenterOnly or SnapToItemMode.EdgeAndCenter)
            {
                var draggedCenterX =
                    draggedBounds.Left + draggedBounds.Width / 2;

                var targetCenterX =
                    targetBounds.Left + targetBounds.Width / 2;

                var draggedCenterY =
                    draggedBounds.Top + draggedBounds.Height / 2;

                var targetCenterY =
                    targetBounds.Top + targetBounds.Height / 2;

                AddCandidate(
                    ref bestX,
                    draggedCenterX,
                    targetCenterX,
                    target,
                    targetCenterX,
                    SnapKind.Center,
                    Axis.X);

                AddCandidate(
                    ref bestY,
                    draggedCenterY,
                    targetCenterY,
                    target,
                    targetCenterY,
                    SnapKind.Center,
                    Axis.Y);
            }
        }

        // A fresh candidate always wins and replaces the lock; only when none is in range does the
        // held alignment get a chance.
        bestX = ApplyLock(
            bestX,
            ref _lockedX,
            draggedBounds,
            Axis.X);

        bestY = ApplyLock(
            bestY,
            ref _lockedY,
            draggedBounds,
            Axis.Y);

        // An axis without a snap contributes a zero offset, so callers can always add Offset to
        // the proposed position.
        var deltaX = 0f;
        var deltaY = 0f;

        var result = new SnapResult();

        if (bestX is { } x)
        {
            deltaX = (float)x.Delta;
            result.HasX = true;
            result.GuideX = x.Guide;
            result.XTarget = x.Target;
        }

        if (bestY is { } y)
        {
            deltaY = (float)y.Delta;
            result.HasY = true;
            result.GuideY = y.Guide;
            result.YTarget = y.Target;
        }

        result.Offset = new Float2(deltaX, deltaY);

        return result;
    }

    private void AddCandidate(
        ref SnapCandidate? best,
        double draggedPoint,
        double targetPoint,
        Element target,
        double guide,
        SnapKind kind,
        Axis axis)
    {
        // Delta is positive when the target point lies right of or below the dragged point; e.g.
        // dragged left 100 and target right 120 gives delta 20, which passes the X limit of 25,
        // while a target at 130 (delta 30) is dropped although it is under 55.
        var delta = targetPoint - draggedPoint;

        var distance =
            Math.Abs(delta);

        var threshold =
            axis == Axis.X
                ? SnapThresholdX
                : SnapThresholdY;

        if (distance > threshold)
        {
            return;
        }

        if (axis == Axis.X && distance > MaxSnapPullX)
        {
            return;
        }

        var candidate = new SnapCandidate
        {
            Delta = delta,
            Distance = distance,
            Guide = guide,
            Target = target,
            Kind = kind,
            Axis = axis,
            DraggedAnchor = draggedPoint
        };

        // Candidates arrive target by target in array order, so among near-equal ones the earlier
        // stays unless IsBetter prefers the new one.
        if (!best.HasValue ||
            IsBetter(candidate, best.Value))
        {
            best = candidate;
        }
    }

    private SnapCandidate? ApplyLock(
        SnapCandidate? candidate,
        ref SnapCandidate? locked,
        Rect draggedBounds,
        Axis axis)
    {
        // A fresh candidate becomes the new lock and is returned unchanged.
        if (candidate != null)
        {
            locked = candidate;
            return candidate;
        }

        if (locked == null)
        {
            return null;
        }

        var c = locked.Value;

        var currentDraggedPoint =
            GetCurrentDraggedAnchor(
                draggedBounds,
                c);

        // Recomputes the offset from the held guide to where the same anchor is now; e.g. a Y lock
        // on guide 200 with the dragged top now at 185 gives delta 15 and holds because 15 is
        // under 18, while at 181 the distance 19 releases it.
        var delta =
            c.Guide - currentDraggedPoint;

        var distance =
            Math.Abs(delta);

        var releaseThreshold =
            axis == Axis.X
                ? ReleaseThresholdX
                : ReleaseThresholdY;

        if (distance > releaseThreshold)
        {
            locked = null;
            return null;
        }

        // On X the pull limit also caps how far a held snap can reach.
        if (axis == Axis.X &&
            distance > MaxSnapPullX)
        {
            locked = null;
            return null;
        }

        c.Delta = delta;
        c.Distance = distance;

        return c;
    }

    private static double GetCurrentDraggedAnchor(
        Rect draggedBounds,
        SnapCandidate candidate)
    {
        if (candidate.Axis == Axis.X)
        {
            if (candidate.Kind == SnapKind.Center)
            {
                return draggedBounds.Left +
                       draggedBounds.Width / 2;
            }

            // An edge lock does not record which edge snapped, so the edge now nearest the old
            // anchor is taken; e.g. old anchor 50 and new bounds 60 to 160 give distances 10 and
            // 110, so the left edge.
            var leftDistance =
                Math.Abs(
                    candidate.DraggedAnchor -
                    draggedBounds.Left);

            var rightDistance =
                Math.Abs(
                    candidate.DraggedAnchor -
                    draggedBounds.Right);

            return leftDistance <= rightDistance
                ? draggedBounds.Left
                : draggedBounds.Right;
        }

        if (candidate.Kind == SnapKind.Center)
        {
            return draggedBounds.Top +
                   draggedBounds.Height / 2;
        }

        var topDistance =
            Math.Abs(
                candidate.DraggedAnchor -
                draggedBounds.Top);

        var bottomDistance =
            Math.Abs(
                candidate.DraggedAnchor -
                draggedBounds.Bottom);

        return topDistance <= bottomDistance
            ? draggedBounds.Top
            : draggedBounds.Bottom;
    }

    private static bool IsBetter(
        SnapCandidate candidate,
        SnapCandidate current)
    {
        // A candidate must be closer by more than half a unit to replace the current best; within
        // half a unit an edge replaces a centre and any other near tie keeps the current one, e.g.
        // an edge at 3.0 does not replace an edge at 3.4.
        if (candidate.Distance <
            current.Distance - 0.5)
        {
            return true;
        }

        return Math.Abs(
                candidate.Distance -
                current.Distance) <= 0.5 &&
               candidate.Kind == SnapKind.Edge &&
               current.Kind == SnapKind.Center;
    }

    /// <summary>
    /// Call between drags so an old snapshot and old locks do not carry into the next move.
    /// </summary>
    public void Clear()
    {
        _targets =
            Array.Empty<Element>();

        _lockedX = null;
        _lockedY = null;
    }
}

/// <summary>
/// Offset is the per-axis shift to add; HasX and HasY tell which axes snapped, GuideX and GuideY
/// give the aligned target coordinate, and XTarget and YTarget the element aligned to; fields for
/// an axis that did not snap keep their defaults.
/// </summary>
internal sealed class SnapResult
{
    public Float2 Offset { get; set; }

    public bool HasX { get; set; }
    public bool HasY { get; set; }

    public double GuideX { get; set; }
    public double GuideY { get; set; }

    public Element? XTarget { get; set; }
    public Element? YTarget { get; set; }
}
