/*
 * Draws outlines of construction placements over a view without taking input, in one of three
 * modes: footprint rectangles, contours of each placement's composition mask, or contribution
 * boundaries for the whole node. Mask contours are built lazily during rendering and cached per
 * placement id under a key of the inputs that shape them. Contribution geometries are rebuilt on a
 * dispatcher timer that committed refreshes restart. Changing Mode drops both caches, and
 * rendering draws the selected placement last so it sits on top.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Fx.GodMode;

namespace DalsaTec.Gaea.Editors.GodMode;

internal sealed class ConstructionBoundaryOverlay : FrameworkElement
{
	private readonly ConstructionLayer _layer;
	private readonly DispatcherTimer _refresh;
	private ConstructionBoundaryMode _mode;
	/// <summary>
	/// Cap passed to Limit when choosing the grid a mask is built and contoured on.
	/// </summary>
	private const int MaskResolution = 256;

	private const int ContributionResolution = 512;

	private const float ContributionThreshold = .001f;

	/// <summary>
	/// Per-placement contour cache; OnRender prunes ids no longer in the node, and committed Mask
	/// refreshes evict entries built from a source map.
	/// </summary>
	private readonly Dictionary<Guid, MaskEntry> _masks = [];

	/// <summary>
	/// Drawn through a matrix scaling by ActualWidth and ActualHeight, so these geometries live in
	/// unit space; each timer tick replaces the whole dictionary.
	/// </summary>
	private Dictionary<Guid, Geometry> _contributions = [];

	private static readonly Geometry UnitRectangle = CreateRectangle();

	public ConstructionBoundaryOverlay(ConstructionLayer layer)
	{
		_layer = layer;
		IsHitTestVisible = false;
		Focusable = false;
		// Debounce: each committed refresh restarts this timer, so contributions are rebuilt only
		// after 150 ms with no further commit.
		_refresh = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(150) };
		_refresh.Tick += RefreshTick;
		Loaded += (_, _) => Refresh(true);
		Unloaded += (_, _) =>
		{
			_refresh.Stop();
			_masks.Clear();
			_contributions.Clear();
		};
	}

	public ConstructionBoundaryMode Mode
	{
		get => _mode;
		set
		{
			// Setting the same mode returns early so the caches survive.
			if (_mode == value) return;
			_mode = value;
			_refresh.Stop();
			_masks.Clear();
			_contributions.Clear();
			InvalidateVisual();
			Refresh(true);
		}
	}

	public void Refresh(bool committed = false)
	{
		if (_mode == ConstructionBoundaryMode.None) return;
		// Threshold masks carry their source map in the key, so they are rebuilt from the map on
		// the next render; masks without a threshold depend only on key values and stay cached.
		if (committed && _mode == ConstructionBoundaryMode.Mask)
		{
			foreach (var id in _masks.Where(pair => (pair.Value.Key.Source is not null)).Select(pair => pair.Key).ToArray())
				_masks.Remove(id);
		}
		InvalidateVisual();
		// No rebuild is scheduled while the layer is interacting.
		if (_mode == ConstructionBoundaryMode.Contribution && committed && IsLoaded && !_layer.IsInteracting)
		{
			_refresh.Stop();
			_refresh.Start();
		}
	}

	private void RefreshTick(object sender, EventArgs e)
	{
		// Stopping makes the timer one-shot; the conditions are checked again because mode or
		// interaction may have changed during the wait.
		_refresh.Stop();
		if (_mode != ConstructionBoundaryMode.Contribution || !IsLoaded || _layer.IsInteracting) return;
		try
		{
			_contributions = ConstructionBoundaryGenerator.BuildContributions(_layer.Node, ContributionResolution, ContributionThreshold);
		}
		catch (Exception ex)
		{
			// With no geometries left, Contribution mode draws nothing instead of outlines from an
			// earlier build.
			_contributions.Clear();
			ex.LogError("Construction contribution boundary generation failed.");
		}
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		if (_mode == ConstructionBoundaryMode.None || _layer.Node is not { } node || ActualWidth <= 0 || ActualHeight <= 0)
			return;
		try
		{
			// Contribution mode needs no foundation; the null passed on is only dereferenced on
			// the non-contribution path of DrawPlacement.
			var foundation = _mode == ConstructionBoundaryMode.Contribution ? null : node.In.GetMap();
			if (_mode != ConstructionBoundaryMode.Contribution && !ConstructionBoundaryGenerator.Valid(foundation)) return;

			var liveIds = node.Placements.Select(p => p.Id).ToHashSet();
			foreach (var id in _masks.Keys.Where(id => !liveIds.Contains(id)).ToArray())
				_masks.Remove(id);

			dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
			try
			{
				// Unselected placements first; the selected one is drawn afterwards so it lies on
				// top.
				foreach (var placement in node.Placements.Where(p => p.IsVisible && p.Id != _layer.SelectedPlacementId))
					DrawPlacement(dc, placement, foundation!, false);
				if (_layer.SelectedPlacement is { IsVisible: true } selected)
					DrawPlacement(dc, selected, foundation!, true);
			}
			finally
			{
				dc.Pop();
			}
		}
		catch (Exception ex)
		{
			ex.LogError("Construction boundary rendering failed.");
		}
	}

	private void DrawPlacement(DrawingContext dc, ConstructionPlacement p, Map? foundation, bool selected)
	{
		var color = MarkColors.Random(p.Color - 1);
		var foregroundBrush = WPF.ToSolidColorBrush(color);
		if (foregroundBrush is null) return;
		var brush = foregroundBrush.Clone();
		// Selected outlines are near opaque, solid and 3.5 wide; others are faint, dashed and 2
		// wide.
		brush.Opacity = selected ? .95 : .38;
		var pen = new Pen(brush, selected ? 3.5 : 2)
		{
			DashStyle = selected ? DashStyles.Solid : DashStyles.Dash,
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round,
			DashCap = PenLineCap.Round,
			LineJoin = PenLineJoin.Round
		};
		pen.Freeze();
		if (_mode == ConstructionBoundaryMode.Contribution)
		{
			if (_contributions.TryGetValue(p.Id, out var geometry))
				Draw(dc, geometry, new Matrix(ActualWidth, 0, 0, ActualHeight, 0, 0), pen);
			return;
		}

		var source = _layer.Node.GetSourceMap(p.SourceIndex);
		if (!ConstructionBoundaryGenerator.Valid(source)) return;
		var matrix = PlacementMatrix(p.Transform, source.Resolution, foundation!.Resolution);
		// Footprint mode, or a mask that gates nothing with no threshold, draws the transformed
		// unit square.
		if (_mode == ConstructionBoundaryMode.Footprint || (p.Composition.Mask == TerrainBlendMask.None && !p.Composition.UseThreshold))
		{
			// Footprint, or a Mask placement whose composition gates nothing: the shape IS the footprint.
			// Threshold alone (Mask None) is a real mask - it goes through the composition path below.
			Draw(dc, UnitRectangle, matrix, pen);
			return;
		}

		var resolution = ConstructionBoundaryGenerator.Limit(source.Resolution, MaskResolution);
		var composition = p.Composition;
		// Threshold fields are zeroed when UseThreshold is off, so editing them does not
		// invalidate a mask that ignores them.
		var key = new MaskKey(resolution, composition.Mask, composition.MaskBias,
			composition.UseThreshold ? source : null,
			composition.UseThreshold ? composition.Threshold : 0f,
			composition.UseThreshold ? composition.ThresholdFeather : 0f,
			composition.UseThreshold && composition.InvertMask);
		if (!_masks.TryGetValue(p.Id, out var cached) || cached.Key != key || cached.Key.Source != key.Source)
		{
			// The source is resized down to the capped resolution before thresholding; both
			// temporaries are disposed once contoured.
			using var thresholdSource = composition.UseThreshold && source.Resolution != resolution
				? ConstructionBoundaryGenerator.Resize(source, resolution) : null;
			using var mask = composition.UseThreshold
				? ConstructionCompositor.CreateMask(thresholdSource ?? source, composition)
				: ConstructionCompositor.CreateMask(resolution, composition);
			// The outer contour traces where the mask rises above 0.05, the inner one where it
			// reaches 0.5; the inner is later drawn as a thin dotted line.
			cached = new MaskEntry(key,
				ConstructionBoundaryGenerator.Contour(mask, .05F),
				ConstructionBoundaryGenerator.Contour(mask, .5F));
			_masks[p.Id] = cached;
		}
		Draw(dc, cached.Outer, matrix, pen);
		var innerPen = pen.Clone();
		innerPen.Thickness = 0.75;
		innerPen.DashStyle = DashStyles.Dot;
		innerPen.Freeze();
		Draw(dc, cached.Inner, matrix, innerPen);
	}

	/// <summary>
	/// Maps the unit square onto the placement's rotated, scaled rectangle in element pixels. For
	/// example, with rotation 0, scale 1, source 256 wide, destination 512 and ActualWidth 1024, a
	/// = 256·2 = 512 px and the x offset = center.X·1024 − 256, centring the square on center.
	/// </summary>
	private Matrix PlacementMatrix(ConstructionTransform t, Resolution source, Resolution destination)
	{
		var scale = ConstructionCompositor.GetSignedScale(t);
		var center = ConstructionCompositor.GetCenterPosition(t, scale.X, scale.Y, source, destination);
		var radians = (t.Rotation % 360F) * Math.PI / 180.0;
		var c = Math.Cos(radians); var s = Math.Sin(radians);
		var localX = source.X * scale.X; var localY = source.Y * scale.Y;
		var resX = ActualWidth / destination.X; var resY = ActualHeight / destination.Y;
		var a = localX * c * resX; var b = localX * s * resY;
		var cx = -localY * s * resX; var d = localY * c * resY;
		return new Matrix(a, b, cx, d, center.X * ActualWidth - .5 * (a + cx), center.Y * ActualHeight - .5 * (b + d));
	}

	private static void Draw(DrawingContext dc, Geometry geometry, Matrix matrix, Pen pen)
	{
		// Geometries are cloned before a transform is set, so cached and frozen shapes are never
		// modified.
		if (geometry is null || geometry.IsEmpty()) return;
		var draw = geometry.Clone();
		draw.Transform = new MatrixTransform(matrix);
		dc.DrawGeometry(null, pen, draw);
	}

	private static Geometry CreateRectangle()
	{
		var geometry = new RectangleGeometry(new Rect(0, 0, 1, 1));
		geometry.Freeze();
		return geometry;
	}

	private readonly record struct MaskKey(Resolution Resolution, TerrainBlendMask Mask, float Bias,
		Map? Source, float Threshold, float Feather, bool Invert);

	private sealed record MaskEntry(MaskKey Key, Geometry Outer, Geometry Inner);
}
