/*
 * Shows the current license in a dialog and runs license operations from its buttons. The
 * constructor subscribes to the license service's acquired and lost events. Those events may
 * arrive on any thread, so they are marshalled to the UI thread and redrawn through
 * RefreshDisplay. Every refresh, release and deauthorize goes through RunOperation. It uses the
 * busy flag to allow one operation at a time, disables the window, and re-reads the service state
 * when done. The closed flag stops late callbacks and message boxes from touching the window after
 * it has closed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Dark.Net;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using AppGlobals = DalsaTec.Gaea.O;

namespace DalsaTec.Gaea.Dialogs;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// True while RunOperation is in flight, and also used by RefreshDisplay to keep the action
    /// buttons disabled.
    /// </summary>
    private bool busy;
    private bool closed;
    /// <summary>
    /// Track whether the folder source and the floating source have been set up during this
    /// window's lifetime, so LoadLicense_Click can tell which dialogs still need to be shown.
    /// </summary>

    public LicenseWindow()
    {
        DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);

        InitializeComponent();

        // The layout transform scales the content and the window is resized to match, so a scale
        // of 1.5 turns the 520x440 window into 780x660.
        var scale = AppGlobals.Shell?.UIScale ?? 1.0;
        UIScaler.ScaleX = UIScaler.ScaleY = scale;
        Width *= scale;
        Height *= scale;

        Loaded += (s, e) => RefreshDisplay();
        btnCopy.Click += BtnCopyOnClick;
        LicenseService.LicenseAcquired += OnLicenseAcquired;
        LicenseService.LicenseLost += OnLicenseLost;

        // Unsubscribing here stops the service from calling into a closed window and from holding
        // a reference to it.
        Closed += (s, e) =>
        {
            LicenseService.LicenseAcquired -= OnLicenseAcquired;
            LicenseService.LicenseLost -= OnLicenseLost;
            closed = true;
        };
    }

    private void RefreshDisplay()
    {
        var status = LicenseService.Status;
        version.Text = $"Gaea {App.GaeaVersion}";
        // When the service provides a hint, it prefixes the label, otherwise the generic "License
        // Key" is used.
        licenseKeyLabel.Text = string.IsNullOrWhiteSpace(LicenseService.LicenseHint)
            ? "License Key"
            : $"{LicenseService.LicenseHint} Key";
        licenseKey.Text = LicenseService.DisplayKey;
        licenseType.Text = LicenseService.LicenseType;
        this.status.Text = LicenseService.StatusText;
        user.Text = LicenseService.User;
        valid.Text = LicenseService.ValidDisplay;
        ReleaseLicense.Content = status.ReleaseAction;
        RefreshLicense.Content = status.RefreshAction;
        // Each button needs its status flag to allow the action, no operation running and the
        // window still open, and copying also needs a non-blank key.
        ReleaseLicense.IsEnabled = status.CanRelease && !busy && !closed;
        RefreshLicense.IsEnabled = status.CanRefresh && !busy && !closed;
        btnCopy.IsEnabled = !string.IsNullOrWhiteSpace(LicenseService.Key) && !busy && !closed;
    }

    private void OnLicenseAcquired()
    {
        // Only acquisitions of floating licenses cause a redraw.
        if (LicenseService.Kind != LicenseKind.Floating)
            return;

        DispatchRefresh(LicenseService.StatusText);
    }

    private void OnLicenseLost(string reason)
    {
        DispatchRefresh(reason);
    }

    private void DispatchRefresh(string reason)
    {
        if (closed)
            return;

        // Service events can be raised off the UI thread, so the redraw runs directly only when
        // already on the dispatcher thread and is queued otherwise.
        if (Dispatcher.CheckAccess())
            RefreshDisplay();
        else
            Dispatcher.BeginInvoke(new Action(RefreshDisplay));
    }

    /// <summary>
    /// The operation returns an error message, where null or whitespace means success, and success
    /// is shown only when no error came back.
    /// </summary>
    private async Task RunOperation(Func<Task<string>> operation, string success = null)
    {
        if (busy)
            return;

        busy = true;
        IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;

        string error;
        try
        {
            error = await operation();
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the user sees a generic message instead of
            // the exception text.
            Log.Error("License operation failed: {Type}", ex.GetType().Name);
            error = "The licensing operation failed. Please try again.";
        }
        finally
        {
            busy = false;
            Mouse.OverrideCursor = null;

            if (!closed)
            {
                IsEnabled = true;
                RefreshDisplay();
            }
        }

        if (closed)
            return;

        if (!string.IsNullOrWhiteSpace(error))
            MboxService.MBox(this, error, "License Management", MessageBoxButton.OK,
                QTaskDialogIcon.Warning, "", QTaskDialogIcon.Information);
        else if (success != null)
            MboxService.MBox(this, success, "License Management", MessageBoxButton.OK,
                QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
    }

    private void BtnCopyOnClick(object sender, RoutedEventArgs e)
    {
        LicenseService.CopyKeyToClipboard();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void ReleaseLicense_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
            return;

        if (LicenseService.Kind is LicenseKind.Floating)
        {
            // For floating licenses the dialog returns 0 for release seat and 1 for deauthorize,
            // and any other result such as cancel does nothing.
            var choice = TD.Show(Statuses.License_Release_Caption, Statuses.License_Release_Title, Statuses.License_Release_Msg, null,
                QTaskDialogIcon.Warning, true, Statuses.License_Release_btnRelease, Statuses.License_Release_btnDeauthorize);

            if (choice == 0)
            {
                await RunOperation(
                    async () => await LicenseService.ReleaseSeatAsync(),
                    "Floating seat released. Refresh to acquire another seat.");
            }
            else if (choice == 1)
            {
                await RunOperation(
                    async () => await LicenseService.DeauthorizeAsync(),
                    "License deauthorized.");
            }

            return;
        }

        // Non-floating licenses offer only deauthorization, behind a yes/no confirmation.
        var result = MboxService.MBox(this, Messages.License_Deauthorize_Msg,
            Messages.License_Deauthorize_Title, MessageBoxButton.YesNo, QTaskDialogIcon.Warning,
            Messages.License_Deauthorize_Footer, QTaskDialogIcon.Information);

        if (result.Result == QTaskDialogButtonResult.Yes)
            await RunOperation(
                async () => await LicenseService.DeauthorizeAsync(),
                "License deauthorized.");
    }

    private async void RefreshLicense_Click(object sender, RoutedEventArgs e)
    {
        await RunOperation(async () => await LicenseService.ReloadAsync());
    }

    private void LoadLicense_Click(object sender, RoutedEventArgs e)
    {
        // The licence source is a licence file, which the engine's licence service validates and loads.
        FileDialogs.Load("License files (*.lic)|*.lic", async path => await RunOperation(() => LicenseService.ActivateFromFileAsync(path)));
    }

    private void LicenseKey_OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        MboxService.MBox(this, LicenseService.DisplayKey + "\r\nClick to copy to clipboard.", "License Key",
            MessageBoxButton.OK, QTaskDialogIcon.Information);
    }

    private void btnDiagnoseLicense_OnClick(object sender, RoutedEventArgs e)
    {
        LicenseService.ReportDiagnosis();
    }
}
