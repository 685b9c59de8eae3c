/*
 * Rasterises brush strokes into a heightmap. Each Stroke is a polyline of points with per-point
 * brush settings, drawn segment by segment as a capsule whose radius, hardness and opacity are
 * interpolated along the segment, one SIMD vector of pixels at a time. Brush_Core.GetHeight
 * redraws every stroke in list order and splits the map into horizontal row bands, one
 * Parallel.For worker per band, so no two workers write the same row. Stroke.Add with a map draws
 * only the newest segment in the same banded way. Strokes whose first brush mode is Mask paint a
 * pooled per-row coverage mask instead of the map; EnsureMask or AllocateMask runs before each
 * pass that draws into that persistent mask, and ReleaseMask returns its rows to the pool.
 */
#pragma warning disable IDE1006

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Fx;

namespace DalsaTec.Gaea.Nodes.Core
{
    internal partial class Brush_Core
    {
        /// <summary>
        /// Strokes in draw order; each band walks them by ascending index, so a later stroke is
        /// applied on top of the heights left by earlier ones.
        /// </summary>
        private         List<Stroke>        _strokes = new List<Stroke>(18);

        internal Brush_Core() {}
        /// <summary>
        /// Keeps the caller's list instance, so later changes made through either reference are
        /// seen by both.
        /// </summary>
        internal Brush_Core(List<Stroke> strokes) {_strokes = strokes;}

        internal void Add(Stroke stroke) {_strokes.Add(stroke);}
        /// <summary>
        /// Does nothing on an empty list instead of throwing.
        /// </summary>
        internal void RemoveLast() { if (_strokes.Count > 0) _strokes.RemoveAt(_strokes.Count - 1); }
        internal void Clear() {_strokes.Clear();}

        internal bool IsEmpty() {return _strokes.Count == 0;}

        /// <summary>
        /// Exposes the live list itself, not a copy.
        /// </summary>
        internal List<Stroke> Strokes => _strokes;

        /// <summary>
        /// Redraws all strokes into map in place. The viewport maps world coordinates to the whole
        /// map and defaults to (0,0)-(2,2). If activeStroke is in the list, its mask is rebuilt and
        /// kept after the call; the masks of other strokes are temporary.
        /// </summary>
        internal void GetHeight(Map map, Vector2 viewPortTopLeft = default, Vector2? viewPortBottomRight = null, Stroke activeStroke = null)
        {
            var ctx = new ProcessContext();
            ctx.map = map;
            ctx.brushCore = this;
            ctx.viewPortTopLeft = viewPortTopLeft;
            ctx._viewPortBottomRight = viewPortBottomRight ?? new Vector2(2.0f, 2.0f);
            ctx.activeStroke = activeStroke;

            // Releases the old mask and, in mask mode, creates an empty one, so the active
            // stroke's coverage is rebuilt from all its points instead of being max-combined with
            // the previous result.
            activeStroke?.AllocateMask(ctx.map);

            // One band per logical processor; with 8 processors and 1024 rows, each worker gets
            // 128 rows.
            ctx.numberOfThreads = Environment.ProcessorCount;
            // Parallel.For returns only after every band has finished.
            System.Threading.Tasks.Parallel.For(0, ctx.numberOfThreads, ctx.ProcessParallel);
        }

        internal partial class Stroke
        {
            /// <summary>
            /// One pooled row per map row, rented on first write by EnsureRow; a null row means
            /// nothing has been painted there.
            /// </summary>
            private float[][] _mask;
            private int _maskWidth;
            private int _maskHeight;
            /// <summary>
            /// The first brush decides for the whole stroke; an empty brush list counts as
            /// Additive.
            /// </summary>
            private BrushMode maskMode => _brushModes.Count > 0 ? _brushModes[0].mode : BrushMode.Additive;

            /// <summary>
            /// Resets the mask: frees all rented rows, then re-creates empty row slots only when
            /// the stroke is in mask mode.
            /// </summary>
            internal void AllocateMask(Map map)
            {
                ReleaseMask();
                if (maskMode == BrushMode.Mask)
                {
                    EnsureMask(map);
                }
            }

            /// <summary>
            /// Keeps the existing mask, painted rows included, when the resolution still matches; a
            /// new mask starts with all row slots null.
            /// </summary>
            private void EnsureMask(Map map)
            {
                if (maskMode != BrushMode.Mask) return;
                if (_mask != null && _maskWidth == map.Resolution.X && _maskHeight == map.Resolution.Y)
                {
                    return;
                }
                ReleaseMask();
                _maskWidth = map.Resolution.X;
                _maskHeight = map.Resolution.Y;
                _mask = new float[_maskHeight][];
            }

            internal void ReleaseMask()
            {
                ReleaseMaskArrays(_mask);
                _mask = null;
            }

            /// <summary>
            /// Rows go back to the pool uncleared, so EnsureRow must clear each row it rents.
            /// </summary>
            private static void ReleaseMaskArrays(float[][] mask)
            {
                if (mask == null) return;
                foreach (var row in mask)
                {
                    if (row != null)
                    {
                        ArrayPool<float>.Shared.Return(row, false);
                    }
                }
            }

            /// <summary>
            /// Rent can hand back a longer array that still holds old data, so only the first
            /// maskWidth floats are cleared and exposed.
            /// </summary>
            private static Span<float> EnsureRow(float[][] mask, int row, int maskWidth)
            {
                if (mask[row] == null)
                {
                    var array = ArrayPool<float>.Shared.Rent(maskWidth);
                    array.AsSpan(0, maskWidth).Clear();
                    mask[row] = array;
                }
                return mask[row].AsSpan(0, maskWidth);
            }

            /// <summary>
            /// Parallel lists: _brushModes[i] holds the settings for _points[i], and index 0 also
            /// decides maskMode.
            /// </summary>
            internal List<Vector2> _points = new List<Vector2>(53);
            internal List<StrokeBrush> _brushModes = new List<StrokeBrush>(53);

            public Stroke() {}
            /// <summary>
            /// This brush only lasts until the first point is added, because Add clears the list
            /// when there are no points yet.
            /// </summary>
            internal Stroke(StrokeBrush brushMode) {_brushModes.Add(brushMode);}

            /// <summary>
            /// Only records the point; the drawing happens later in GetHeight or Process.
            /// </summary>
            internal void Add(Vector2 point, StrokeBrush brushMode)
            {
                if (_points.Count == 0)
                    _brushModes.Clear();

                _points.Add(point);
                _brushModes.Add(brushMode);
            }

            /// <summary>
            /// Records the point and at once draws its new segment into the map, or into the
            /// persistent mask in mask mode.
            /// </summary>
            internal void Add(Vector2 point, StrokeBrush brushMode, Map map, Vector2 viewPortTopLeft = default, Vector2? viewPortBottomRight = null)
            {
                var ctx = new ProcessContextParallel();
                ctx.map = map;
                ctx.stroke = this;
                ctx.viewPortTopLeft = viewPortTopLeft;
                ctx._viewPortBottomRight = viewPortBottomRight ?? new Vector2(2.0f, 2.0f);

                // The first point is drawn as a dot through MultiplyFxV; each later point draws
                // the segment from the point before it through GalleryStrokeFxV.
                if (_points.Count == 0)
                {
                    ctx.isFirst = true;
                    _brushModes.Clear();
                }
                else
                {
                    ctx.isFirst = false;
                }

                _points.Add(point);
                _brushModes.Add(brushMode);

                // Keeps any existing mask, so the new segment is max-combined with the coverage
                // already painted.
                EnsureMask(ctx.map);

                // Uses a third of the processors, but at least one worker: 8 gives 2, 2 gives 1.
                ctx.numberOfThreads = Math.Max(Environment.ProcessorCount / 3, 1);
                System.Threading.Tasks.Parallel.For(0, ctx.numberOfThreads, ctx.ProcessParallel);
            }

            /// <summary>
            /// Adds a point without a matching brush entry, then draws the newest segment into the
            /// map or the mask the same way Add does.
            /// </summary>
            internal void UpdateMask(Vector2 point, Map map, Vector2 viewPortTopLeft = default, Vector2? viewPortBottomRight = null)
            {
                var ctx = new ProcessContextParallel();
                ctx.map = map;
                ctx.stroke = this;
                ctx.viewPortTopLeft = viewPortTopLeft;
                ctx._viewPortBottomRight = viewPortBottomRight ?? new Vector2(2.0f, 2.0f);
                ctx.isFirst = _points.Count == 0;

                _points.Add(point);

                EnsureMask(ctx.map);
                ctx.numberOfThreads = Math.Max(Environment.ProcessorCount / 3, 1);
                System.Threading.Tasks.Parallel.For(0, ctx.numberOfThreads, ctx.ProcessParallel);
            }

            /// <summary>
            /// Draws the whole stroke over rows minY..maxY. With useExistingMask in mask mode it
            /// paints the persistent mask; otherwise a mask-mode stroke paints only a band-sized
            /// scratch that is discarded afterwards.
            /// </summary>
            internal void Process(Map map, int minY, int maxY,
                                  Vector2 viewPortTopLeft = default, Vector2? viewPortBottomRight = null,
                                  bool useExistingMask = false)
            {
                // minY > maxY happens for an empty band when there are more workers than rows.
                if (_points.Count == 0 || _brushModes.Count == 0 || minY > maxY) return;

                // Defaults to a (0,0)-(1,1) viewport, unlike the (2,2) default of the other entry
                // points; GetHeight always passes its own value.
                Vector2 _viewPortBottomRight = viewPortBottomRight ?? Vector2.One;
                float[][] scratch = null;
                int startY = minY;
                if (maskMode == BrushMode.Mask)
                {
                    if (useExistingMask)
                    {
                        // The persistent mask is indexed by absolute row, so the row offset is 0.
                        scratch = _mask;
                        startY = 0;
                    }
                    else
                    {
                        // Scratch row k stands for map row minY + k and covers only this band.
                        scratch = new float[maxY - minY + 1][];
                    }
                }

                try
                {
                // Point i draws the segment from point i-1 to point i, and i == 0 draws the
                // opening dot, so each segment is evaluated once.
                for (int i = 0; i < _points.Count; i++)
                {
                    ProcessCore(i, i == 0, map, minY, maxY,
                                viewPortTopLeft, _viewPortBottomRight, scratch, startY);
                }
                }
                finally
                {
                    // The finally block hands scratch rows back to the pool even if drawing
                    // throws; the persistent mask is left alone.
                    if (scratch != null && !useExistingMask)
                    {
                        ReleaseMaskArrays(scratch);
                    }
                }
            }

#pragma warning restore IDE1006

            // Draws the segment from point i-1 to point i (a dot for the first) over rows minY..maxY; mask mode paints the scratch rows instead.
            private void ProcessCore(int i, bool isFirst, Map map, int minY, int maxY, Vector2 tl, Vector2 br, float[][] scratch, int startY)
            {
                // n is the SIMD lane count, so each inner step handles n adjacent pixels of one
                // row.
                int w = map.Width, n = System.Numerics.Vector<float>.Count;
                var size = new Vector2(w, map.Height);
                var prev = _brushModes[Math.Max(i - 1, 0)];
                var cur = _brushModes[i];
                // WorldToUV gives 0..1 across the viewport, and multiplying by the map size gives
                // pixel coordinates; a is the segment start in pixels.
                var a = WorldToUV(_points[Math.Max(i - 1, 0)], tl, br) * size;
                var d = WorldToUV(_points[i], tl, br) * size - a;
                float len = d.Length();
                // A zero-length segment (the first point, or a repeated point) gets a zero
                // direction and a zero pressureDelta, so every pixel projects onto a and the
                // result is a round dot with the previous point's settings.
                var dir = len > 0f ? d / len : Vector2.Zero;
                // abLenSq holds the pixel length len and caps the projection. pressureDelta =
                // 1/len turns a projection in pixels into a 0..1 position along the segment.
                // widthScale turns brush size from world units into pixels: 1024 pixels across a
                // 2-unit viewport gives 512, so a size of 0.1 becomes a radius of 51.2 pixels.
                var v = new GalleryStrokeVectors
                {
                    ax = new(a.X), ay = new(a.Y), abx = new(dir.X), aby = new(dir.Y), abLenSq = new(len),
                    startWidth = new(prev.size), endWidth = new(cur.size), startHardness = new(prev.hardness), endHardness = new(cur.hardness),
                    startOpacity = new(prev.opacity), endOpacity = new(cur.opacity),
                    pressureDelta = new(len > 0f ? 1f / len : 0f), widthScale = new(w / MathF.Max(br.X - tl.X, 1e-6f)),
                };
                // laneX = (0, 1, ..., n-1); adding x gives the column of each lane.
                var lanes = new float[n];
                for (int k = 0; k < n; k++) lanes[k] = k;
                var laneX = new System.Numerics.Vector<float>(lanes);
                var tmp = new float[n];
                var data = map.Data;
                var ctx = default(Map.ProcessContext);
                // Clips the band to the map's rows; an empty band runs no iterations.
                for (int y = Math.Max(minY, 0); y <= Math.Min(maxY, map.Height - 1); y++)
                {
                    ctx.Y = new(y);
                    // The mask row index is y - startY, so it matches both the absolute persistent
                    // mask and the band-relative scratch.
                    var maskRow = maskMode == BrushMode.Mask && scratch != null ? EnsureRow(scratch, y - startY, w) : Span<float>.Empty;
                    for (int x = 0; x < w; x += n)
                    {
                        // m is below n only for the last chunk of a row: with w = 100 and n = 8,
                        // the chunk at x = 96 has m = 4.
                        int m = Math.Min(n, w - x);
                        ctx.X = laneX + new System.Numerics.Vector<float>(x);
                        var src = maskRow.IsEmpty ? data.AsSpan(y * w + x, m) : maskRow.Slice(x, m);
                        // tmp is cleared before the copy, so lanes past m read zero instead of
                        // stale values, and only the first m results are written back.
                        Array.Clear(tmp);
                        src.CopyTo(tmp);
                        var h = new System.Numerics.Vector<float>(tmp);
                        // Mask values only grow because of the max, so overlapping segments never
                        // reduce coverage already painted.
                        var r = !maskRow.IsEmpty ? System.Numerics.Vector.Max(h, GhostMaskFxV(v, ctx))
                            : isFirst ? MultiplyFxV(h, v, ctx) : GalleryStrokeFxV(h, v, ctx);
                        r.CopyTo(tmp);
                        tmp.AsSpan(0, m).CopyTo(src);
                    }
                }
            }

            /// <summary>
            /// Example: with tl (0,0), br (2,2) and p (1,0.5), the result is (0.5,0.25).
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private Vector2 WorldToUV(Vector2 p0, Vector2 viewPortTopLeft, Vector2 _viewPortBottomRight)
                => (p0 - viewPortTopLeft) / (_viewPortBottomRight - viewPortTopLeft);

            /// <summary>
            /// Draws one segment of the stroke into the existing heights, with a correction near
            /// the start point where the previous segment already painted.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private System.Numerics.Vector<float> GalleryStrokeFxV(
                System.Numerics.Vector<float> height,
                in GalleryStrokeVectors vectors,
                in Map.ProcessContext context)
            {
                var vx = context.X - vectors.ax;
                var vy = context.Y - vectors.ay;
                // Projects the pixel onto the segment direction and clamps it to 0..len, so pixels
                // beyond either end measure their distance to an end point and give the segment
                // round caps.
                var projection = vectors.abx * vx + vectors.aby * vy;
                projection = System.Numerics.Vector.Min(projection, vectors.abLenSq);
                projection = System.Numerics.Vector.Max(projection, System.Numerics.Vector<float>.Zero);

                var closestX = vectors.ax + vectors.abx * projection;
                var closestY = vectors.ay + vectors.aby * projection;
                // appliedPressure is the 0..1 position along the segment; it interpolates width,
                // hardness and opacity from the previous point's brush to the current one.
                var appliedPressure = projection * vectors.pressureDelta;

                var width = MathV.Mix(vectors.startWidth, vectors.endWidth, appliedPressure);
                width *= vectors.widthScale;

                var deltaX = closestX - context.X;
                var deltaY = closestY - context.Y;
                var distToLine = MathV.Sqrt(deltaX * deltaX + deltaY * deltaY);
                // Distance from the segment start, used only for the start-cap correction below.
                var dist = MathV.Sqrt(vx * vx + vy * vy);

                var hardness = MathV.Mix(vectors.startHardness, vectors.endHardness, appliedPressure);
                var startOpacity = MathV.Mix(vectors.startOpacity, vectors.endOpacity, appliedPressure);

                var innerDistVec = hardness * width;
                var outerDistVec = width;
                // Before easing, the value is 0 within hardness*width of the line, 1 at or past
                // width, and linear in between.
                var alphaDist = ConditionalLinearStep(distToLine, innerDistVec, outerDistVec);
                alphaDist = global::StrokeEasing.Ease(alphaDist);

                var startWidthScale = vectors.startWidth * vectors.widthScale;
                var innerDistStart = vectors.startHardness * startWidthScale;
                var outerDistStart = startWidthScale;
                // alphaStart comes from the start brush alone and is 1 near the start point,
                // falling to 0 outside its radius.
                var alphaStart = ConditionalLinearStep(dist, innerDistStart, outerDistStart);
                alphaStart = global::StrokeEasing.Ease(alphaStart);
                alphaStart = System.Numerics.Vector<float>.One - alphaStart;

                // Solves height = startOpacity*alphaStart + pv*(1 - alphaStart) for pv, which
                // recovers the height a pixel had before a blend toward the start opacity. The
                // 1e-5 keeps the divisor nonzero where alphaStart is 1, and the result is clamped
                // to 0..1.
                var pv = (height - vectors.startOpacity * alphaStart) /
                    (System.Numerics.Vector<float>.One - alphaStart + new System.Numerics.Vector<float>(0.00001f));
                pv = MathV.Max(pv, System.Numerics.Vector<float>.Zero);
                pv = MathV.Min(pv, System.Numerics.Vector<float>.One);

                var mixedHeight = MathV.Mix(startOpacity, pv, alphaDist);
                // Lanes whose eased alpha reaches 1 keep their height exactly, so the start-cap
                // correction never alters pixels outside the brush.
                return System.Numerics.Vector.ConditionalSelect(
                    System.Numerics.Vector.GreaterThanOrEqual(alphaDist, System.Numerics.Vector<float>.One),
                    height,
                    mixedHeight);
            }

            // ===================================== FXMath ================================================== //

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private System.Numerics.Vector<float> MultiplyFxV(
                System.Numerics.Vector<float> height,
                in GalleryStrokeVectors vectors,
                in Map.ProcessContext context)
            {
                var vx = context.X - vectors.ax;
                var vy = context.Y - vectors.ay;
                var projection = vectors.abx * vx + vectors.aby * vy;
                projection = System.Numerics.Vector.Min(projection, vectors.abLenSq);
                projection = System.Numerics.Vector.Max(projection, System.Numerics.Vector<float>.Zero);

                var closestX = vectors.ax + vectors.abx * projection;
                var closestY = vectors.ay + vectors.aby * projection;
                var appliedPressure = projection * vectors.pressureDelta;

                var width = MathV.Mix(vectors.startWidth, vectors.endWidth, appliedPressure);
                width *= vectors.widthScale;

                var deltaX = closestX - context.X;
                var deltaY = closestY - context.Y;
                var distToLine = MathV.Sqrt(deltaX * deltaX + deltaY * deltaY);

                var hardness = MathV.Mix(vectors.startHardness, vectors.endHardness, appliedPressure);
                var startOpacity = MathV.Mix(vectors.startOpacity, vectors.endOpacity, appliedPressure);

                var innerDistVec = hardness * width;
                var outerDistVec = width;
                var alphaDist = ConditionalLinearStep(distToLine, innerDistVec, outerDistVec);
                alphaDist = global::StrokeEasing.Ease(alphaDist);

                return MathV.Mix(startOpacity, height, alphaDist);
            }

            /// <summary>
            /// A linear step from edge0 to edge1, clamped to 0..1: with edge0 5, edge1 10 and x 7.5
            /// it gives 0.5. When edge1 &lt;= edge0 (hardness 1 or more, or a zero width) it turns
            /// into a hard step, 0 up to edge1 and 1 beyond it.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static System.Numerics.Vector<float> ConditionalLinearStep(System.Numerics.Vector<float> x, System.Numerics.Vector<float> edge0, System.Numerics.Vector<float> edge1)
            {
                var edge1MinusEdge0 = edge1 - edge0;

                // The divisor is floored at 1e-6 so the division is finite; this result is
                // discarded by the final select whenever the edges are not ordered.
                var clamped = MathV.Clamp(
                    (x - edge0) / System.Numerics.Vector.Max(edge1MinusEdge0, new System.Numerics.Vector<float>(0.000001f)),
                    System.Numerics.Vector<float>.Zero,
                    System.Numerics.Vector<float>.One
                );

                var stepValue = System.Numerics.Vector.ConditionalSelect(
                    System.Numerics.Vector.LessThanOrEqual(x, edge1),
                    System.Numerics.Vector<float>.Zero,
                    System.Numerics.Vector<float>.One
                );

                return System.Numerics.Vector.ConditionalSelect(
                    System.Numerics.Vector.LessThanOrEqual(edge1MinusEdge0, System.Numerics.Vector<float>.Zero),
                    stepValue,
                    clamped
                );
            }

            /// <summary>
            /// Coverage for mask mode: the interpolated opacity scaled by 1 - alphaDist and floored
            /// at 0. It does not read the current height; ProcessCore combines it with the mask
            /// through a max.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private System.Numerics.Vector<float> GhostMaskFxV(
                in GalleryStrokeVectors vectors,
                in Map.ProcessContext context)
            {
                var vx = context.X - vectors.ax;
                var vy = context.Y - vectors.ay;
                var projection = vectors.abx * vx + vectors.aby * vy;
                projection = System.Numerics.Vector.Min(projection, vectors.abLenSq);
                projection = System.Numerics.Vector.Max(projection, System.Numerics.Vector<float>.Zero);

                var closestX = vectors.ax + vectors.abx * projection;
                var closestY = vectors.ay + vectors.aby * projection;
                var appliedPressure = projection * vectors.pressureDelta;

                var width = MathV.Mix(vectors.startWidth, vectors.endWidth, appliedPressure);
                width *= vectors.widthScale;

                var deltaX = closestX - context.X;
                var deltaY = closestY - context.Y;
                var distToLine = MathV.Sqrt(deltaX * deltaX + deltaY * deltaY);

                var hardness = MathV.Mix(vectors.startHardness, vectors.endHardness, appliedPressure);
                var startOpacity = MathV.Mix(vectors.startOpacity, vectors.endOpacity, appliedPressure);

                var innerDistVec = hardness * width;
                var outerDistVec = width;
                var alphaDist = ConditionalLinearStep(distToLine, innerDistVec, outerDistVec);
                alphaDist = global::StrokeEasing.Ease(alphaDist);

                return MathV.Max(System.Numerics.Vector<float>.Zero,
                    startOpacity * (System.Numerics.Vector<float>.One - alphaDist));
            }

            internal struct StrokeBrush
            {
                internal BrushMode mode;
                internal float size;
                internal float hardness;
                internal float opacity;

                /// <summary>
                /// The parameterless struct constructor runs for new StrokeBrush();
                /// default(StrokeBrush) and new array elements skip it and keep all fields at zero.
                /// </summary>
                public StrokeBrush()
                {
                    mode = BrushMode.Additive;
                    size = 2.0f;
                    hardness = 0.5f;
                    opacity = 1.0f;
                }
            }

            /// <summary>
            /// Carries the arguments for one incremental draw into Parallel.For, which gives each
            /// worker only its band index.
            /// </summary>
            internal class ProcessContextParallel
            {
                public Map     map;
                public int     numberOfThreads;
                public Stroke  stroke;
                public bool    isFirst;
                public Vector2 viewPortTopLeft;
                public Vector2 _viewPortBottomRight;

                internal void ProcessParallel(int idx)
                {
                    // Bands split the rows evenly with integer division: 10 rows over 4 workers
                    // give 0..1, 2..4, 5..6 and 7..9. With 2 rows and 4 workers, band 0 is 0..-1
                    // and is skipped.
                    var rowStart = (idx * map.Resolution.Y) / numberOfThreads;
                    var rowEnd   = ((idx + 1) * map.Resolution.Y) / numberOfThreads - 1;
                    // Draws only the newest segment, into the persistent mask with row offset 0; a
                    // null mask sends the drawing to the map instead.
                    stroke.ProcessCore(stroke._points.Count - 1, isFirst, map, rowStart, rowEnd,
                                       viewPortTopLeft, _viewPortBottomRight, stroke._mask, 0);
                }
            }

            /// <summary>
            /// Each field holds one scalar copied into every lane, so the per-pixel math runs on
            /// whole vectors without further setup.
            /// </summary>
            internal struct GalleryStrokeVectors
            {
                internal System.Numerics.Vector<float> ax, ay, abx, aby, abLenSq;
                internal System.Numerics.Vector<float> startWidth, endWidth, startHardness, endHardness;
                internal System.Numerics.Vector<float> startOpacity, endOpacity;
                internal System.Numerics.Vector<float> pressureDelta, widthScale;
            }
        }

        /// <summary>
        /// Holds the arguments for a full redraw; every worker draws all strokes over its own band.
        /// </summary>
        internal class ProcessContext
        {
            public Map     map;
            public int     numberOfThreads;
            public Brush_Core brushCore;
            public Vector2    viewPortTopLeft;
            public Vector2    _viewPortBottomRight;
            public Stroke     activeStroke;

            internal void ProcessParallel(int idx)
            {
                var rowStart = (idx * map.Resolution.Y) / numberOfThreads;
                var rowEnd   = ((idx + 1) * map.Resolution.Y) / numberOfThreads - 1;
                for (int i = 0; i < brushCore._strokes.Count; i++)
                {
                    // Only the active stroke reuses and keeps its persistent mask; the others use
                    // a scratch mask that lives only for this band.
                    brushCore._strokes[i].Process(map, rowStart, rowEnd,
                                                  viewPortTopLeft, _viewPortBottomRight,
                                                  ReferenceEquals(brushCore._strokes[i], activeStroke));
                }
            }
        }
    }
}
