/*
 * The pieces the expanded colour picker is built from: its formats and surface modes, the saved
 * preferences (pinned and recent colours), the hue/saturation/value surface and the one-component
 * track. Both controls report a drag as Started, a change per move, and Completed or Cancelled.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalsaTec.Gaea.Controls.ExpandedPicker
{
	/// <summary>Text formats for a colour's components.</summary>
	public enum ColorFormat { HEX, RGB8, RGBFloat, HSV, HSL, LAB }

	/// <summary>Surface shapes; the values index the picker's mode buttons, 0 to 3.</summary>
	public enum PickerMode { Square, Triangle, SquareHueRing, TriangleHueRing }

	/// <summary>The picker's saved choices; every change raises PropertyChanged, which saves them.</summary>
	public sealed class PickerPreferences : INotifyPropertyChanged
	{
		const int RecentCount = 16;
		PickerMode mode;
		ColorFormat format = ColorFormat.HEX;
		bool compact, showDetails;

		public static PickerPreferences Shared => ExpandedPickerSettings.Shared;

		public event PropertyChangedEventHandler? PropertyChanged;

		public PickerMode Mode { get => mode; set => Set(ref mode, value); }
		public ColorFormat Format { get => format; set => Set(ref format, value); }
		public bool Compact { get => compact; set => Set(ref compact, value); }
		public bool ShowDetails { get => showDetails; set => Set(ref showDetails, value); }
		public List<string> Pinned { get; set; } = [];
		public List<string> Recent { get; set; } = [];

		/// <summary>Puts the colour first in the recent list, once, keeping the newest 16.</summary>
		public void Remember(Color color)
		{
			string hex = ColorFormats.Hex(color);
			Recent.Remove(hex);
			Recent.Insert(0, hex);
			if (Recent.Count > RecentCount) Recent.RemoveRange(RecentCount, Recent.Count - RecentCount);
			Raise(nameof(Recent));
		}

		public void RemoveRecent(string hex)
		{
			if (Recent.Remove(hex)) Raise(nameof(Recent));
		}

		public void TogglePin(string hex)
		{
			if (!Pinned.Remove(hex)) Pinned.Add(hex);
			Raise(nameof(Pinned));
		}

		void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			Raise(name);
		}

		void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	/// <summary>A saturation/value area (a square, or a triangle from the pure hue to white and black) with a hue bar beside it.</summary>
	public sealed class PickerSurface : FrameworkElement
	{
		const double BarWidth = 16, Gap = 6;

		public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
			nameof(SelectedColor), typeof(Color), typeof(PickerSurface),
			new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender,
				(d, _) => ((PickerSurface)d).ReadColor()));

		double hue, saturation, value = 1;
		bool dragging, draggingHue, writing;
		WriteableBitmap? area;
		double areaHue = -1;
		PickerMode mode;

		public event EventHandler? InteractionStarted, InteractionCompleted, InteractionCancelled;

		public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

		public PickerMode Mode
		{
			get => mode;
			set { mode = value; areaHue = -1; InvalidateVisual(); }
		}

		bool Triangle => mode is PickerMode.Triangle or PickerMode.TriangleHueRing;
		Rect Area => new(0, 0, Math.Max(1, ActualWidth - BarWidth - Gap), Math.Max(1, ActualHeight));
		Rect Bar => new(Math.Max(0, ActualWidth - BarWidth), 0, BarWidth, Math.Max(1, ActualHeight));

		/// <summary>The colour of hue h (0 to 1), saturation s and value v (0 to 1), gamma-encoded.</summary>
		public static Color Hsv(double h, double s, double v)
		{
			h = (h - Math.Floor(h)) * 6;
			int i = (int)h % 6;
			double f = h - Math.Floor(h), p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
			var (r, g, b) = i switch { 0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q) };
			return ColorFormats.FromRgb(r, g, b);
		}

		void ReadColor()
		{
			if (writing) return;
			var (r, g, b) = ColorFormats.Rgb(SelectedColor);
			double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
			if (delta > 0)
				hue = (max == r ? (g - b) / delta : max == g ? 2 + (b - r) / delta : 4 + (r - g) / delta) / 6 % 1 + 1;
			hue %= 1;
			saturation = max == 0 ? 0 : delta / max;
			value = max;
		}

		void WriteColor()
		{
			writing = true;
			Color c = Hsv(hue, saturation, value);
			c.ScA = SelectedColor.ScA;
			SetCurrentValue(SelectedColorProperty, c);
			writing = false;
			InvalidateVisual();
		}

		/// <summary>Saturation and value at a point of the area; the triangle has the hue at its top, white bottom left, black bottom right.</summary>
		(double s, double v) AreaValue(Point p)
		{
			Rect a = Area;
			double x = Math.Clamp((p.X - a.X) / a.Width, 0, 1), y = Math.Clamp((p.Y - a.Y) / a.Height, 0, 1);
			if (!Triangle) return (x, 1 - y);
			// Barycentric weights of hue (top), white (bottom left) and black (bottom right).
			double wHue = 1 - y, wBlack = Math.Clamp(x - (1 - y) / 2, 0, y), wWhite = y - wBlack;
			double v = wHue + wWhite;
			return (v == 0 ? 0 : wHue / v, v);
		}

		Point AreaPoint()
		{
			Rect a = Area;
			if (!Triangle) return new(a.X + saturation * a.Width, a.Y + (1 - value) * a.Height);
			double wHue = saturation * value, wWhite = value - wHue, y = 1 - wHue;
			return new(a.X + ((1 - y) / 2 + (y - wWhite)) * a.Width, a.Y + y * a.Height);
		}

		void RenderArea()
		{
			int w = (int)Area.Width, h = (int)Area.Height;
			if (area == null || area.PixelWidth != w || area.PixelHeight != h) area = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
			var pixels = new int[w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					bool inside = !Triangle || Math.Abs(x + 0.5 - w / 2.0) <= (y + 0.5) / h * w / 2;
					if (!inside) continue;
					var (s, v) = AreaValue(new Point(x + 0.5, y + 0.5));
					Color c = Hsv(hue, s, v);
					pixels[y * w + x] = (255 << 24) | (c.R << 16) | (c.G << 8) | c.B;
				}
			area.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
			areaHue = hue;
		}

		protected override void OnRender(DrawingContext dc)
		{
			if (ActualWidth <= BarWidth + Gap || ActualHeight <= 0) return;
			if (areaHue != hue || area == null || area.PixelWidth != (int)Area.Width || area.PixelHeight != (int)Area.Height) RenderArea();
			dc.DrawImage(area, Area);
			var hues = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
			for (int i = 0; i <= 6; i++) hues.GradientStops.Add(new GradientStop(Hsv(i / 6.0, 1, 1), i / 6.0));
			dc.DrawRectangle(hues, null, Bar);
			var pen = new Pen(Brushes.White, 1.5);
			Point p = AreaPoint();
			dc.DrawEllipse(null, new Pen(Brushes.Black, 3), p, 5, 5);
			dc.DrawEllipse(null, pen, p, 5, 5);
			double hy = Bar.Y + hue * Bar.Height;
			dc.DrawRectangle(null, pen, new Rect(Bar.X - 1, hy - 2, Bar.Width + 2, 4));
		}

		void Track(Point p)
		{
			if (draggingHue) hue = Math.Clamp((p.Y - Bar.Y) / Bar.Height, 0, 0.9999);
			else (saturation, value) = AreaValue(p);
			WriteColor();
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			Point p = e.GetPosition(this);
			draggingHue = p.X >= Bar.X - Gap / 2;
			dragging = CaptureMouse();
			Focusable = true;
			Focus();
			InteractionStarted?.Invoke(this, EventArgs.Empty);
			Track(p);
			e.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (dragging) Track(e.GetPosition(this));
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			if (!dragging) return;
			dragging = false;
			ReleaseMouseCapture();
			InteractionCompleted?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (!dragging || e.Key != Key.Escape) return;
			dragging = false;
			ReleaseMouseCapture();
			InteractionCancelled?.Invoke(this, EventArgs.Empty);
			e.Handled = true;
		}
	}

	/// <summary>A horizontal track for one colour component, drawn with a gradient and a marker at Value.</summary>
	public sealed class ComponentTrack : FrameworkElement
	{
		bool dragging;

		public ComponentTrack()
		{
			Height = 14;
			Focusable = true;
		}

		public double Minimum { get; set; }
		public double Maximum { get; set; } = 1;
		public double Value { get; set; }
		public Brush? Gradient { get; set; }

		public event Action? Started, Completed, Cancelled;
		public event Action<double>? Changed;

		protected override void OnRender(DrawingContext dc)
		{
			var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
			dc.DrawRoundedRectangle(Gradient ?? Brushes.Gray, null, bounds, 3, 3);
			double span = Maximum - Minimum;
			double x = span == 0 ? 0 : Math.Clamp((Value - Minimum) / span, 0, 1) * ActualWidth;
			dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), new Rect(x - 2, 0, 4, ActualHeight));
		}

		void Track(Point p)
		{
			Value = Minimum + Math.Clamp(p.X / Math.Max(1, ActualWidth), 0, 1) * (Maximum - Minimum);
			InvalidateVisual();
			Changed?.Invoke(Value);
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			dragging = CaptureMouse();
			Focus();
			Started?.Invoke();
			Track(e.GetPosition(this));
			e.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (dragging) Track(e.GetPosition(this));
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			if (!dragging) return;
			dragging = false;
			ReleaseMouseCapture();
			Completed?.Invoke();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (!dragging || e.Key != Key.Escape) return;
			dragging = false;
			ReleaseMouseCapture();
			Cancelled?.Invoke();
			e.Handled = true;
		}
	}
}
