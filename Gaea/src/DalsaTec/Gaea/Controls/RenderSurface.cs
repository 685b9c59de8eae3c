/*
 * Shows terrain render output in an Image by writing raw pixel bytes into a reused
 * WriteableBitmap. Mode picks the event that triggers drawing. UpdateBuildSubscription attaches
 * BuildOrchestrator.NodeFinished for SelectedNode or B.RenderCompleted for LastRender, and only
 * while loaded. The handlers post redraws to the dispatcher at Render priority. Redraw fetches
 * bytes and passes them through DrawFromBytes, EnsureBitmap and WritePixels. IsPreviewOverride
 * makes Redraw return until a render arrives while AwaitingFinalRender is set.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls;

internal sealed class RenderSurface : Image {
	/// <summary>
	/// True while a redraw is posted but not yet run, so QueueRedraw can fold a burst of events
	/// into one draw.
	/// </summary>
	private bool _redrawPending;
	private RenderSurfaceMode _mode;

	public WriteableBitmap? Bitmap { get; private set; }
	public WriteableBitmap? Overlay { get; set; }
	public bool IsDrawing { get; set; } = true;
	public RenderSurfaceMode Mode {
		get => _mode;
		set {
			// An unchanged mode returns early and keeps the current subscription. Before Loaded,
			// no redraw is queued here because OnLoaded queues one.
			if (_mode == value)
				return;

			_mode = value;
			UpdateBuildSubscription();

			if (IsLoaded && value != RenderSurfaceMode.None)
				QueueRedraw();
		}
	}

	public int Node { get; set; }
	public string Port { get; set; } = string.Empty;
	public bool IsPreviewOverride { get; set; }
	public bool AwaitingFinalRender { get; set; } = false;

	public RenderSurface() {
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
	}

	private void OnLoaded(object sender, RoutedEventArgs e) {
		UpdateBuildSubscription();

		if (Mode != RenderSurfaceMode.None)
			QueueRedraw();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e) {
		// Detaching here stops the event sources from calling into a surface that is off screen.
		// Dropping the preview override lets the surface redraw normally once it is loaded again.
		BuildOrchestrator.NodeFinished -= Build_BuildFinished;
		B.RenderCompleted -= B_RenderCompleted;
		IsPreviewOverride = false;
	}

	private void UpdateBuildSubscription() {
		// Both handlers are removed first, so repeated calls never stack duplicate subscriptions.
		// Removing a handler that is not attached has no effect.
		B.RenderCompleted -= B_RenderCompleted;
		BuildOrchestrator.NodeFinished -= Build_BuildFinished;

		if (!IsLoaded)
			return;

		if (Mode == RenderSurfaceMode.SelectedNode)
			BuildOrchestrator.NodeFinished += Build_BuildFinished;

		if (Mode == RenderSurfaceMode.LastRender)
			B.RenderCompleted += B_RenderCompleted;
	}

	private void B_RenderCompleted((Map map, PoolArray<byte> bytes) output, Node node) {
		// When a preview override is active, only a render arriving while AwaitingFinalRender is
		// set gets through. It clears both flags, because Redraw returns early while the override
		// is on.
		if (Mode == RenderSurfaceMode.SelectedNode && node.Id != Node)
			return;
		if (!IsDrawing)
			return;
		Dispatcher.BeginInvoke(DispatcherPriority.Render, () => {
			if (IsPreviewOverride) {
				if (!AwaitingFinalRender)
					return;

				AwaitingFinalRender = false;
				IsPreviewOverride = false;
			}

			Redraw();
		});
	}

	private void Build_BuildFinished(Node node, BuildResult result, BuildContext buildContext) {
		if (!IsDrawing)
			return;

		if (Mode == RenderSurfaceMode.SelectedNode && node.Id != Node)
			return;

		QueueRedraw();
	}

	private void QueueRedraw() {
		Log.Verbose("Queue draw");
		// For example, three events before the dispatcher runs post one draw: the first sets the
		// flag and the other two return. The flag is cleared before drawing, so an event during
		// the draw queues another.
		if (_redrawPending)
			return;

		_redrawPending = true;
		Dispatcher.BeginInvoke(DispatcherPriority.Render, () => {
			_redrawPending = false;
			Redraw();
		});
	}

	public void Redraw() {
		if (!IsDrawing || IsPreviewOverride)
			return;
		Log.Verbose("Draw");
		switch (Mode) {
			case RenderSurfaceMode.SelectedNode:
				// Returns without drawing when there is no terrain or no node with the stored id.
				// Port is passed to FindInputPort to choose which render is fetched.
				if (ProjectSession.Terrain?.Nodes.TryGetValue(Node, out Node? selected) != true || selected is null)
					return;
				(Map map, PoolArray<byte> bytes) = B.Current.GetRender(selected, selected.FindInputPort(Port));
				DrawFromBytes(bytes, map.Resolution);
				break;

			case RenderSurfaceMode.LastRender:
				if (LastRender.Bytes is null)
					return;
				// As for the selected node, the channel count follows from the byte count.
				DrawFromBytes(LastRender.Bytes, LastRender.Width, LastRender.Height);
				break;
		}
	}

	public void DrawMap(Map map) {
		if (!IsDrawing || map is null)
			return;

		// The channel count comes from the map rather than from the byte length. The using
		// disposes the pooled buffer, and any failure is logged instead of thrown.
		try {
			int width = map.Resolution.X;
			int height = map.Resolution.Y;
			int channels = map.NumberOfChannels;

			EnsureBitmap(width, height, channels);

			using PoolArray<byte> bytes = map.ToPoolArray();
			WritePixels(bytes.Data, width, height, channels);
		}
		catch (Exception ex) {
			ex.Log("Map redraw failed.");
		}
	}

	public void DrawFromBytes(PoolArray<byte> pixels, Resolution res) {
		DrawFromBytes(pixels, res.X, res.Y);
	}

	public void DrawFromBytes(PoolArray<byte> pixels, int width, int height) {
		if (!IsDrawing || pixels is null || width <= 0 || height <= 0)
			return;

		try {
			// Renders come as 1, 3 or 4 bytes per pixel, so the count is read from the buffer.
			int channels = pixels.Length / (width * height);
			EnsureBitmap(width, height, channels);
			WritePixels(pixels.Data, width, height, channels);
		}
		catch (Exception ex) {
			ex.Log("Last render redraw failed.");
		}
	}

	/// <summary>
	/// A new bitmap is allocated only when the size or format changes, so steady frames reuse one
	/// bitmap. A new bitmap also becomes Source, and an unknown channel count throws to the
	/// caller's catch.
	/// </summary>
	private void EnsureBitmap(int width, int height, int channels) {
		var format = channels switch {
			1 => PixelFormats.Gray8,
			3 => PixelFormats.Rgb24,
			4 => PixelFormats.Bgra32,
			_ => throw new NotSupportedException($"Unsupported channel count: {channels}")
		};

		if (Bitmap is not null &&
			Bitmap.PixelWidth == width &&
			Bitmap.PixelHeight == height &&
			Bitmap.Format == format)
			return;

		Bitmap = new WriteableBitmap(width, height, 96, 96, format, null);
		Source = Bitmap;
	}

	private void WritePixels(byte[] pixels, int width, int height, int channels) {
		if (pixels is null)
			return;

		// Rows are tightly packed. For example, 100 px at 4 channels gives a 400-byte stride and
		// 400×height bytes expected.
		int stride = width * channels;
		int expected = stride * height;

		if (pixels.Length < expected)
			return; // incomplete — skip frame

		// Bitmap is set here because both callers run EnsureBitmap first.
		Bitmap!.WritePixels(
			new Int32Rect(0, 0, width, height),
			pixels,
			stride,
			0
		);
	}

	public void Clear() {
		// With Bitmap null, the next draw's EnsureBitmap allocates a fresh bitmap and sets Source
		// again.
		Bitmap = null;
		Source = null;
	}
}
