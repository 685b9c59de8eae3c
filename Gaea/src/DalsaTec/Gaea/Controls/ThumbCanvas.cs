/*
 * Edits a colour gradient as a row of draggable stops and renders it into a 256×1 RGB bitmap that
 * fills the canvas background. Each thumb holds a position and a colour; the stops inside [0,1],
 * sorted by position, form `_gradientData`, and three cubic polylines (one per channel, driven by
 * X, Y and Z against W) are rebuilt from it on every render. Mouse, drag and key handlers change
 * the thumbs and then call `RequestRedraw`, which queues one render pass per dispatcher cycle and
 * raises `Updated` afterwards when any of the requests asked for it. Clicking the empty canvas
 * samples the splines from the last render, so new stops take the colour already shown at that
 * spot.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;
using Color = DalsaTec.Gaea.Engine.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace DalsaTec.Gaea.Controls;

internal sealed class ThumbCanvas : Canvas
{
	private const double ThumbSize = 10.0;
	/// <summary>
	/// Thumbs may be dragged 5% past either end; a thumb outside [0,1] is left out of the gradient
	/// and is removed or snapped back when the mouse is released.
	/// </summary>
	private const double MinimumPosition = -0.05;
	private const double MaximumPosition = 1.05;
	private const int GradientResolution = 256;
	private const int GradientChannels = 3;
	/// <summary>
	/// One row of Rgb24 pixels: 256 × 3 = 768 bytes.
	/// </summary>
	private const int GradientStride = GradientResolution * GradientChannels;
	private readonly List<ColorThumb> _thumbs;
	private readonly List<Float4> _gradientData;
	private readonly List<Polyline1DIrregular> _gradient;
	private readonly byte[] _gradientPixels;
	private readonly Rectangle _currentPosition;
	private ColorThumb? _selectedThumb;
	private WriteableBitmap? _bitmap;
	/// <summary>
	/// Set while a render is queued on the dispatcher, so that further requests don't queue
	/// another.
	/// </summary>
	private bool _redrawPending;
	/// <summary>
	/// Collects whether any request since the last render asked for `Updated` to be raised.
	/// </summary>
	private bool _updatedPending;

	public delegate void SelectionChangedHandler(object sender, ColorThumb thumb);

	public delegate void UpdatedHandler(object sender);
	
	public event UpdatedHandler? Updated;
	public event SelectionChangedHandler? SelectionChanged;
	public ThumbCanvas()
	{
		_thumbs = new List<ColorThumb>();
		_gradientData = new List<Float4>();

		const int channels = GradientChannels;
		// The list is sized through `CollectionsMarshal` and filled through its span, giving
		// exactly three polylines for the three colour channels.
		var spans = new List<Polyline1DIrregular>(channels);
		CollectionsMarshal.SetCount(spans, channels);
		var spanArray = CollectionsMarshal.AsSpan(spans);
		for (var channel = 0; channel < channels; ++channel)
			spanArray[channel] = new Polyline1DIrregular(PolylineInterpolationMethod.Hermite);

		_gradient = spans;
		_gradientPixels = new byte[GradientStride];

		Background = Brushes.Transparent;
		_currentPosition = CreatePositionIndicator();
		Children.Add(_currentPosition);

		Loaded += ThumbCanvas_Loaded;
		SizeChanged += ThumbCanvas_SizeChanged;
	}

	private void ThumbCanvas_Loaded(object sender, RoutedEventArgs e)
	{
		EnsureRenderResources();
		UpdateAllThumbPositions();
		RequestRedraw();
	}

	private void ThumbCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		UpdateAllThumbPositions();
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		// Only clicks on the bare canvas add a stop; clicks that start on a thumb have another
		// `OriginalSource`. At least two stops are needed because the splines sampled below are
		// built only when two or more stops were present at the last render.
		if (!ReferenceEquals(e.OriginalSource, this) ||
		    ActualWidth <= 0 ||
		    _gradientData.Count < 2)
		{
			base.OnMouseLeftButtonUp(e);
			return;
		}

		// Example: a click at x = 150 on a 300-pixel-wide canvas gives position 0.5, and the new
		// stop takes the gradient's colour at 0.5.
		var position = Math.Clamp(e.GetPosition(this).X / ActualWidth, 0d, 1d);
		var thumb = AddThumb(SampleGradient(position), position);
		SelectThumb(thumb);
		RequestRedraw(true);
		base.OnMouseLeftButtonUp(e);
	}
	
	public void Clear()
	{
		// Handlers are removed before the thumbs are dropped so the removed thumbs no longer call
		// into this canvas.
		foreach (var thumb in _thumbs)
		{
			DetachThumbEvents(thumb);
		}

		// Clearing `Children` also removes the position indicator, so it is added back hidden. The
		// bitmap and the splines are not reset here.
		Children.Clear();
		_thumbs.Clear();
		_gradientData.Clear();
		_selectedThumb = null;
		_currentPosition.Height = ActualHeight;
		_currentPosition.Visibility = Visibility.Collapsed;
		Children.Add(_currentPosition);
	}

	private static Rectangle CreatePositionIndicator()
	{
		return new Rectangle
		       {
			       Stroke = Brushes.Black,
			       StrokeThickness = 1.0,
			       Width = 1.0,
			       Opacity = 0.5,
			       IsHitTestVisible = false
		       };
	}

	private ColorThumb AddThumb(Color color, double position)
	{
		var thumb = new ColorThumb
		            {
			            Position = position,
			            ColorFx = color,
			            Height = ThumbSize,
			            Width = ThumbSize,
			            Background = CreateBrush(color.ToWPFColor())
		            };

		thumb.DragDelta += Ct_DragDelta;
		thumb.PreviewMouseLeftButtonDown += Ct_PreviewMouseLeftButtonDown;
		thumb.PreviewMouseLeftButtonUp += Ct_PreviewMouseLeftButtonUp;
		thumb.PreviewKeyUp += Ct_PreviewKeyUp;
		_thumbs.Add(thumb);
		Children.Add(thumb);
		// Places the new thumb and clamps its position into the extended drag range.
		UpdateThumbPosition(thumb);
		return thumb;
	}

	private static SolidColorBrush CreateBrush(System.Windows.Media.Color color)
	{
		var brush = new SolidColorBrush(color);
		// Frozen brushes can't be changed afterwards, so a colour change always assigns a new
		// brush.
		brush.Freeze();
		return brush;
	}

	private void DetachThumbEvents(ColorThumb thumb)
	{
		thumb.DragDelta -= Ct_DragDelta;
		thumb.PreviewMouseLeftButtonDown -= Ct_PreviewMouseLeftButtonDown;
		thumb.PreviewMouseLeftButtonUp -= Ct_PreviewMouseLeftButtonUp;
		thumb.PreviewKeyUp -= Ct_PreviewKeyUp;
	}

	private void Ct_PreviewKeyUp(object sender, KeyEventArgs e)
	{
		if (sender is not ColorThumb thumb)
			return;

		// Repeated key-ups are swallowed so each key press moves the thumb only once.
		if (e.IsRepeat)
		{
			e.Handled = true;
			return;
		}

		switch (e.Key)
		{
			case Key.Left:
				// Keyboard moves are clamped to [0,1], so the arrow keys can never push a stop off
				// the gradient. Each press moves it 1% of the width.
				thumb.Position = Math.Clamp(thumb.Position - 0.01, 0d, 1d);
				UpdateThumbPosition(thumb);
				RequestRedraw(true);
				e.Handled = true;
				break;
			case Key.Right:
				thumb.Position = Math.Clamp(thumb.Position + 0.01, 0d, 1d);
				UpdateThumbPosition(thumb);
				RequestRedraw(true);
				e.Handled = true;
				break;
			case Key.Delete:
				// At least two stops are always kept; Delete is still marked handled when nothing
				// is removed.
				if (_thumbs.Count > 2)
					RemoveThumb(thumb);
				e.Handled = true;
				break;
		}
	}

	private void Ct_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (sender is not ColorThumb thumb)
			return;

		var position = thumb.Position;
		// A release inside [0,1] keeps the thumb. Outside, the thumb is removed, unless only two
		// remain, in which case it is pulled back to the nearest end (for example −0.03 becomes
		// 0).
		if (position >= 0 && position <= 1)
			return;

		if (_thumbs.Count > 2)
		{
			RemoveThumb(thumb);
		}
		else
		{
			thumb.Position = Math.Clamp(thumb.Position, 0d, 1d);
			UpdateThumbPosition(thumb);
			RequestRedraw(true);
		}
	}

	private void RemoveThumb(ColorThumb thumb)
	{
		DetachThumbEvents(thumb);
		_thumbs.Remove(thumb);
		Children.Remove(thumb);
		if (ReferenceEquals(_selectedThumb, thumb))
			_selectedThumb = null;
		// Hides the indicator when the removed thumb was the selected one.
		UpdatePositionVisual();
		RequestRedraw(true);
	}

	private void Ct_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (sender is ColorThumb thumb)
			SelectThumb(thumb);
	}

	private void Ct_DragDelta(object sender, DragDeltaEventArgs e)
	{
		if (sender is not ColorThumb thumb || ActualWidth <= 0)
			return;

		if (!ReferenceEquals(_selectedThumb, thumb))
			SelectThumb(thumb);

		// The pixel change is turned into a fraction of the width: 30 px on a 300-pixel canvas
		// moves the thumb by 0.1.
		thumb.Position += e.HorizontalChange / ActualWidth;
		thumb.Position = Math.Clamp(thumb.Position, MinimumPosition, MaximumPosition);
		UpdateThumbPosition(thumb);
		var position = thumb.Position;
		// While the thumb is outside [0,1] the preview is redrawn without it, but no `Updated` is
		// requested for that step.
		RequestRedraw(position >= 0 && position <= 1);
	}
	
	private void UpdateAllThumbPositions()
	{
		foreach (var thumb in _thumbs)
			UpdateThumbPosition(thumb);
		
		UpdatePositionVisual();
	}

	private void UpdateThumbPosition(ColorThumb thumb)
	{
		thumb.Position = Math.Clamp(thumb.Position, MinimumPosition, MaximumPosition);

		// Thumbs sit below the canvas's visible area, shifted left by
		// half the thumb size so their centre lines up with their position.
		thumb.SetCanvasPosition(
			-ThumbSize / 2 +
			thumb.Position * ActualWidth,
			ActualHeight + ThumbSize / 2);

		// The tag is "Delete" exactly while the thumb lies outside [0,1], which is when releasing
		// it will remove it.
		thumb.Tag = thumb.Position is > 1 or < 0 ? "Delete" : string.Empty;

		if (ReferenceEquals(_selectedThumb, thumb))
			UpdatePositionVisual();
	}

	private void SelectThumb(ColorThumb thumb)
	{
		if (ReferenceEquals(_selectedThumb, thumb))
			return;

		if (_selectedThumb != null)
			_selectedThumb.IsSelected = false;

		_selectedThumb = thumb;
		_selectedThumb.IsSelected = true;
		SelectionChanged?.Invoke(this, thumb);

		// Focus goes to the thumb so that its `PreviewKeyUp` receives the arrow keys and Delete.
		Keyboard.Focus(thumb);
		UpdatePositionVisual();
	}

	private void UpdatePositionVisual()
	{
		if (_selectedThumb == null ||
		    _selectedThumb.Position is > 1 or < 0)
		{
			_currentPosition.Visibility = Visibility.Collapsed;
			return;
		}

		_currentPosition.Visibility = Visibility.Visible;
		_currentPosition.Height = ActualHeight;
		// The 1-pixel line is shifted by half a pixel so that it is centred on the stop's
		// position.
		_currentPosition.SetCanvasPosition(_selectedThumb.Position * ActualWidth - 0.5, 0);

		// The line is drawn in a grey opposite to the stop's average brightness: a white stop (1,
		// 1, 1) gives 0, a black line; a black stop gives a white line.
		var contrast = 1.0f - (_selectedThumb.ColorFx.R + _selectedThumb.ColorFx.G + _selectedThumb.ColorFx.B) / 3.0f;
		_currentPosition.Stroke = CreateBrush(System.Windows.Media.Color.FromScRgb(1, contrast, contrast, contrast));
	}

	public List<Float4> GetColors()
	{
		// Throws when called from a thread other than the one that owns the control.
		VerifyAccess();

		var output = new List<Float4>(_thumbs.Count);

		foreach (var thumb in _thumbs)
		{
			var position = thumb.Position;
			// Uses the same filter and order as `RebuildGradientData`, but reads the thumbs
			// directly, so a change still waiting to be rendered is included.
			if (position >= 0 && position <= 1)
				output.Add(thumb.ToFloat4());
		}

		output.Sort((a, b) => a.W.CompareTo(b.W));
		return output;
	}
	
	public void UpdateSelectedColor(System.Windows.Media.Color color)
	{
		if (_selectedThumb == null)
			return;

		_selectedThumb.ColorFx = color.ToColor();
		_selectedThumb.Background = CreateBrush(color);
		UpdatePositionVisual();

		RequestRedraw(true);
	}

	internal void Redraw()
	{
		RequestRedraw();
	}

	private void RequestRedraw(bool raiseUpdated = false)
	{
		_updatedPending |= raiseUpdated;
		if (_redrawPending)
			return;

		_redrawPending = true;
		// Render priority lets several changes made within one input event share a single rebuild.
		Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RenderGradient));
	}

	private void RenderGradient()
	{
		// Cleared first so that a request made while this pass runs queues a new one.
		_redrawPending = false;
		RebuildGradientData();

		// With fewer than two stops the bitmap isn't rewritten and keeps its previous image, but
		// `Updated` is still raised when it was requested.
		if (_gradientData.Count >= 2)
		{
			EnsureRenderResources();
			RebuildSplines();
			RenderGradientPixels();
			_bitmap!.WritePixels(
				new Int32Rect(0, 0, GradientResolution, 1),
				_gradientPixels,
				GradientStride,
				0);
		}

		if (_updatedPending)
		{
			_updatedPending = false;
			Updated?.Invoke(this);
		}
	}

	private void RebuildGradientData()
	{
		_gradientData.Clear();
		foreach (var thumb in _thumbs)
		{
			var position = thumb.Position;
			if (position >= 0 && position <= 1)
				_gradientData.Add(thumb.ToFloat4());
		}

		_gradientData.Sort((a, b) => a.W.CompareTo(b.W));
	}

	private void RebuildSplines()
	{
		_gradient[0].RebuildFromUnsortedData(_gradientData, item => item.W, item => item.X);
		_gradient[1].RebuildFromUnsortedData(_gradientData, item => item.W, item => item.Y);
		_gradient[2].RebuildFromUnsortedData(_gradientData, item => item.W, item => item.Z);
	}

	private void RenderGradientPixels()
	{
		for (var index = 0; index < GradientResolution; ++index)
		{
			// Dividing by 255 makes the first pixel sample 0 and the last sample 1; pixel 128
			// samples about 0.502.
			var position = (float)index / (GradientResolution - 1);
			var offset = index * GradientChannels;
			_gradientPixels[offset] = ToByte(_gradient[0].Interpolate(position));
			_gradientPixels[offset + 1] = ToByte(_gradient[1].Interpolate(position));
			_gradientPixels[offset + 2] = ToByte(_gradient[2].Interpolate(position));
		}
	}

	private Color SampleGradient(double position)
	{
		// Reads the splines as last rebuilt by `RenderGradient`, not the current thumbs.
		var color = (float)Math.Clamp(position, 0d, 1d);
		return new Color(
			_gradient[0].Interpolate(color),
			_gradient[1].Interpolate(color),
			_gradient[2].Interpolate(color));
	}

	private static byte ToByte(float value)
	{
		// Rounds to the nearest byte: 0.5 gives 127.5 + 0.5 = 128.
		return (byte)(Math.Clamp(value, 0.0f, 1.0f) * 255.0f + 0.5f);
	}

	private void EnsureRenderResources()
	{
		if (_bitmap != null)
			return;

		// Created once, on load or on the first render, and stretched across the whole canvas as
		// its background, replacing the transparent one.
		_bitmap = new WriteableBitmap(GradientResolution, 1, 96, 96, PixelFormats.Rgb24, null);
		Background = new ImageBrush(_bitmap) { Stretch = Stretch.Fill };
	}
	
	

	public void PopulateThumbs(IEnumerable<Float4> thumbs)
	{
		ArgumentNullException.ThrowIfNull(thumbs);
		VerifyAccess();
		// Loading replaces all thumbs and clears the selection, so the indicator ends up hidden.
		Clear();

		_gradientData.Clear();
		_gradientData.AddRange(thumbs);
		_gradientData.Sort((a, b) => a.W.CompareTo(b.W));

		foreach (var thumb in _gradientData)
		{
			// W is used as the stop's position; the stop's colour is built from the same `Float4`.
			AddThumb(new Color(thumb), thumb.W);
		}

		UpdatePositionVisual();
		// Loading redraws without requesting `Updated`.
		RequestRedraw();
	}
}
