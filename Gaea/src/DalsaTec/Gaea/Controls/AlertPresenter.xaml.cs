using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Serilog;

namespace DalsaTec.Gaea.Controls;

/// <summary>Interaction logic for AlertPresenter.xaml</summary>
public partial class AlertPresenter : UserControl
{
	/// <summary>
	/// Gets or sets the default auto-dismiss delay used by <see cref="Show"/> when a positive
	/// duration is not supplied.
	/// </summary>
	/// <remarks>
	/// The value is read each time an alert is shown. It does not change the timeout of an alert
	/// that is already visible. Manual-only alerts ignore this setting.
	/// </remarks>
	public static TimeSpan DefaultDuration { get; set; } = TimeSpan.FromSeconds(6);
	private static readonly TimeSpan FadeInDuration = TimeSpan.FromMilliseconds(150);
	private static readonly TimeSpan FadeOutDuration = TimeSpan.FromMilliseconds(120);

	private sealed record AlertPalette(
		Brush Background,
		Brush Border,
		Brush Accent,
		Brush Button,
		Brush ButtonHover,
		Brush ButtonPressed);

	private static readonly AlertPalette InformationPalette = CreatePalette(
		0x1F2A35, 0x395F80, 0x79BDF2, 0x30495D, 0x3B5B73, 0x263D50);
	private static readonly AlertPalette WarningPalette = CreatePalette(
		0x2E291B, 0x806B32, 0xE4BE58, 0x493D22, 0x5D4D29, 0x3B311B);
	private static readonly AlertPalette ErrorPalette = CreatePalette(
		0x302023, 0x804149, 0xF08B93, 0x502D32, 0x65383F, 0x422429);
	private static readonly AlertPalette SuccessPalette = CreatePalette(
		0x1D2D25, 0x38684D, 0x80C99D, 0x2C4738, 0x375B46, 0x243B2E);
	private static readonly AlertPalette NeutralPalette = CreatePalette(
		0x25272A, 0x494D53, 0xB5BCC6, 0x363A40, 0x454B52, 0x2D3035);

	private static readonly Brush TitleBrush = CreateBrush(0xE4E7EB);
	private static readonly Brush MessageBrush = CreateBrush(0xB9C0C8);

	private readonly DispatcherTimer dismissTimer;
	private Action? alertAction;
	private bool autoDismiss;
	private bool dismissOnAction;
	private bool isDismissing;
	private bool isExecutingAction;
	private long version;

	/// <summary>
	/// Gets a value indicating whether the alert is currently displayed as active.
	/// </summary>
	/// <value>
	/// <c>true</c> when the control is visible and not fading out from a previous dismissal;
	/// otherwise, <c>false</c>.
	/// </value>
	/// <remarks>
	/// When <c>false</c>, the alert will not respond to action commands.
	/// </remarks>
	public bool IsAlertVisible =>
		base.Visibility == Visibility.Visible && !isDismissing;

	/// <summary>
	/// Gets the alert type last requested by <see cref="Show"/>.
	/// </summary>
	public AlertType CurrentAlertType { get; private set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="AlertPresenter"/> class.
	/// </summary>
	public AlertPresenter()
	{
		// The timer is created before InitializeComponent so that any handler raised while the
		// markup loads can safely call RestartTimer.
		dismissTimer = new(DispatcherPriority.Background, Dispatcher);
		dismissTimer.Tick += DismissTimer_Tick;

		// Background priority lets a tick wait behind input and render work, so a hover that has
		// just begun is seen by CanAutoDismiss before the alert hides.
		InitializeComponent();
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;

		// Hide the control initially
		Visibility = Visibility.Collapsed;
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		// An alert shown before the control was loaded has no timer running, because
		// CanAutoDismiss requires IsLoaded; starting it here makes that alert time out.
		RestartTimer();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		// Unloading clears the alert without a fade, because an animation's Completed handler may
		// never run on an element that has left the tree.
		Reset();
	}

	/// <summary>
	/// Displays the alert with the specified content and behavior options.<br/>
	/// The method is safe to call from the user interface dispatcher and from background worker threads.
	/// </summary>
	/// <param name="header">The notification title. A null or white-space value hides the title.</param>
	/// <param name="message">The notification message. A null or white-space value hides the message block.</param>
	/// <param name="type">The visual severity applied to the alert.</param>
	/// <param name="autoDismiss">
	/// <c>true</c> to dismiss automatically after <paramref name="duration"/>.<br/>
	/// <c>false</c> to keep the alert visible until the dismiss button or a configured alert action closes it.
	/// </param>
	/// <param name="action">
	/// The callback to execute when the activatable body or optional action button is clicked.<br/>
	/// If omitted, the body is a normal text area and the action button is hidden.
	/// </param>
	/// <param name="actionText">The text displayed on the optional action button.</param>
	/// <param name="clickAlert">
	/// <c>true</c> to let the alert body trigger <paramref name="action"/>.<br/>
	/// <c>false</c> to 
	/// keep the body as text.<br/>
	/// When <c>null</c>, the body triggers the action if no action button is shown;
	/// otherwise, only the action button triggers the action.
	/// </param>
	/// <param name="dismissOnAction">
	/// <c>true</c> to fade the notification out before invoking the
	/// action.<br/>
	/// <c>false</c> to let the action manage the existing notification.
	/// </param>
	/// <param name="duration">
	/// The positive auto-dismiss interval used when <paramref name="autoDismiss"/> is
	/// <c>true</c>.<br/>
	/// When <c>null</c> or zero or negative, <see cref="DefaultDuration"/> is used.<br/>
	/// This value is ignored for manual-only notifications.
	/// </param>
	public void Show(
		string? header,
		string? message,
		AlertType type = AlertType.Information,
		bool autoDismiss = true,
		Action? action = null,
		string? actionText = null,
		bool? clickAlert = null,
		bool dismissOnAction = true,
		TimeSpan? duration = null)
	{
		if (!Dispatcher.CheckAccess())
		{
			// The call is queued rather than awaited, so Show returns before the alert appears
			// when it is called from a worker thread.
			Dispatcher.InvokeAsync(() => Show(
				header, message, type, autoDismiss, action, actionText,
				clickAlert, dismissOnAction, duration));
			return;
		}

		dismissTimer.Stop();

		// Invalidate any in-flight hide so its completion handler cannot clear the replacement alert.
		version++;
		// Clearing this makes IsAlertVisible true again at once for an alert that replaces one
		// that is fading out.
		isDismissing = false;

		CurrentAlertType = type;
		this.autoDismiss = autoDismiss;
		this.dismissOnAction = dismissOnAction;
		alertAction = action;
		var hasDistinctActionButton = action is not null && !string.IsNullOrWhiteSpace(actionText);
		// When clickAlert is null, the body is clickable only if no action button is shown. For
		// example, an action with the text "Open" gives the action to the button only, and an
		// action with no text gives it to the body.
		var shouldClickAlert = action is not null && (clickAlert ?? !hasDistinctActionButton);

		ApplyAppearance(type);
		ApplyContent(header, message);
		ApplyInteraction(shouldClickAlert, hasDistinctActionButton, actionText);
		// A zero or negative duration falls back to DefaultDuration. For example, -1s or 0s
		// becomes 6s with the default setting.
		dismissTimer.Interval = duration is { } requested && requested > TimeSpan.Zero ? requested : DefaultDuration;

		ShowVisual();
		RestartTimer();
	}

	/// <summary>
	/// Hides the alert and resets interaction state. The action can no longer be triggered while the
	/// fade-out animation is in progress.
	/// </summary>
	public void Hide()
	{
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.InvokeAsync(Hide);
			return;
		}

		dismissTimer.Stop();
		// The callback and autoDismiss are cleared even when the alert is not visible, so a queued
		// Hide still prevents a later click or tick from acting.
		alertAction = null;
		autoDismiss = false;

		if (!IsAlertVisible)
		{
			return;
		}

		// Prevent new interaction while allowing the fade-out animation to complete naturally.
		isDismissing = true;
		// Turning off hit testing and the buttons during the fade means a second click cannot run
		// the action while IsAlertVisible is still becoming false.
		IsHitTestVisible = false;
		AlertBody.Focusable = false;
		AlertBody.IsTabStop = false;
		ActionButton.IsEnabled = false;
		DismissButton.IsEnabled = false;
		HideVisual();
	}

	/// <summary>
	/// Immediately clears the alert visual state and callback.<br/>
	/// Use this when notifications are cleared and normal fade-out animations should not run.
	/// </summary>
	public void Reset()
	{
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.InvokeAsync(Reset);
			return;
		}

		dismissTimer.Stop();
		// Increasing the version makes a pending fade-out Completed handler return early instead
		// of clearing content a second time.
		version++;
		alertAction = null;
		autoDismiss = false;
		dismissOnAction = false;
		isDismissing = false;

		Visibility = Visibility.Collapsed;
		// Removing the animation clock first lets the Opacity assignment take effect; otherwise a
		// held fade-out value would keep the alert at zero opacity.
		BeginAnimation(OpacityProperty, null);
		Opacity = 1;
		IsHitTestVisible = false;

		ClearContent();
	}

	private void ApplyAppearance(AlertType type)
	{
		var palette = type switch
		{
			AlertType.Information => InformationPalette,
			AlertType.Warning => WarningPalette,
			AlertType.Error => ErrorPalette,
			AlertType.Success => SuccessPalette,
			_ => NeutralPalette
		};

		AlertBorder.Background = palette.Background;
		AlertBorder.BorderBrush = palette.Border;
		AlertTitle.Foreground = TitleBrush;
		AlertText.Foreground = MessageBrush;
		DismissButton.Foreground = palette.Accent;
		ActionButton.Foreground = palette.Accent;
		ActionButton.Background = palette.Button;
		// The template triggers look up these keys through DynamicResource, so changing them here
		// recolours the hover and pressed states for each severity.
		ActionButton.Resources["AlertButtonHover"] = palette.ButtonHover;
		ActionButton.Resources["AlertButtonPressed"] = palette.ButtonPressed;
	}

	private void ApplyContent(string? header, string? message)
	{
		var hasHeader = !string.IsNullOrWhiteSpace(header);
		var hasMessage = !string.IsNullOrWhiteSpace(message);

		AlertTitle.Text = header ?? string.Empty;
		AlertText.Text = message ?? string.Empty;
		AlertTitle.Visibility = hasHeader ? Visibility.Visible : Visibility.Collapsed;
		AlertText.Visibility = hasMessage ? Visibility.Visible : Visibility.Collapsed;
		// The gap above the message appears only under a title, so an alert with only a message
		// has no empty space at the top.
		AlertText.Margin = hasHeader ? new(0, 4, 0, 0) : new(0);
	}

	private void ApplyInteraction(
		bool bodyClickable,
		bool hasActionButton,
		string? actionText)
	{
		IsHitTestVisible = true;
		AlertBody.IsHitTestVisible = bodyClickable;
		AlertBody.Focusable = bodyClickable;
		AlertBody.IsTabStop = bodyClickable;
		AlertBody.Cursor = bodyClickable ? Cursors.Hand : Cursors.Arrow;
		ActionButton.Content = hasActionButton ? actionText : null;
		ActionButton.Visibility = hasActionButton ? Visibility.Visible : Visibility.Collapsed;
		ActionButton.IsEnabled = hasActionButton;
		DismissButton.IsEnabled = true;
	}

	private void ClearContent()
	{
		AlertTitle.Text = string.Empty;
		AlertText.Text = string.Empty;
		AlertBody.IsHitTestVisible = false;
		AlertBody.Focusable = false;
		AlertBody.IsTabStop = false;
		AlertBody.Cursor = Cursors.Arrow;
		ActionButton.Content = null;
		ActionButton.Visibility = Visibility.Collapsed;
	}

	private void ShowVisual()
	{
		// Do not restart the entrance when the alert is already visible or fading in.
		var startOpacity = Visibility == Visibility.Visible ? Opacity : 0;
		BeginAnimation(OpacityProperty, null);
		// FillBehavior.Stop returns opacity to this base value of 1 when the animation ends, so
		// the base must be set before the animation starts.
		Opacity = 1;
		Visibility = Visibility.Visible;

		if (startOpacity >= 1)
		{
			return;
		}

		var animation = new DoubleAnimation
		{
			From = startOpacity,
			To = 1,
			Duration = FadeInDuration,
			FillBehavior = FillBehavior.Stop
		};

		BeginAnimation(OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
	}

	private void HideVisual()
	{
		// Each fade-out takes a new version; Show, Reset or a later Hide changes it, so this
		// closure does nothing when it belongs to an older alert.
		var currentVersion = ++version;

		// Snapshot the current value to avoid a brief jump if the element is already fading.
		var startOpacity = Opacity;
		BeginAnimation(OpacityProperty, null);
		Opacity = startOpacity;

		var animation = new DoubleAnimation
		{
			From = startOpacity,
			To = 0,
			Duration = FadeOutDuration,
			FillBehavior = FillBehavior.HoldEnd
		};

		animation.Completed += (_, _) =>
		{
			if (currentVersion != version)
			{
				return;
			}

			Visibility = Visibility.Collapsed;
			BeginAnimation(OpacityProperty, null);
			Opacity = 1;
			isDismissing = false;
			ClearContent();
		};

		BeginAnimation(OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
	}

	private void ActionButton_Click(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		if (!IsAlertVisible || isExecutingAction || alertAction is not { } action)
		{
			return;
		}

		// A click on the body counts only when the body is configured as clickable. This also
		// blocks a body click that is already queued when the alert is replaced.
		if (ReferenceEquals(sender, AlertBody) && !AlertBody.IsHitTestVisible)
		{
			return;
		}

		isExecutingAction = true;
		dismissTimer.Stop();
		try
		{
			if (dismissOnAction)
			{
				Hide();
			}

			// The version is read after Hide, so the error alert is shown only if the action did
			// not show or reset an alert of its own.
			var actionVersion = version;
			try
			{
				action();
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Alert action failed.");
				if (version == actionVersion)
				{
					// The error alert stays until it is dismissed by hand, so the failure message
					// cannot vanish unseen.
					Show("Action failed", ex.Message, AlertType.Error, false);
				}
			}
		}
		finally
		{
			isExecutingAction = false;
			// The finally block runs after a Hide, a Show or an exception. Restarting the timer
			// resumes the countdown only if CanAutoDismiss allows it.
			RestartTimer();
		}
	}

	private void DismissButton_Click(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		Hide();
	}

	private bool CanAutoDismiss =>
		IsLoaded &&
		IsVisible &&
		IsAlertVisible &&
		autoDismiss &&
		!isExecutingAction &&
		!IsMouseOver &&
		!IsKeyboardFocusWithin;

	private void RestartTimer()
	{
		dismissTimer.Stop();
		if (CanAutoDismiss)
		{
			dismissTimer.Start();
		}
	}

	private void DismissTimer_Tick(object? sender, EventArgs e)
	{
		dismissTimer.Stop();
		// The condition is checked again at the tick because hover, focus or an action running may
		// have begun since the timer was started.
		if (CanAutoDismiss)
		{
			Hide();
		}
	}

	private void Alert_MouseEnter(object sender, MouseEventArgs e) => dismissTimer.Stop();

	private void Alert_MouseLeave(object sender, MouseEventArgs e) => RestartTimer();

	private void Alert_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e) =>
		RestartTimer();

	protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
	{
		base.OnIsKeyboardFocusWithinChanged(e);
	}

	private static Brush CreateBrush(uint rgb)
	{
		var brush = new SolidColorBrush(Color.FromRgb(
			(byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
		// A frozen brush can be shared by every instance through these static fields, and it can
		// be read from any thread.
		brush.Freeze();
		return brush;
	}

	private static AlertPalette CreatePalette(
		uint background,
		uint border,
		uint accent,
		uint button,
		uint buttonHover,
		uint buttonPressed) =>
		new(
			CreateBrush(background),
			CreateBrush(border),
			CreateBrush(accent),
			CreateBrush(button),
			CreateBrush(buttonHover),
			CreateBrush(buttonPressed));
}
