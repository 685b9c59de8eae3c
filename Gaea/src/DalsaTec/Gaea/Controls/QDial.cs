/*
 * Draws a rotary value control from its template: OnApplyTemplate finds the named parts, and
 * UpdateVisuals sizes and repaints them whenever the size, Value or a visual property changes.
 * Mouse handlers turn drags, wheel turns, double-clicks and a long press or right click into a
 * number, pass it through NormalizeValue and write it with SetCurrentValue, which leaves any
 * binding on Value in place. The _bypassStep flag is raised only around those writes so the
 * CoerceValue callback normalises the same way. Range changes re-coerce Value, and each accepted
 * change repaints and raises ValueChanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Rotary numeric dial. Every assignment to Value is clamped to the Minimum–Maximum range and
/// snapped to Step through CoerceValue, except where Alt, Ctrl or a double-click skips the snap.
/// Dragging left or right, the wheel, a double-click, or a typed value all change it.
/// </summary>
public class QDial : Control
{
	/// <summary>
	/// Only the sender is passed, so handlers read the new number from the dial's Value.
	/// </summary>
	public delegate void ValueChangedHandler(object sender);
	private Grid? _dialHost;
	private Ellipse? _outerCircle;
	private Path? _trackArc;
	private Path? _valueArc;
	private TextBlock? _valueText;

	private TextBlock? _labelText;

	/// <summary>
	/// True from a left press until release or loss of capture; mouse moves and releases are
	/// ignored while it is false.
	/// </summary>
	private bool _isDragging;
	private Point _dragStartPoint;
	private double _dragStartValue;

	/// <summary>
	/// Pixels the pointer may move on either axis before a press counts as a drag instead of a
	/// click.
	/// </summary>
	private const double ClickDragThreshold = 5.0;
	/// <summary>
	/// Minimum hold time, in seconds, for a release without movement to open the text editor.
	/// </summary>
	private const double LongPressSeconds = 0.3;

	private DateTime _mouseDownTime;
	/// <summary>
	/// Becomes true once the threshold is passed and stays true for the rest of the press, so later
	/// moves back near the start still change the value.
	/// </summary>
	private bool _dragMoved;
	// Set around the dial's own sets that skip snapping, so CoerceValue only clamps them.
	private bool _bypassStep;

	/// <summary>
	/// Every set runs through CoerceValue; the change callback repaints and raises ValueChanged.
	/// </summary>
	public static readonly DependencyProperty ValueProperty =
		DependencyProperty.Register(nameof(Value), typeof(double), typeof(QDial),
			new FrameworkPropertyMetadata(
				0.0,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnValueChanged,
				CoerceValue));

	/// <summary>
	/// Target of a double-click; it is not coerced itself and is only clamped, not snapped, when
	/// applied.
	/// </summary>
	public static readonly DependencyProperty DefaultValueProperty =
		DependencyProperty.Register(nameof(DefaultValue), typeof(double), typeof(QDial),
			new FrameworkPropertyMetadata(
				0.0));

	/// <summary>
	/// A value of zero or less turns snapping off in NormalizeValue and makes a wheel notch a
	/// hundredth of the range.
	/// </summary>
	public static readonly DependencyProperty StepProperty =
		DependencyProperty.Register(nameof(Step), typeof(double), typeof(QDial),
			new FrameworkPropertyMetadata(
				0.0,
				OnRangeChanged));

	/// <summary>
	/// Changing either bound re-coerces Value; Clamp swaps the bounds when Maximum is below
	/// Minimum, so an inverted range still clamps.
	/// </summary>
	public static readonly DependencyProperty MinimumProperty =
		DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(QDial),
			new FrameworkPropertyMetadata(
				0.0,
				OnRangeChanged));

	public static readonly DependencyProperty MaximumProperty =
		DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(QDial),
			new FrameworkPropertyMetadata(
				100.0,
				OnRangeChanged));

	/// <summary>
	/// Decides whether the label strip in UpdateVisuals is taken from the width (Horizontal) or the
	/// height (Vertical).
	/// </summary>
	public static readonly DependencyProperty OrientationProperty =
		DependencyProperty.Register(
			nameof(Orientation),
			typeof(Orientation),
			typeof(QDial),
			new PropertyMetadata(Orientation.Vertical, OnVisualChanged));

	public static readonly DependencyProperty TextProperty =
		DependencyProperty.Register(nameof(Text), typeof(string), typeof(QDial),
			new FrameworkPropertyMetadata(
				string.Empty,
				OnVisualChanged));

	/// <summary>
	/// Applied with the invariant culture; the default shows up to two decimals, so 12.5 prints as
	/// "12.5" and 3.14159 as "3.14".
	/// </summary>
	public static readonly DependencyProperty ValueFormatProperty =
		DependencyProperty.Register(nameof(ValueFormat), typeof(string), typeof(QDial),
			new FrameworkPropertyMetadata(
				"0.##",
				OnVisualChanged));

	/// <summary>
	/// Degrees measured clockwise from the positive X axis because screen Y grows downward: 135
	/// starts at the lower left, and the default 270 sweep ends at 405, the lower right.
	/// </summary>
	public static readonly DependencyProperty StartAngleProperty =
		DependencyProperty.Register(nameof(StartAngle), typeof(double), typeof(QDial),
			new FrameworkPropertyMetadata(
				135.0,
				OnVisualChanged));

	public static readonly DependencyProperty SweepAngleProperty =
		DependencyProperty.Register(nameof(SweepAngle), typeof(double), typeof(QDial),
			new FrameworkPropertyMetadata(
				270.0,
				OnVisualChanged));

	/// <summary>
	/// Stroke width of the value arc only, since the track arc is fixed at 1.5; it also insets the
	/// radius of both arcs.
	/// </summary>
	public static readonly DependencyProperty ArcThicknessProperty =
		DependencyProperty.Register(nameof(ArcThickness), typeof(double), typeof(QDial),
			new FrameworkPropertyMetadata(
				2.0,
				OnVisualChanged));

	public static readonly DependencyProperty CircleBrushProperty =
		DependencyProperty.Register(nameof(CircleBrush), typeof(Brush), typeof(QDial),
			new FrameworkPropertyMetadata(
				new SolidColorBrush(Color.FromRgb(35, 35, 35)),
				OnVisualChanged));

	public static readonly DependencyProperty InnerCircleBrushProperty =
		DependencyProperty.Register(nameof(InnerCircleBrush), typeof(Brush), typeof(QDial),
			new FrameworkPropertyMetadata(
				new SolidColorBrush(Color.FromRgb(45, 45, 45)),
				OnVisualChanged));

	public static readonly DependencyProperty TrackBrushProperty =
		DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(QDial),
			new FrameworkPropertyMetadata(
				new SolidColorBrush(Color.FromRgb(70, 70, 70)),
				OnVisualChanged));

	public static readonly DependencyProperty AccentBrushProperty =
		DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(QDial),
			new FrameworkPropertyMetadata(
				new SolidColorBrush(Color.FromRgb(220, 150, 40)),
				OnVisualChanged));

	public static readonly DependencyProperty TextBrushProperty =
		DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(QDial),
			new FrameworkPropertyMetadata(Brushes.White, OnVisualChanged));

	public static readonly DependencyProperty LabelBrushProperty =
		DependencyProperty.Register(nameof(LabelBrush), typeof(Brush), typeof(QDial),
			new FrameworkPropertyMetadata(
				new SolidColorBrush(Color.FromRgb(170, 170, 170)),
				OnVisualChanged));

	/// <summary>
	/// When true UpdateVisuals reserves no label strip, so the dial can take the whole control; it
	/// does not change the label text itself.
	/// </summary>
	public static readonly DependencyProperty HideLabelProperty =
		DependencyProperty.Register(nameof(HideLabel), typeof(bool), typeof(QDial),
			new PropertyMetadata(false, OnVisualChanged));

	/// <summary>
	/// While the edit popup is open every mouse handler returns early.
	/// </summary>
	private bool IsEditingText => this._numericEditPopup.IsOpen;

	static QDial()
	{
		DefaultStyleKeyProperty.OverrideMetadata(
			typeof(QDial),
			new FrameworkPropertyMetadata(typeof(QDial)));
	}

	/// <summary>
	/// Created once per dial and reused by each BeginTextEdit call.
	/// </summary>
	private readonly QEditPopup _numericEditPopup = new();

	public QDial()
	{
		// Needed so the Focus call on a left press can take keyboard focus.
		this.Focusable = true;

		// The diameter comes from ActualWidth and ActualHeight, so each resize must repaint.
		this.SizeChanged += (_, _) => this.UpdateVisuals();
	}

	public double Value
	{
		get => (double)GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public double DefaultValue
	{
		get => (double)GetValue(DefaultValueProperty);
		set => SetValue(DefaultValueProperty, value);
	}

	public double Step
	{
		get => (double)GetValue(StepProperty);
		set => SetValue(StepProperty, value);
	}

	public double Minimum
	{
		get => (double)GetValue(MinimumProperty);
		set => SetValue(MinimumProperty, value);
	}

	public double Maximum
	{
		get => (double)GetValue(MaximumProperty);
		set => SetValue(MaximumProperty, value);
	}

	public Orientation Orientation
	{
		get => (Orientation)GetValue(OrientationProperty);
		set => SetValue(OrientationProperty, value);
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public string ValueFormat
	{
		get => (string)GetValue(ValueFormatProperty);
		set => SetValue(ValueFormatProperty, value);
	}

	public double StartAngle
	{
		get => (double)GetValue(StartAngleProperty);
		set => SetValue(StartAngleProperty, value);
	}

	public double SweepAngle
	{
		get => (double)GetValue(SweepAngleProperty);
		set => SetValue(SweepAngleProperty, value);
	}

	public double ArcThickness
	{
		get => (double)GetValue(ArcThicknessProperty);
		set => SetValue(ArcThicknessProperty, value);
	}

	public Brush CircleBrush
	{
		get => (Brush)GetValue(CircleBrushProperty);
		set => SetValue(CircleBrushProperty, value);
	}

	public Brush InnerCircleBrush
	{
		get => (Brush)GetValue(InnerCircleBrushProperty);
		set => SetValue(InnerCircleBrushProperty, value);
	}

	public Brush TrackBrush
	{
		get => (Brush)GetValue(TrackBrushProperty);
		set => SetValue(TrackBrushProperty, value);
	}

	public Brush AccentBrush
	{
		get => (Brush)GetValue(AccentBrushProperty);
		set => SetValue(AccentBrushProperty, value);
	}

	public Brush TextBrush
	{
		get => (Brush)GetValue(TextBrushProperty);
		set => SetValue(TextBrushProperty, value);
	}

	public Brush LabelBrush
	{
		get => (Brush)GetValue(LabelBrushProperty);
		set => SetValue(LabelBrushProperty, value);
	}

	public bool HideLabel
	{
		get => (bool)GetValue(HideLabelProperty);
		set => SetValue(HideLabelProperty, value);
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();

		// A part missing from the template leaves its field null; UpdateVisuals skips null parts
		// and does nothing at all without PART_OuterCircle.
		this._dialHost = GetTemplateChild("PART_DialHost") as Grid;
		this._outerCircle = GetTemplateChild("PART_OuterCircle") as Ellipse;
		this._trackArc = GetTemplateChild("PART_TrackArc") as Path;
		this._valueArc = GetTemplateChild("PART_ValueArc") as Path;
		this._valueText = GetTemplateChild("PART_ValueText") as TextBlock;
		this._labelText = GetTemplateChild("PART_LabelText") as TextBlock;

		// Property callbacks that ran before the template existed returned early, so this first
		// paint catches up on them.
		this.UpdateVisuals();
	}

	/// <summary>
	/// Opens the numeric editor anchored to the value text; with Ctrl held at that moment the
	/// editor is told not to snap on commit.
	/// </summary>
	private void BeginTextEdit()
	{
		if (this._valueText is null || this.IsEditingText)
		{
			return;
		}

		var expanded = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

		this._numericEditPopup.Open(
			new NumericEditOptions
			{
				Kind = NumericEditKind.Float,
				Value = this.Value,
				Minimum = this.Minimum,
				Maximum = this.Maximum,
				Step = this.Step,
				Format = this.ValueFormat,
				Culture = CultureInfo.InvariantCulture,
				SnapOnCommit = !expanded,
				CommitOnLostFocus = true,

				MinWidth = Math.Max(56, this.ActualWidth * 1.1),
				FontFamily = this._valueText.FontFamily,
				FontSize = Math.Max(11, this._valueText.FontSize),
				Foreground = this.TextBrush,

				Commit = value =>
				{
					// Modifiers are read again at commit, which may differ from when the editor
					// opened; Ctrl here keeps the committed number off the Step grid.
					var expanded = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
					var normalized = this.NormalizeValue((double)value, expanded);
					// The flag is raised only around this write so CoerceValue repeats the same
					// choice, then reset so later sets snap again.
					this._bypassStep = expanded;
					this.SetCurrentValue(ValueProperty, normalized);
					this._bypassStep = false;
				}
			},
			this._valueText);
	}

	protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseRightButtonUp(e);

		// A right click during a drag or an open edit is ignored.
		if (!this.IsEnabled || this._isDragging || this.IsEditingText)
		{
			return;
		}

		this.BeginTextEdit();
		e.Handled = true;
	}

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);

		if (!this.IsEnabled || this.IsEditingText)
		{
			return;
		}

		this.Focus();

		this._isDragging = true;
		this._dragMoved = false;
		this._mouseDownTime = DateTime.UtcNow;
		this._dragStartPoint = e.GetPosition(this);
		this._dragStartValue = this.Value;

		// Capture keeps moves and the release arriving even after the pointer leaves the dial.
		this.CaptureMouse();
		e.Handled = true;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);

		if (!this._isDragging || this.IsEditingText || e.LeftButton != MouseButtonState.Pressed)
		{
			return;
		}

		var currentPoint = e.GetPosition(this);
		var distanceFromStart = currentPoint - this._dragStartPoint;

		// Jitter under the threshold is ignored until it is first crossed; after that every move
		// applies.
		if (!this._dragMoved)
		{
			if (Math.Abs(distanceFromStart.X) < ClickDragThreshold &&
			    Math.Abs(distanceFromStart.Y) < ClickDragThreshold)
			{
				return;
			}

			this._dragMoved = true;
		}

		// An empty or inverted range (Maximum not above Minimum) makes dragging do nothing.
		var delta = this.Maximum - this.Minimum;
		if (delta <= 0)
		{
			return;
		}

		var horizontalDelta = currentPoint.X - this._dragStartPoint.X;
		// The whole range maps onto the control width, at least 80 pixels: range 0–100 on a
		// 200-pixel dial moves 0.5 per pixel, 0.05 with Shift, 2.5 with Ctrl, 0.25 with both.
		var width = Math.Max(80, this.ActualWidth);

		var valueDelta = delta / width;

		var modifiers = Keyboard.Modifiers;

		if (modifiers.HasFlag(ModifierKeys.Shift))
		{
			valueDelta *= 0.1;
		}

		if (modifiers.HasFlag(ModifierKeys.Control))
		{
			valueDelta *= 5.0;
		}

		// Alt skips snapping, so fine drags can land between steps.
		var bypassStep = modifiers.HasFlag(ModifierKeys.Alt);

		// Measured from the start value rather than the last move, so snapping does not
		// accumulate: start 40, 30 pixels right at 0.5 each gives 55.
		var target = this._dragStartValue + (horizontalDelta * valueDelta);
		var normalized = this.NormalizeValue(target, bypassStep);
		this._bypassStep = bypassStep;
		this.SetCurrentValue(ValueProperty, normalized);
		this._bypassStep = false;

		e.Handled = true;
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);

		if (!this._isDragging)
		{
			return;
		}

		var endPoint = e.GetPosition(this);
		var heldFor = DateTime.UtcNow - this._mouseDownTime;

		// Opens the editor only for a press that never crossed the threshold, was held at least
		// 0.3 seconds and ended within 5 pixels on both axes; a quick click just ends the press.
		bool stationaryClick =
			!this._dragMoved &&
			heldFor.TotalSeconds >= LongPressSeconds &&
			Math.Abs(endPoint.X - this._dragStartPoint.X) < ClickDragThreshold &&
			Math.Abs(endPoint.Y - this._dragStartPoint.Y) < ClickDragThreshold;

		this._isDragging = false;
		this._dragMoved = false;

		if (this.IsMouseCaptured)
		{
			// Releasing capture raises OnLostMouseCapture, which clears the same flags again.
			this.ReleaseMouseCapture();
		}

		if (stationaryClick && !this.IsEditingText)
		{
			this.BeginTextEdit();
		}

		e.Handled = true;
	}

	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		base.OnLostMouseCapture(e);

		// Clears drag state when capture is taken away, so later moves are not read as a drag.
		this._isDragging = false;
		this._dragMoved = false;
	}

	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		base.OnMouseWheel(e);

		if (!this.IsEnabled || this.IsEditingText)
		{
			return;
		}

		// One notch moves by Step, or by a hundredth of the range when Step is not positive: range
		// 0–100 with Step 0 gives 1, 0.1 with Shift, 10 with Ctrl.
		var delta = this.Step > 0
			? this.Step
			: (this.Maximum - this.Minimum) / 100.0;

		if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
		{
			delta *= 0.1;
		}

		if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
		{
			delta *= 10.0;
		}

		// Only the sign of the wheel delta counts, so each wheel event moves exactly one notch.
		var direction = e.Delta > 0 ? 1 : -1;

		var bypassStep = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
		// Starts from the current Value, unlike a drag, which starts from the value at the press.
		var value = this.Value + (direction * delta);
		var normalized = this.NormalizeValue(value, bypassStep);
		this._bypassStep = bypassStep;
		this.SetCurrentValue(ValueProperty, normalized);
		this._bypassStep = false;

		e.Handled = true;
	}

	protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
	{
		base.OnMouseDoubleClick(e);

		if (!this.IsEnabled || this._isDragging || this.IsEditingText)
		{
			return;
		}

		// Snapping is skipped so an off-grid default survives: DefaultValue 12.3 with Step 5 in
		// 0–100 stays 12.3 rather than 10.
		var normalized = this.NormalizeValue(this.DefaultValue, true);
		this._bypassStep = true;
		this.SetCurrentValue(ValueProperty, normalized);
		this._bypassStep = false;

		e.Handled = true;
	}

	/// <summary>
	/// Fits the dial to the largest square left after the label strip, then restyles each part that
	/// was found.
	/// </summary>
	private void UpdateVisuals()
	{
		if (this._outerCircle == null)
		{
			return;
		}

		// With the label shown, a Vertical 100×140 dial keeps 116 of height, so size 100;
		// Horizontal at 100×140 keeps 76 of width, so size 76.
		var labelWidth = this.HideLabel ? 0.0 : 24.0;
		var extraX = this.Orientation == Orientation.Horizontal ? labelWidth : 0.0;
		var extraY = this.Orientation == Orientation.Horizontal ? 0.0 : labelWidth;

		var availableWidth = this.ActualWidth - extraX;
		var availableHeight = Math.Max(0, this.ActualHeight - extraY);

		var size = Math.Max(0, Math.Min(availableWidth, availableHeight));
		if (this._dialHost != null)
		{
			this._dialHost.Width = size;
			this._dialHost.Height = size;
		}

		this._outerCircle.Fill = this.CircleBrush;

		if (this._trackArc != null)
		{
			this._trackArc.Stroke = this.TrackBrush;
			this._trackArc.StrokeThickness = 1.5;
			// The track is drawn at fraction 1.0, the full sweep; the value arc covers only
			// Value's fraction of it.
			this._trackArc.Data = this.CreateArcGeometry(size, 1.0);
		}

		if (this._valueArc != null)
		{
			this._valueArc.Stroke = this.AccentBrush;
			this._valueArc.StrokeThickness = this.ArcThickness;
			this._valueArc.Data = this.CreateArcGeometry(size, this.GetNormalizedValue());
		}

		if (this._valueText != null)
		{
			this._valueText.Text = this.FormatValue(this.Value);
			this._valueText.Foreground = this.TextBrush;
			// The font scales to 18% of the diameter, at least 10: a 100-pixel dial gives 18.
			this._valueText.FontSize = Math.Max(10, size * 0.18);
		}

		if (this._labelText != null)
		{
			this._labelText.Text = this.Text;
			this._labelText.Foreground = this.LabelBrush;
		}
	}

	/// <summary>
	/// A plain CLR property, so setting it repaints nothing until another change calls
	/// UpdateVisuals; FormatValue reads it only when ValueFormat is not blank.
	/// </summary>
	public bool ShowPercentage { get; set; }

	/// <summary>
	/// Builds an open arc from StartAngle through SweepAngle times the fraction, on a circle
	/// centred in the size-by-size square.
	/// </summary>
	private Geometry CreateArcGeometry(double size, double normalized)
	{
		normalized = Clamp(normalized, 0.0, 1.0);

		// A fraction of zero gives empty geometry, so a Value at Minimum draws no value arc.
		if (size <= 0 || normalized <= 0)
		{
			return Geometry.Empty;
		}

		// Inset by half the arc thickness so the stroke stays inside the square: size 100 with
		// ArcThickness 2 gives radius 49 around (50,50).
		var radius = Math.Max(0, (size - this.ArcThickness) / 2.0);
		if (radius <= 0)
		{
			return Geometry.Empty;
		}

		var center = new Point(size / 2.0, size / 2.0);

		// With the defaults and fraction 0.5 the sweep is 135, so the arc runs from 135° to 270°,
		// the top of the circle.
		var sweep = this.SweepAngle * normalized;
		var startRad = DegreesToRadians(this.StartAngle);
		var endRad = DegreesToRadians(this.StartAngle + sweep);

		var startPoint = new Point(
			center.X + (Math.Cos(startRad) * radius),
			center.Y + (Math.Sin(startRad) * radius));

		var endPoint = new Point(
			center.X + (Math.Cos(endRad) * radius),
			center.Y + (Math.Sin(endRad) * radius));

		// A start and end point fit two arcs of this radius; the flag picks the longer one for
		// sweeps over 180 degrees.
		var isLargeArc = Math.Abs(sweep) > 180.0;

		var figure = new PathFigure
		{
			StartPoint = startPoint,
			IsClosed = false,
			IsFilled = false
		};

		// A negative sweep is drawn counterclockwise.
		figure.Segments.Add(new ArcSegment
		{
			Point = endPoint,
			Size = new Size(radius, radius),
			RotationAngle = 0,
			IsLargeArc = isLargeArc,
			SweepDirection = sweep >= 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
			IsStroked = true
		});

		return new PathGeometry([figure]);
	}

	/// <summary>
	/// Returns 0 when Minimum equals Maximum instead of dividing by zero; an inverted range still
	/// works, e.g. Minimum 100, Maximum 0 and Value 25 give 0.75.
	/// </summary>
	private double GetNormalizedValue()
	{
		var range = this.Maximum - this.Minimum;
		if (Math.Abs(range) < double.Epsilon)
		{
			return 0;
		}

		return Clamp((this.Value - this.Minimum) / range, 0.0, 1.0);
	}

	/// <summary>
	/// Blank ValueFormat prints the invariant default; otherwise ShowPercentage prints value × 100
	/// with at least two digits (0.05 gives "05%", 0.5 gives "50%"), and if it is off ValueFormat
	/// is used.
	/// </summary>
	private string FormatValue(double value)
	{
		if (string.IsNullOrWhiteSpace(this.ValueFormat))
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		if (this.ShowPercentage)
		{
			return (value * 100.0).ToString("00") + "%";
		}
		return value.ToString(this.ValueFormat, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Runs on every set of Value, including bindings, and on the re-coercion from OnRangeChanged;
	/// _bypassStep is true only during the dial's own flagged writes.
	/// </summary>
	private static object CoerceValue(DependencyObject d, object baseValue)
	{
		var dial = (QDial)d;
		return dial.NormalizeValue((double)baseValue, dial._bypassStep);
	}

	/// <summary>
	/// Clamps, snaps to the Step grid anchored at the lower bound, then clamps again because
	/// rounding can pass the upper bound: range 0–10 with Step 6 turns 10 into 12, then 10.
	/// Math.Round rounds halves to even, so with Step 4 the value 10 gives 2.5, then 2, then 8.
	/// </summary>
	private double NormalizeValue(double value, bool bypassStep)
	{
		value = Clamp(value, this.Minimum, this.Maximum);

		if (!bypassStep && this.Step > 0)
		{
			var origin = Math.Min(this.Minimum, this.Maximum);
			var snapped = Math.Round((value - origin) / this.Step);
			value = origin + (snapped * this.Step);
		}

		return Clamp(value, this.Minimum, this.Maximum);
	}

	/// <summary>
	/// WPF calls this only when the coerced value really differs, so moves that snap to the same
	/// step raise no event.
	/// </summary>
	private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var dial = (QDial)d;
		dial.UpdateVisuals();
		dial.RaiseValueChanged();
	}

	/// <summary>
	/// Re-coercion runs with _bypassStep false, so it also snaps a value that was written unsnapped
	/// earlier.
	/// </summary>
	private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var dial = (QDial)d;
		dial.CoerceValue(ValueProperty);
		dial.UpdateVisuals();
	}

	private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var dial = (QDial)d;
		dial.UpdateVisuals();
	}

	private static double DegreesToRadians(double degrees)
	{
		return degrees * Math.PI / 180.0;
	}

	/// <summary>
	/// Accepts the bounds in either order by swapping them first.
	/// </summary>
	private static double Clamp(double value, double min, double max)
	{
		if (max < min)
		{
			(min, max) = (max, min);
		}

		return Math.Max(min, Math.Min(max, value));
	}
	/// <summary>
	/// Raised from OnValueChanged after the repaint, with the dial as sender.
	/// </summary>
	public event ValueChangedHandler? ValueChanged;
	protected virtual void RaiseValueChanged()
	{
		ValueChanged?.Invoke(this);
	}
}
