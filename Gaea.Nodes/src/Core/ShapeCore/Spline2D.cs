/*
 * Stores an editable 2D spline as an ordered list of anchor points with relative in and out
 * handles, and evaluates it segment by segment using linear, Bezier, Hermite or Catmull-Rom
 * interpolation, open or closed. Most queries, including Evaluate, Flatten, FlattenAdaptive and
 * FindNearestPoint, go through EvaluateSegment, which picks a segment's anchors and wraps
 * neighbour indices when Closed is set. On a Bezier spline, Add, Insert and RemoveAt re-derive the
 * handles of Smooth anchors, while SetHandle and InsertPointOnCurve write handles directly.
 * GetMaximumScale and the optional clamp in Translate keep anchors inside the unit square.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Nodes.Core.ShapeCore;

/// <summary>
/// Anchor of a Spline2D; evaluation reads the handles only under Bezier interpolation, and
/// TangentMode decides how UpdateSmoothHandles and SetHandle treat them.
/// </summary>
public sealed class SplinePoint
{
    #region | Properties |

    public Vector2 Position { get; set; }

    // Coordinates are relative to Position.
    public Vector2 InHandle { get; set; }

    // Coordinates are relative to Position.
    public Vector2 OutHandle { get; set; }

    public SplineTangentMode TangentMode { get; set; }

    #endregion

    #region | Construction |

    public SplinePoint()
    {
    }

    public SplinePoint(Vector2 position)
    {
        Position = position;
    }

    /// <summary>
    /// All four members are value types, so the clone shares no state with this point.
    /// </summary>
    public SplinePoint Clone()
    {
        return new SplinePoint
        {
            Position = Position,
            InHandle = InHandle,
            OutHandle = OutHandle,
            TangentMode = TangentMode
        };
    }

    #endregion
}

public sealed class Spline2D
{
    #region | Fields |

    /// <summary>
    /// Anchors in curve order; SplinePoint instances passed to Add, Insert or AddRange are stored
    /// as given, so editing them later changes this spline.
    /// </summary>
    private readonly List<SplinePoint> points = [];

    #endregion

    #region | Properties |

    /// <summary>
    /// Read-only view of the same list, excluded from JSON so the points are serialized once,
    /// through __jsonPoints.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<SplinePoint> Points => points;

    /// <summary>
    /// Private Json.NET bridge: reading returns the live list, and assigning replaces its contents
    /// rather than the list itself, so the readonly field keeps its instance. Assigning does not
    /// call UpdateSmoothHandles, so stored handles are kept as written.
    /// </summary>
    [JsonProperty("Points")]
    private List<SplinePoint> __jsonPoints
    {
        get => points;
        set
        {
            points.Clear();

            // A null value leaves the spline empty instead of throwing.
            if (value != null)
                points.AddRange(value);
        }
    }

    public int Count => points.Count;

    public bool Closed { get; set; }

    /// <summary>
    /// Changing the mode does not recompute handles; that happens only on the next edit that calls
    /// UpdateSmoothHandles.
    /// </summary>
    public SplineInterpolation Interpolation { get; set; } = SplineInterpolation.CatmullRom;

    /// <summary>
    /// Returns the stored instance, so setting its members edits the spline without refreshing
    /// Smooth handles.
    /// </summary>
    public SplinePoint this[int index] => points[index];

    /// <summary>
    /// Fewer than two anchors give no segments; a closed spline adds a closing segment from the
    /// last anchor back to the first, so 4 anchors give 3 segments open and 4 closed.
    /// </summary>
    public int SegmentCount
    {
        get
        {
            if (points.Count < 2)
                return 0;

            return Closed ? points.Count : points.Count - 1;
        }
    }

    #endregion

    #region | Operations |

    public void Add(Vector2 position)
    {
        points.Add(new SplinePoint(position));
        // Re-derives Smooth handles because a new anchor changes its neighbours' tangents; this
        // returns at once unless the spline is Bezier.
        UpdateSmoothHandles();
    }

    public void Add(SplinePoint point)
    {
        points.Add(point);
        UpdateSmoothHandles();
    }

    public void AddRange(IEnumerable<Vector2> positions)
    {
        foreach (var position in positions)
            points.Add(new SplinePoint(position));

        UpdateSmoothHandles();
    }

    public void AddRange(IEnumerable<SplinePoint> points)
    {
        this.points.AddRange(points);
        UpdateSmoothHandles();
    }

    public void Insert(int index, Vector2 position)
    {
        points.Insert(index, new SplinePoint(position));
        UpdateSmoothHandles();
    }

    public void Insert(int index, SplinePoint point)
    {
        points.Insert(index, point);
        UpdateSmoothHandles();
    }

    public void RemoveAt(int index)
    {
        points.RemoveAt(index);
        UpdateSmoothHandles();
    }

    /// <summary>
    /// UpdateSmoothHandles is not called, as an empty list has no handles to update.
    /// </summary>
    public void Clear()
    {
        points.Clear();
    }

    /// <summary>
    /// Deep copy: each point is cloned, so edits to the clone never reach this spline. Points go
    /// straight into the list, skipping UpdateSmoothHandles, so handles match the source exactly.
    /// </summary>
    public Spline2D Clone()
    {
        var clone = new Spline2D
        {
            Closed = Closed,
            Interpolation = Interpolation
        };

        foreach (var point in points)
            clone.points.Add(point.Clone());

        return clone;
    }

    #endregion

    #region | Evaluation |

    // position uses integer values for anchors and fractional values within each curve segment.
    public Vector2 Evaluate(float position)
    {
        // An empty spline yields the origin and a single anchor yields itself, because
        // SegmentCount is zero for both and EvaluateSegment would throw.
        if (points.Count == 0)
            return Vector2.Zero;

        if (points.Count == 1)
            return points[0].Position;

        int segmentCount = SegmentCount;
        // The upper end is handled apart because its floor would be one past the last segment.
        // Example with 3 open anchors: position 1.25 gives segment 1 at t 0.25, and position 2
        // gives the last anchor.
        position = Math.Clamp(position, 0f, segmentCount);

        if (position >= segmentCount)
        {
            if (!Closed)
                return points[^1].Position;

            // A closed spline's final segment ends back at the first anchor.
            return points[0].Position;
        }

        int segment = (int)MathF.Floor(position);
        float t = position - segment;

        return EvaluateSegment(segment, t);
    }

    // t is measured within the requested segment, where 0 is its starting anchor and 1 is its ending anchor.
    public Vector2 EvaluateSegment(int segment, float t)
    {
        // Throws ArgumentOutOfRangeException for a segment outside [0, SegmentCount), which means
        // every segment when there are fewer than two anchors.
        ValidateSegmentIndex(segment);

        t = Math.Clamp(t, 0f, 1f);

        int i1 = segment;
        // Closed splines wrap the end index so the last segment runs from the last anchor to
        // anchor 0.
        int i2 = Closed
            ? WrapIndex(segment + 1)
            : segment + 1;

        SplinePoint a = points[i1];
        SplinePoint b = points[i2];

        // With only two points there are no neighbours to use, so every mode other than Linear
        // and Bezier falls back to a straight line.
        if (Interpolation == SplineInterpolation.Linear ||
            (points.Count < 3 && Interpolation != SplineInterpolation.Bezier))
            return Vector2.Lerp(a.Position, b.Position, t);

        // Bezier turns each relative handle into an absolute control point: start plus its
        // OutHandle and end plus its InHandle.
        if (Interpolation == SplineInterpolation.Bezier)
        {
            return HermiteCubic(
                a.Position,
                a.Position + a.OutHandle,
                b.Position + b.InHandle,
                b.Position,
                t
            );
        }

        // Hermite and Catmull-Rom need a neighbour on each side; open splines clamp to the end
        // anchors, repeating an endpoint, while closed ones wrap. Example, open with 4 anchors,
        // segment 0: i0 = 0, i1 = 0, i2 = 1, i3 = 2.
        int i0 = Closed
            ? WrapIndex(segment - 1)
            : Math.Max(segment - 1, 0);

        int i3 = Closed
            ? WrapIndex(segment + 2)
            : Math.Min(segment + 2, points.Count - 1);

        Vector2 p0 = points[i0].Position;
        Vector2 p1 = a.Position;
        Vector2 p2 = b.Position;
        Vector2 p3 = points[i3].Position;

        // Any interpolation value not matched here falls back to a straight line.
        return Interpolation switch
        {
            SplineInterpolation.Hermite => Hermite(p0, p1, p2, p3, t),
            SplineInterpolation.CatmullRom => CatmullRom(p0, p1, p2, p3, t),
            _ => Vector2.Lerp(p1, p2, t)
        };
    }

    /// <summary>
    /// Scales anchors about origin and handles by the same factor; handles are relative, so scaling
    /// them alone keeps the curve's shape. Non-positive factors are ignored and Smooth handles are
    /// not recomputed. Example: origin (0.5, 0.5), anchor (0.7, 0.5), factor 2 gives (0.9, 0.5).
    /// </summary>
    public void Scale(float factor, Vector2 origin)
    {
        if (points.Count == 0 || factor <= 0f)
            return;

        foreach (var point in points)
        {
            point.Position = origin + (point.Position - origin) * factor;
            point.InHandle *= factor;
            point.OutHandle *= factor;
        }
    }

    /// <summary>
    /// Returns the centre of the anchors' bounding box, ignoring handles and any curve bulge
    /// between anchors; an empty spline gives (0.5, 0.5), the unit square's centre.
    /// </summary>
    public Vector2 GetCenter()
    {
        if (points.Count == 0)
            return new Vector2(0.5f);

        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;

        foreach (var point in points)
        {
            Vector2 position = point.Position;
            minX = MathF.Min(minX, position.X);
            minY = MathF.Min(minY, position.Y);
            maxX = MathF.Max(maxX, position.X);
            maxY = MathF.Max(maxY, position.Y);
        }

        return new Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
    }

    /// <summary>
    /// Largest factor for Scale with this origin that keeps every anchor within [0, 1] on both
    /// axes: for each nonzero offset, the room from origin to the edge it points toward, divided by
    /// that offset. Example: origin (0.5, 0.5), anchor (0.7, 0.4) gives 0.5 / 0.2 = 2.5 on X and
    /// -0.5 / -0.1 = 5 on Y, so 2.5. Anchors at the origin add no limit, and with no limit
    /// float.MaxValue is returned. Handles and the curve between anchors are not checked.
    /// </summary>
    public float GetMaximumScale(Vector2 origin)
    {
        if (points.Count == 0)
            return float.MaxValue;

        float maximumScale = float.MaxValue;

        foreach (var point in points)
        {
            Vector2 offset = point.Position - origin;

            if (offset.X > 0f)
                maximumScale = MathF.Min(maximumScale, (1f - origin.X) / offset.X);
            else if (offset.X < 0f)
                maximumScale = MathF.Min(maximumScale, (0f - origin.X) / offset.X);

            if (offset.Y > 0f)
                maximumScale = MathF.Min(maximumScale, (1f - origin.Y) / offset.Y);
            else if (offset.Y < 0f)
                maximumScale = MathF.Min(maximumScale, (0f - origin.Y) / offset.Y);
        }

        return maximumScale;
    }

    #endregion

    #region | Derivatives |

    /// <summary>
    /// The result is the rate of change per unit t within the segment, not per unit of arc length.
    /// For Bezier it is exact, and at t = 0 it equals 3 times the start anchor's OutHandle.
    /// </summary>
    public Vector2 EvaluateDerivative(int segment, float t)
    {
        ValidateSegmentIndex(segment);

        t = Math.Clamp(t, 0f, 1f);

        if (Interpolation == SplineInterpolation.Bezier)
        {
            int i1 = segment;
            int i2 = Closed ? WrapIndex(segment + 1) : segment + 1;
            var a = points[i1];
            var b = points[i2];

            return HermiteCubicDerivative(
                a.Position,
                a.Position + a.OutHandle,
                b.Position + b.InHandle,
                b.Position,
                t);
        }

        // Other modes use a central difference of half-width 0.0005, cut to one side near t = 0 or
        // t = 1 so both samples stay in the segment; dividing by the actual width keeps the scale
        // right.
        float step = 0.0005f;
        float start = MathF.Max(0f, t - step);
        float end = MathF.Min(1f, t + step);

        if (end <= start)
            return Vector2.Zero;

        return (EvaluateSegment(segment, end) - EvaluateSegment(segment, start)) / (end - start);
    }

    #endregion

    #region | Flattening |

    /// <summary>
    /// Samples each segment at t = k / samplesPerSegment for k below samplesPerSegment, so a
    /// segment's end is supplied by the next segment's start. With fewer than two anchors the
    /// anchors are returned as they are.
    /// </summary>
    public Vector2[] Flatten(int samplesPerSegment = 32)
    {
        int segmentCount = SegmentCount;

        if (segmentCount == 0)
            return points.Select(point => point.Position).ToArray();

        samplesPerSegment = Math.Max(samplesPerSegment, 1);

        // A closed spline needs no extra point, because its closing segment ends on anchor 0,
        // which is already the first sample; an open one appends the last anchor. Example: 3 open
        // anchors at 32 samples give 2 × 32 + 1 = 65 points.
        Vector2[] result =
            new Vector2[Closed
                ? segmentCount * samplesPerSegment
                : segmentCount * samplesPerSegment + 1];

        int index = 0;

        for (int segment = 0; segment < segmentCount; segment++)
        {
            for (int sample = 0; sample < samplesPerSegment; sample++)
            {
                result[index++] = EvaluateSegment(
                    segment,
                    sample / (float)samplesPerSegment
                );
            }
        }

        if (!Closed)
            result[index] = points[^1].Position;

        return result;
    }

    /// <summary>
    /// Subdivides each segment until the curve stays within tolerance of straight chords, so flat
    /// stretches get few points and bends get many.
    /// </summary>
    public Vector2[] FlattenAdaptive(float tolerance = 0.001f, int maxDepth = 12)
    {
        if (points.Count < 2)
            return points.Select(point => point.Position).ToArray();

        // The tolerance floor and depth range bound the recursion; at depth 12 one segment yields
        // at most 4096 pieces.
        tolerance = MathF.Max(tolerance, 0.00001f);
        maxDepth = Math.Clamp(maxDepth, 1, 24);

        var result = new List<Vector2>();

        for (int segment = 0; segment < SegmentCount; segment++)
        {
            Vector2 pointA = EvaluateSegment(segment, 0f);
            Vector2 pointB = EvaluateSegment(segment, 1f);

            // Only the first segment's start is added, since each later segment starts exactly
            // where the previous one's appended end lies.
            if (result.Count == 0)
                result.Add(pointA);

            // The squared tolerance is passed because AdaptiveSample compares squared distances.
            AdaptiveSample(
                result,
                segment,
                0f,
                pointA,
                1f,
                pointB,
                tolerance * tolerance,
                0,
                maxDepth
            );
        }

        // On a closed spline the last appended point is the closing segment's end, which equals
        // the first point, so that duplicate is dropped.
        if (Closed && result.Count > 1 && result[^1] == result[0])
            result.RemoveAt(result.Count - 1);

        return result.ToArray();
    }

    #endregion

    #region | Queries |

    /// <summary>
    /// Finds the curve point nearest to position by a coarse scan and then a local refinement; the
    /// distance returned is squared. With no segments it returns segment -1 and float.MaxValue,
    /// with the only anchor or zero as the point.
    /// </summary>
    public (int segment, float t, Vector2 position, float distanceSquared) FindNearestPoint(
        Vector2 position,
        int samplesPerSegment = 32,
        int refinementIterations = 6
    )
    {
        if (SegmentCount == 0)
        {
            return (
                -1,
                0f,
                Count > 0 ? points[0].Position : Vector2.Zero,
                float.MaxValue
            );
        }

        // At least two intervals per segment. The scan covers both t = 0 and t = 1, so each
        // segment gets samplesPerSegment + 1 samples, and the strict comparison keeps the earliest
        // sample on ties.
        samplesPerSegment = Math.Max(samplesPerSegment, 2);

        int bestSegment = -1;
        float bestT = 0f;
        Vector2 bestPoint = default;
        float bestDistance = float.MaxValue;

        for (int segment = 0; segment < SegmentCount; segment++)
        {
            for (int sample = 0; sample <= samplesPerSegment; sample++)
            {
                float t = sample / (float)samplesPerSegment;

                Vector2 candidate = EvaluateSegment(
                    segment,
                    t
                );

                float distance = Vector2.DistanceSquared(
                    position,
                    candidate
                );

                if (distance >= bestDistance)
                    continue;

                bestDistance = distance;
                bestSegment = segment;
                bestT = t;
                bestPoint = candidate;
            }
        }

        // Refinement tries bestT ± step inside the chosen segment only, halving step after each
        // pass; with the defaults the steps tried run from 1/32 down to 1/1024. A nearer point
        // just across a segment boundary is not followed, and zero iterations return the coarse
        // result.
        float step = 1f / samplesPerSegment;

        for (int iteration = 0; iteration < refinementIterations; iteration++)
        {
            float minT = Math.Clamp(
                bestT - step,
                0f,
                1f
            );

            float maxT = Math.Clamp(
                bestT + step,
                0f,
                1f
            );

            Vector2 candidateMin =
                EvaluateSegment(
                    bestSegment,
                    minT
                );

            Vector2 candidateMax =
                EvaluateSegment(
                    bestSegment,
                    maxT
                );

            float distanceMin =
                Vector2.DistanceSquared(
                    position,
                    candidateMin
                );

            float distanceMax =
                Vector2.DistanceSquared(
                    position,
                    candidateMax
                );

            if (distanceMin < bestDistance)
            {
                bestDistance = distanceMin;
                bestT = minT;
                bestPoint = candidateMin;
            }

            if (distanceMax < bestDistance)
            {
                bestDistance = distanceMax;
                bestT = maxT;
                bestPoint = candidateMax;
            }

            step *= 0.5f;
        }

        return (
            bestSegment,
            bestT,
            bestPoint,
            bestDistance
        );
    }

    #endregion

    #region | Editing |

    /// <summary>
    /// Inserts an anchor at parameter t of the segment and returns its index; t is kept in [0.001,
    /// 0.999] so the new anchor never lands on an existing one.
    /// </summary>
    public int InsertPointOnCurve(int segment, float t)
    {
        ValidateSegmentIndex(segment);

        t = Math.Clamp(
            t,
            0.001f,
            0.999f
        );

        int nextIndex =

            Closed
                ? WrapIndex(segment + 1)
                : segment + 1;

        // segment + 1 also works for a closed spline's closing segment: there it equals Count,
        // appending the point between the last anchor and anchor 0.
        int insertIndex =
            segment + 1;

        // Non-Bezier modes just insert the evaluated point; it lies on the old curve, but the
        // neighbouring segments are re-interpolated through it, so their shape may shift.
        if (Interpolation != SplineInterpolation.Bezier)
        {
            points.Insert(
                insertIndex,
                new SplinePoint(EvaluateSegment(segment, t))
            );

            UpdateSmoothHandles();

            return insertIndex;
        }

        SplinePoint a =
            points[segment];

        SplinePoint b =
            points[nextIndex];

        Vector2 p0 =
            a.Position;

        Vector2 p1 =
            a.Position +
            a.OutHandle;

        Vector2 p2 =
            b.Position +
            b.InHandle;

        Vector2 p3 =
            b.Position;

        // Bezier splits the segment by de Casteljau's construction so both halves trace the old
        // curve exactly. Example on control points (0,0), (1,0), (2,0), (3,0) at t 0.5: q =
        // (0.5,0), (1.5,0), (2.5,0); r = (1,0), (2,0); new point (1.5,0).
        Vector2 q0 =
            Vector2.Lerp(
                p0,
                p1,
                t
            );

        Vector2 q1 =
            Vector2.Lerp(
                p1,
                p2,
                t
            );

        Vector2 q2 =
            Vector2.Lerp(
                p2,
                p3,
                t
            );

        Vector2 r0 =
            Vector2.Lerp(
                q0,
                q1,
                t
            );

        Vector2 r1 =
            Vector2.Lerp(
                q1,
                q2,
                t
            );

        Vector2 position =
            Vector2.Lerp(
                r0,
                r1,
                t
            );

        // The outer handles shrink to the split's first and last inner control points, turned back
        // into offsets from their anchors; in the example a.OutHandle becomes (0.5,0) and
        // b.InHandle (-0.5,0).
        a.OutHandle =
            q0 - p0;

        b.InHandle =
            q2 - p3;

        // The new anchor is Free, so later UpdateSmoothHandles calls leave its split handles
        // alone; nothing is recomputed here, so the exact split is kept.
        var inserted =
            new SplinePoint(
                position
            )
            {
                InHandle =
                    r0 - position,

                OutHandle =
                    r1 - position,

                TangentMode =
                    SplineTangentMode.Free
            };

        points.Insert(
            insertIndex,
            inserted
        );

        return insertIndex;
    }

    /// <summary>
    /// Moves every anchor by delta, and the relative handles follow. With clampToUnitSquare, delta
    /// is shortened so the anchors' bounding box stays in [0, 1]: minX 0.2, maxX 0.9 and delta.X
    /// 0.3 give 0.1. The clamp needs the box to span at most 1 on each axis; otherwise its lower
    /// bound exceeds its upper bound and Math.Clamp throws ArgumentException.
    /// </summary>
    public void Translate(
        Vector2 delta,
        bool clampToUnitSquare = false
    )
    {
        if (points.Count == 0 || delta == Vector2.Zero)
            return;

        if (clampToUnitSquare)
        {
            float minX =
                points.Min(
                    point =>
                        point.Position.X
                );

            float maxX =
                points.Max(
                    point =>
                        point.Position.X
                );

            float minY =
                points.Min(
                    point =>
                        point.Position.Y
                );

            float maxY =
                points.Max(
                    point =>
                        point.Position.Y
                );

            delta.X =
                Math.Clamp(
                    delta.X,
                    -minX,
                    1 - maxX
                );

            delta.Y =
                Math.Clamp(
                    delta.Y,
                    -minY,
                    1 - maxY
                );
        }

        foreach (var point in points)
            point.Position += delta;
    }

    /// <summary>
    /// Recomputes the handles of Smooth anchors on a Bezier spline from their neighbours'
    /// positions; other modes and fewer than two anchors are left as they are, and Free, Aligned
    /// and Mirrored anchors are skipped.
    /// </summary>
    public void UpdateSmoothHandles()
    {
        if (
            Interpolation != SplineInterpolation.Bezier ||
            points.Count < 2
        )
            return;

        for (
            int i = 0;
            i < points.Count;
            i++
        )
        {
            SplinePoint point =
                points[i];

            if (
                point.TangentMode !=
                SplineTangentMode.Smooth
            )
                continue;
            int previousIndex =
                i - 1;

            int nextIndex =
                i + 1;

            // canWarp is false only for the first anchor of an open spline and canWarpNext only
            // for the last; closed splines wrap both neighbours.
            bool canWarp =
                Closed ||
                previousIndex >= 0;

            bool canWarpNext =
                Closed ||
                nextIndex < points.Count;

            if (Closed)
            {
                previousIndex =
                    WrapIndex(
                        previousIndex
                    );

                nextIndex =
                    WrapIndex(
                        nextIndex
                    );
            }
            // The open start has no incoming side, so its out handle points a third of the way to
            // the next anchor; the open end mirrors this toward the previous anchor, with a zero
            // out handle.
            if (canWarp == false)
            {
                Vector2 toNext =
                    points[nextIndex]
                        .Position -
                    point.Position;

                point.InHandle =
                    Vector2.Zero;

                point.OutHandle =
                    toNext / 3f;
            }
            else if (canWarpNext == false)
            {
                Vector2 previousPosition =
                    points[previousIndex]
                        .Position;
                Vector2 fromPrevious =
                    point.Position -
                    previousPosition;

                point.InHandle =
                    -fromPrevious / 3f;

                point.OutHandle =
                    Vector2.Zero;
            }
            else
            {
                Vector2 previousPosition =
                    points[previousIndex]
                        .Position;

                Vector2 nextPosition =
                    points[nextIndex]
                        .Position;

                // Interior anchors take the direction from the previous to the next neighbour, and
                // each handle is a third of the distance to its own neighbour. Example: previous
                // (0,0), anchor (1,1), next (3,1) give InHandle ≈ (-0.447, -0.149) and OutHandle ≈
                // (0.633, 0.211).
                Vector2 tangent =
                    nextPosition -
                    previousPosition;

                // Coincident neighbours give no direction, as on a closed two-anchor spline where
                // both neighbours are the other anchor, so both handles are zeroed.
                if (
                    tangent.LengthSquared() <=
                    0.000001f
                )
                {
                    point.InHandle =
                        Vector2.Zero;

                    point.OutHandle =
                        Vector2.Zero;
                }
                else
                {
                    tangent =
                        Vector2.Normalize(
                            tangent
                        );

                    float previousDistance =
                        Vector2.Distance(
                            previousPosition,
                            point.Position
                        ) / 3f;

                    float nextDistance =
                        Vector2.Distance(
                            point.Position,
                            nextPosition
                        ) / 3f;

                    point.InHandle =
                        -tangent * previousDistance;

                    point.OutHandle =
                        tangent * nextDistance;
                }
            }
        }
    }

    /// <summary>
    /// Sets one handle of the anchor at index and constrains the other by its TangentMode. Smooth
    /// is switched to Free first so later UpdateSmoothHandles calls keep the manual handle; the
    /// Free case then returns with the other handle untouched. Smooth handles of other anchors are
    /// not refreshed.
    /// </summary>
    public void SetHandle(
        int index,
        bool incoming,
        Vector2 relativeHandle
    )
    {
        SplinePoint point =
            points[index];

        if (
            point.TangentMode ==
            SplineTangentMode.Smooth
        )
        {
            point.TangentMode =
                SplineTangentMode.Free;
        }

        if (incoming)
            point.InHandle =
                relativeHandle;
        else
            point.OutHandle =
                relativeHandle;

        switch (point.TangentMode)
        {
            case SplineTangentMode.Free:
                return;

            // Aligned keeps the opposite handle's length and points it straight away from the new
            // one. Example: new OutHandle (0,2) with old InHandle (1,0) gives InHandle (0,-1).
            case SplineTangentMode.Aligned:
                Vector2 oppositeHandle =
                    incoming
                        ? point.OutHandle
                        : point.InHandle;

                float oppositeLength =
                    oppositeHandle.Length();

                // A near-zero new handle has no direction, so the opposite handle is zeroed as
                // well.
                if (
                    relativeHandle.LengthSquared() <=
                    0.000001f
                )
                {
                    if (incoming)
                    {
                        point.OutHandle =
                            Vector2.Zero;
                    }
                    else
                    {
                        point.InHandle =
                            Vector2.Zero;
                    }

                    return;
                }

                Vector2 direction =
                    Vector2.Normalize(
                        relativeHandle
                    );

                if (incoming)
                {
                    point.OutHandle =
                        -direction *
                        oppositeLength;
                }
                else
                {
                    point.InHandle =
                        -direction *
                        oppositeLength;
                }

                return;

            // Mirrored makes the opposite handle the exact negation, with the same length and the
            // opposite direction.
            case SplineTangentMode.Mirrored:
                if (incoming)
                {
                    point.OutHandle =
                        -relativeHandle;
                }
                else
                {
                    point.InHandle =
                        -relativeHandle;
                }

                return;
        }
    }

    #endregion

    #region | Helpers |

    /// <summary>
    /// Casting to uint turns negatives into huge values, so one comparison rejects indices below 0
    /// as well as those at or above SegmentCount.
    /// </summary>
    private void ValidateSegmentIndex(int segment)
    {
        if ((uint)segment >= (uint)SegmentCount)
            throw new ArgumentOutOfRangeException(nameof(segment));
    }

    /// <summary>
    /// C#'s % keeps the dividend's sign, so -1 % 4 is -1, and adding Count gives 3. An empty list
    /// would make % divide by zero.
    /// </summary>
    private int WrapIndex(int index)
    {
        index %= points.Count;

        if (index < 0)
            index += points.Count;

        return index;
    }

    /// <summary>
    /// Uniform Catmull-Rom: passes through p1 at t = 0 and p2 at t = 1 with tangents (p2 - p0) / 2
    /// and (p3 - p1) / 2. When an open end repeats p0 = p1, the start tangent becomes (p2 - p1) /
    /// 2.
    /// </summary>
    private static Vector2 CatmullRom(
        Vector2 p0,
        Vector2 p1,
        Vector2 p2,
        Vector2 p3,
        float t
    )
    {
        float t2 = t * t;
        float t3 = t2 * t;

        return 0.5f * (
            (2f * p1) +
            (-p0 + p2) * t +
            (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
            (-p0 + 3f * p1 - 3f * p2 + p3) * t3
        );
    }

    /// <summary>
    /// Cubic Hermite between p1 and p2 using the standard basis polynomials, with tangents
    /// estimated from the neighbours. At an open end where a neighbour repeats the anchor,
    /// EstimateTangent returns zero, so the curve meets that end with zero slope.
    /// </summary>
    private static Vector2 Hermite(
        Vector2 p0,
        Vector2 p1,
        Vector2 p2,
        Vector2 p3,
        float t
    )
    {
        Vector2 tangent1 = EstimateTangent(
            p0,
            p1,
            p2
        );

        Vector2 tangent2 = EstimateTangent(
            p1,
            p2,
            p3
        );

        float t2 = t * t;
        float t3 = t2 * t;

        return
            (2f * t3 - 3f * t2 + 1f) * p1 +
            (t3 - 2f * t2 + t) * tangent1 +
            (-2f * t3 + 3f * t2) * p2 +
            (t3 - t2) * tangent2;
    }

    /// <summary>
    /// Points along the chord from p0 to p2 with a length equal to the shorter neighbour distance.
    /// Example: (0,0), (1,0), (3,0) give distances 1 and 2 and tangent (1,0). The result is zero
    /// when either neighbour coincides with p1 or when p0 and p2 nearly coincide.
    /// </summary>
    private static Vector2 EstimateTangent(
        Vector2 p0,
        Vector2 p1,
        Vector2 p2
    )
    {
        float previousDistance = Vector2.Distance(p0, p1);
        float nextDistance = Vector2.Distance(p1, p2);

        if (previousDistance <= 0.000001f || nextDistance <= 0.000001f)
            return Vector2.Zero;

        Vector2 direction = p2 - p0;

        if (direction.LengthSquared() <= 0.000001f)
            return Vector2.Zero;

        return Vector2.Normalize(direction) * MathF.Min(previousDistance, nextDistance);
    }

    /// <summary>
    /// Evaluates the cubic Bernstein (Bezier) form: it starts at p0 and ends at p3, while p1 and p2
    /// pull the curve without generally lying on it.
    /// </summary>
    private static Vector2 HermiteCubic(
        Vector2 p0,
        Vector2 p1,
        Vector2 p2,
        Vector2 p3,
        float t)
    {
        float omt = 1f - t;
        float omt2 = omt * omt;
        float t2 = t * t;

        return omt2 * omt * p0
            + 3f * omt2 * t * p1
            + 3f * omt * t2 * p2
            + t2 * t * p3;
    }

    /// <summary>
    /// Derivative of HermiteCubic with respect to t; at t = 0 it is 3(p1 - p0) and at t = 1 it is
    /// 3(p3 - p2).
    /// </summary>
    private static Vector2 HermiteCubicDerivative(
        Vector2 p0,
        Vector2 p1,
        Vector2 p2,
        Vector2 p3,
        float t)
    {
        float omt = 1f - t;

        return 3f * omt * omt * (p1 - p0)
            + 6f * omt * t * (p2 - p1)
            + 3f * t * t * (p3 - p2);
    }

    /// <summary>
    /// Recursively halves [t0, t1] until the curve at a quarter, half and three quarters of the
    /// span lies within tolerance of the chord from p0 to p1, appending only p1 of each accepted
    /// piece. Recursing left before right keeps the output ordered by t, and p0 must already be in
    /// the list. Testing three interior points catches S-shaped pieces whose midpoint happens to
    /// sit on the chord.
    /// </summary>
    private void AdaptiveSample(
        List<Vector2> result,
        int segment,
        float t0,
        Vector2 p0,
        float t1,
        Vector2 p1,
        float toleranceSquared,
        int depth,
        int maxDepth
    )
    {
        float span = t1 - t0;

        float q =
            t0 +
            span * 0.25f;

        float m =
            t0 +
            span * 0.5f;

        float r =
            t0 +
            span * 0.75f;

        Vector2 pQ =
            EvaluateSegment(
                segment,
                q
            );

        Vector2 pM =
            EvaluateSegment(
                segment,
                m
            );

        Vector2 pR =
            EvaluateSegment(
                segment,
                r
            );

        float distanceQ =
            DistanceToSegmentSquared(
                pQ,
                p0,
                p1
            );

        float distanceM =
            DistanceToSegmentSquared(
                pM,
                p0,
                p1
            );

        float distanceR =
            DistanceToSegmentSquared(
                pR,
                p0,
                p1
            );

        float maximumDistance =
            MathF.Max(
                distanceQ,
                MathF.Max(
                    distanceM,
                    distanceR
                )
            );

        // maxDepth ends subdivision even when the tolerance is not met, so each segment
        // contributes at most 2^maxDepth points.
        if (
            depth >= maxDepth ||
            maximumDistance <= toleranceSquared
        )
        {
            result.Add(p1);
            return;
        }

        AdaptiveSample(
            result,
            segment,
            t0,
            p0,
            m,
            pM,
            toleranceSquared,
            depth + 1,
            maxDepth
        );

        AdaptiveSample(
            result,
            segment,
            m,
            pM,
            t1,
            p1,
            toleranceSquared,
            depth + 1,
            maxDepth
        );
    }

    /// <summary>
    /// Squared distance from point to the line through start and end: t is not clamped to [0, 1],
    /// so points beyond either end are measured to the extended line. A near-zero chord falls back
    /// to the distance from start.
    /// </summary>
    private static float DistanceToSegmentSquared(
        Vector2 point,
        Vector2 start,
        Vector2 end
    )
    {
        Vector2 segment =
            end - start;

        float segmentLengthSquared =
            Vector2.Dot(
                segment,
                segment
            );
        if (
            segmentLengthSquared <=
            0.000000000001f
        )
        {
            return Vector2.DistanceSquared(
                point,
                start
            );
        }
        float t =
            Vector2.Dot(
                point - start,
                segment
            ) /
            segmentLengthSquared;

        Vector2 projection =
            start +
            segment * t;

        return Vector2.DistanceSquared(
            point,
            projection
        );
    }
    #endregion

}
