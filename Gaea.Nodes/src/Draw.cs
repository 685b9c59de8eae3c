/*
 * Keeps user-painted brush strokes as a vector stroke list (vectorMask) and caches their rendering
 * in a raster map (rasterMask) at the context resolution. Interactive calls such as AddStroke,
 * AddPoint, EndStroke, Undo and Clear change both under _maskLock. The raster is rebuilt from the
 * strokes whenever it is null, disposed or at a stale resolution. Strokes are written to
 * StrokeData as JSON in OnSaving and parsed back lazily on first use. Build sends the raster
 * through an optional scatter warp, softening and height scaling before committing it.
 * PreviewSession lets a caller paint one stroke on a separate map and then hand it to
 * CommitPreviewStroke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Fx;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[Wip]
[Name("Draw")]
[Family("Basic")]
[ShortCode("dr")]
[RequiresBaking]
[Toolbox(NodeCategory.Source)]
[Keywords(new[] { "mask" })]
[Classification(Classification.None)]
public class Draw : Node
{
	private float soften;

	[Parameter(1f, 0f, 1f)]
	public float Height
	{
		get
		{
			return height;
		}
		set
		{
			height = value;
		}
	}

	[Name("Open Painter")]
	[Parameter(Parameters.Toolbar, "brush")]
	[JsonIgnore]
	public bool OpenPainter { get; set; }

	[Hidden]
	[Parameter]
	public string StrokeData { get; set; }

	private float height = global::oa.edt(5);

	[Curve(2.5f)]
	[Parameter(0f, 0f, 5f)]
	public float Soften
	{
		get
		{
			return soften;
		}
		set
		{
			soften = value;
		}
	}

	[Parameter(0f, 0f, 1f)]
	public float Scatter { get; set; }

	// The stroke list is the source of truth; rasterMask is derived from it and can be discarded
	// and re-rendered at any time.
	private readonly Core.Brush_Core vectorMask = new Core.Brush_Core();

	[JsonIgnore]
	internal Core.Brush_Core.Stroke.StrokeBrush currentBrush = new Core.Brush_Core.Stroke.StrokeBrush
	{
		hardness = global::oa.edt(5),
		opacity = global::oa.edt(2),
		size = global::oa.edt(241)
	};

	// Stroke currently being drawn, or null between strokes; AddPoint ignores points while it is
	// null.
	private Core.Brush_Core.Stroke currentStroke;

	// Treated as stale, and rebuilt by EnsureRaster or Build, when null, disposed or not at
	// base.context.Resolution.
	private Map rasterMask;

	// Set once StrokeData has been looked at, so LoadData runs at most once and does not later
	// wipe strokes added interactively.
	private bool strokesLoaded;

	// Guards all stroke, brush and raster state. Monitor is reentrant, so locked methods can call
	// each other (Undo calls EndStroke, EnsureRaster calls RenderAll) without deadlocking.
	private readonly object _maskLock = new object();

	public Draw()
{
Name = global::nv.edl(9299);
}

	// Renders every committed stroke into a new fixed-size map rather than rasterMask, so preview
	// painting never touches the node's cached raster. Ownership of the map passes to the returned
	// session; if rendering throws, the map is disposed here before rethrowing.
	internal PreviewSession CreatePreviewSession()
	{
		_ = base.context.Resolution;
		Map map = new Map(new Resolution(global::oa.edr(29), global::oa.edr(29)), global::oa.edr(1));
		try
		{
			map.Clear();
			object maskLock = _maskLock;
			bool lockTaken = global::oa.edr(0) != 0;
			try
			{
				Monitor.Enter(maskLock, ref lockTaken);
				EnsureStrokesLoaded();
				vectorMask.GetHeight(map);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(maskLock);
				}
			}
			return new PreviewSession(map);
		}
		catch
		{
			map.Dispose();
			throw;
		}
	}

	// Null or pointless strokes are ignored. Any live stroke is ended first so it is not left
	// half-drawn, then the preview stroke joins the list. Only the new stroke is drawn onto a
	// still-valid raster instead of re-rendering them all.
	internal void CommitPreviewStroke(Core.Brush_Core.Stroke stroke)
	{
		if (stroke == null || stroke._points.Count == 0)
		{
			return;
		}
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			EnsureStrokesLoaded();
			EndStroke();
			vectorMask.Add(stroke);
			// Marks the serialized form out of date; OnSaving rebuilds it from vectorMask.
			StrokeData = null;
			Map map = rasterMask;
			if ((object)map == null || map.IsDisposed || rasterMask.Resolution != base.context.Resolution)
			{
				InvalidateRaster();
				return;
			}
			try
			{
				// A one-stroke Brush_Core paints just this stroke on top of what rasterMask
				// already holds.
				new Core.Brush_Core(new List<Core.Brush_Core.Stroke> { stroke }).GetHeight(rasterMask);
			}
			catch (Exception ex)
			{
				// The stroke stays in vectorMask; dropping the raster makes the next build
				// re-render everything, including it.
				InvalidateRaster();
				Log.Warning(ex, global::nv.edl(9829));
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	private void InvalidateRaster()
	{
		Map map = rasterMask;
		if ((object)map != null && !map.IsDisposed)
		{
			rasterMask.Dispose();
		}
		rasterMask = null;
	}

	// Reallocates the raster if stale and paints every stroke into it, passing the live stroke
	// along too.
	internal void RenderAll()
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			EnsureStrokesLoaded();
			CreateMaskIfNeeded(global::oa.edr(1) != 0);
			Core.Brush_Core vectorMask = this.vectorMask;
			Map rasterMask = this.rasterMask;
			Core.Brush_Core.Stroke stroke = currentStroke;
			vectorMask.GetHeight(rasterMask, default(Vector2), default(Vector2?), stroke);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// Non-finite input returns the fallback as given; finite input is clamped into the fixed
	// range, e.g. a negative size becomes the lower bound.
	private static float ClampFinite(float value, float fallback)
	{
		if (!float.IsFinite(value))
		{
			return fallback;
		}
		return Math.Clamp(value, global::oa.edt(0), global::oa.edt(5));
	}

	// Extends the live stroke and paints the new point onto rasterMask. If painting throws, points
	// appended during this call are removed, the stroke is ended and the raster dropped; the error
	// is logged, not rethrown.
	internal void AddPoint(Vector2 point)
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			if (currentStroke != null && IsFinite(point))
			{
				// Point count before the update, so a failed update can be rolled back to exactly
				// this length.
				int count = currentStroke._points.Count;
				try
				{
					// May trigger a full RenderAll when the resolution changed since the last
					// paint.
					EnsureRaster();
					currentStroke.UpdateMask(point, rasterMask);
				}
				catch (Exception ex)
				{
					if (currentStroke._points.Count > count)
					{
						currentStroke._points.RemoveRange(count, currentStroke._points.Count - count);
					}
					EndStroke();
					InvalidateRaster();
					Log.Warning(ex, global::nv.edl(9779));
				}
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// AddStroke puts each stroke into vectorMask as soon as it starts, so undoing during a drag
	// removes the stroke being drawn. The raster is dropped because it still shows the removed
	// stroke.
	internal void Undo()
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			EnsureStrokesLoaded();
			EndStroke();
			vectorMask.RemoveLast();
			StrokeData = null;
			InvalidateRaster();
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// Non-finite points start nothing. The stroke is added to vectorMask immediately, so later
	// AddPoint calls extend a stroke already in the list.
	internal void AddStroke(Vector2 point)
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			if (!IsFinite(point))
			{
				return;
			}
			try
			{
				EnsureStrokesLoaded();
				EndStroke();
				// Runs before the new stroke is added, so any full re-render here covers only
				// earlier strokes, and UpdateMask then paints the new one.
				EnsureRaster();
				currentStroke = new Core.Brush_Core.Stroke(currentBrush);
				currentStroke.UpdateMask(point, rasterMask);
				vectorMask.Add(currentStroke);
			}
			catch (Exception ex)
			{
				EndStroke();
				InvalidateRaster();
				Log.Warning(ex, global::nv.edl(8654));
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// Releases the live stroke's per-stroke mask; the stroke itself stays in vectorMask. With no
	// live stroke it only resets the field.
	internal void EndStroke()
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			currentStroke?.ReleaseMask();
			currentStroke = null;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// True only when both components are finite; NaN or infinity in either rejects the point.
	private static bool IsFinite(Vector2 point)
	{
		if (float.IsFinite(point.X))
		{
			return float.IsFinite(point.Y);
		}
		return global::oa.edr(0) != 0;
	}

	// Blank StrokeData skips parsing but still marks loading done, so a new node starts with an
	// empty stroke list.
	private void EnsureStrokesLoaded()
	{
		if (!strokesLoaded)
		{
			if (!string.IsNullOrWhiteSpace(StrokeData))
			{
				LoadData();
			}
			strokesLoaded = global::oa.edr(1) != 0;
		}
	}

	private void EnsureRaster()
	{
		Map map = rasterMask;
		if ((object)map == null || map.IsDisposed || rasterMask.Resolution != base.context.Resolution)
		{
			RenderAll();
		}
	}

	// A stale map is disposed and replaced with one at the context resolution. The existing map is
	// cleared only when clearExisting asks for it.
	private void CreateMaskIfNeeded(bool clearExisting = false)
	{
		Map map = rasterMask;
		if ((object)map == null || map.IsDisposed || rasterMask.Resolution != base.context.Resolution)
		{
			map = rasterMask;
			if ((object)map != null && !map.IsDisposed)
			{
				rasterMask.Dispose();
			}
			rasterMask = new Map(base.context.Resolution, global::oa.edr(1));
			clearExisting = global::oa.edr(1) != 0;
		}
		if (clearExisting)
		{
			rasterMask.Clear();
		}
	}

	internal void SetBrush(Core.Brush_Core.Stroke.StrokeBrush brush)
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			currentBrush = brush;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// Every value goes through ClampFinite, so NaN or infinity from the UI becomes a fallback
	// instead of reaching the brush; hardness and intensity share one fallback, radius uses its
	// own.
	internal void UpdateBrush(float hardness, float intensity, float radius, BrushMode mode = BrushMode.Absolute)
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			currentBrush.hardness = ClampFinite(hardness, global::oa.edt(2));
			currentBrush.opacity = ClampFinite(intensity, global::oa.edt(2));
			currentBrush.size = ClampFinite(radius, global::oa.edt(241));
			currentBrush.mode = mode;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// Empties the stroke list, raster and serialized data together, so neither a save nor a lazy
	// load can bring old strokes back.
	internal void Clear()
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			EndStroke();
			strokesLoaded = global::oa.edr(1) != 0;
			vectorMask.Clear();
			InvalidateRaster();
			StrokeData = null;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// A raster valid at the current resolution is committed as is. Otherwise strokes are loaded (a
	// parse failure is logged and raised as a node failure) and rendered first.
	internal override void Build()
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			Map map = rasterMask;
			if ((object)map != null && !map.IsDisposed && rasterMask.Resolution == base.context.Resolution)
			{
				CommitMask(rasterMask);
			}
			else
			{
				try
				{
					EnsureStrokesLoaded();
				}
				catch (Exception ex)
				{
					Log.Error(ex, global::nv.edl(9117));
					throw ExHelper.NodeFailed(global::nv.edl(9030));
				}
				EnsureRaster();
				CommitMask(rasterMask);
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// Each stroke is saved as its points plus the first brush in _brushModes, or a default brush
	// when it has none. StrokeData is assigned only after serialization succeeds, so on any error
	// it keeps its previous value and the error is only logged.
	internal override void OnSaving()
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			try
			{
				EnsureStrokesLoaded();
				// Stroke here is the persisted type, distinct from Core.Brush_Core.Stroke.
				List<Stroke> source = Enumerable.ToList(Enumerable.Select(vectorMask.Strokes, delegate(Core.Brush_Core.Stroke vectorStroke)
				{
					List<Core.Brush_Core.Stroke.StrokeBrush> dmk = vectorStroke._brushModes;
					Core.Brush_Core.Stroke.StrokeBrush brush = ((dmk != null && dmk.Count > global::oa.edr(0)) ? vectorStroke._brushModes[global::oa.edr(0)] : new Core.Brush_Core.Stroke.StrokeBrush());
					return new Stroke
					{
						Points = vectorStroke._points?.ToList() ?? new List<Vector2>(),
						Hardness = brush.hardness,
						Intensity = brush.opacity,
						Radius = brush.size,
						Mode = brush.mode
					};
				}));
				StrokeData = JsonConvert.SerializeObject(source) ?? global::nv.edl(8970);
			}
			catch (NullReferenceException ex)
			{
				Log.Error((Exception)ex, global::nv.edl(8983));
			}
			catch (ArgumentOutOfRangeException ex2)
			{
				Log.Error((Exception)ex2, global::nv.edl(8983));
			}
			catch (Exception ex3)
			{
				Log.Error(ex3, global::nv.edl(8983));
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// JSON errors propagate to the caller, and vectorMask is cleared only after parsing succeeds.
	// Null entries are skipped, brush values clamped, undefined modes replaced, and non-finite
	// points dropped. A stroke left with no points is discarded.
	private void LoadData()
	{
		object maskLock = _maskLock;
		bool lockTaken = global::oa.edr(0) != 0;
		try
		{
			Monitor.Enter(maskLock, ref lockTaken);
			if (string.IsNullOrWhiteSpace(StrokeData))
			{
				return;
			}
			List<Stroke> list = JsonConvert.DeserializeObject<List<Stroke>>(StrokeData) ?? new List<Stroke>();
			vectorMask.Clear();
			foreach (Stroke stroke in list)
			{
				if (stroke == null)
				{
					continue;
				}
				Core.Brush_Core.Stroke.StrokeBrush brush = new Core.Brush_Core.Stroke.StrokeBrush
				{
					hardness = ClampFinite(stroke.Hardness, global::oa.edt(2)),
					opacity = ClampFinite(stroke.Intensity, global::oa.edt(2)),
					size = ClampFinite(stroke.Radius, global::oa.edt(241)),
					mode = (Enum.IsDefined<BrushMode>(stroke.Mode) ? stroke.Mode : ((BrushMode)global::oa.edr(0)))
				};
				Core.Brush_Core.Stroke vectorStroke = new Core.Brush_Core.Stroke(brush);
				if (stroke.Points != null)
				{
					foreach (Vector2 point in stroke.Points)
					{
						if (IsFinite(point))
						{
							vectorStroke.Add(point, brush);
						}
					}
				}
				if (vectorStroke._points.Count > global::oa.edr(0))
				{
					vectorMask.Add(vectorStroke);
				}
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(maskLock);
			}
		}
	}

	// The steps run as scatter warp, then softening, then height scaling. The incoming map is only
	// copied, never changed, so rasterMask survives for further incremental painting.
	private void CommitMask(Map map)
	{
		Map warped = null;
		if (Scatter > global::oa.edt(0))
		{
			// Warp size is derived from Scatter, so stronger scatter also changes the warp scale.
			float warpSize = global::__n504534c7c4a83f3e22b2b4d5.__nc1c36de89c6af2480c2beeba(Scatter, global::oa.edt(91), global::oa.edt(241));
			map = warped = Warps.FractalWarp(map, warpSize, Scatter, global::oa.edr(1) != 0, global::oa.edt(0),
				(WarpNoiseType)global::oa.edr(0), global::oa.edt(2), global::oa.edr(7), global::oa.edt(5),
				global::oa.edr(0) != 0, global::oa.edr(1), (IterativeWarpMode)global::oa.edr(1),
				(EdgeBehaviour)global::oa.edr(0), base.Id, null, global::oa.edt(0), global::oa.edt(88), global::oa.edt(106));
		}
		Map result = Soften > global::oa.edt(0)
			? global::__n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(map.Copy(), Soften)
			: map.Copy();
		// The warped map was only needed as the source of the copy above, so it is released here.
		warped?.Dispose();
		// Heights are rescaled only when Height is below its upper bound; at the bound the
		// softened copy is committed unchanged.
		if (Height < global::oa.edt(5))
		{
			result = global::__n1a2c3890809be7ac33e95ffc.__ncff557f06abf793b715fb7e7(result, global::oa.edt(0), Height);
		}
		Commit(result, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
	}

	// Owns its raster and disposes it in Dispose. Holds at most one active stroke; calling Begin
	// while one is active throws. Complete returns the stroke for CommitPreviewStroke.
	internal sealed class PreviewSession : IDisposable
	{
		private readonly Map _raster;

		private Core.Brush_Core.Stroke activeStroke;

		internal Map Raster => _raster;

		internal PreviewSession(Map raster)
		{
			_raster = raster;
		}

		internal void Begin(Vector2 point, Core.Brush_Core.Stroke.StrokeBrush brush)
		{
			if (activeStroke != null)
			{
				throw new InvalidOperationException(global::nv.edl(9309));
			}
			activeStroke = new Core.Brush_Core.Stroke(brush);
			activeStroke.UpdateMask(point, Raster);
		}

		internal void AddPoint(Vector2 point)
		{
			// Points arriving before Begin or after Complete are ignored.
			activeStroke?.UpdateMask(point, Raster);
		}

		/// <summary>
		/// Releases the stroke's mask and clears the active slot; returns null when no stroke was
		/// active.
		/// </summary>
		internal Core.Brush_Core.Stroke Complete()
		{
			Core.Brush_Core.Stroke stroke = activeStroke;
			activeStroke = null;
			stroke?.ReleaseMask();
			return stroke;
		}

		public void Dispose()
		{
			Complete();
			if (!Raster.IsDisposed)
			{
				Raster.Dispose();
			}
		}
	}
}
