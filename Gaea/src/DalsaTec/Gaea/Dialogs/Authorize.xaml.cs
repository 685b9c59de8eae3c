/*
 * Activates a license from a typed key, a floating key or a dropped license file, and closes with
 * a true dialog result on success. Activate_Click branches on the license type index and calls
 * LicenseService. It then reads ActiveLicense to confirm the result.
 */
using Serilog;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Resources.Localization;
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using QTaskDialog;

namespace DalsaTec.Gaea.Dialogs;

public partial class Authorize
{
    /// <summary>
    /// Set while an activation is running, so clicks that arrive during the awaited call are
    /// ignored.
    /// </summary>
    private bool authorizing;

    public Authorize()
    {
        InitializeComponent();
        TextBoxFocusHelper.RegisterFocus(LicenseKeyBox);

        // Without a shell, both the content and the window size fall back to a factor of 1.1.
        UIScaler.ScaleX = AppGlobals.Shell?.UIScale ?? 1.1f;
        UIScaler.ScaleY = AppGlobals.Shell?.UIScale ?? 1.1f;

        Width = Width * (AppGlobals.Shell?.UIScale ?? 1.1f);
        Height = Height * (AppGlobals.Shell?.UIScale ?? 1.1f);

        AllowDrop = true;
        Drop += Authorize_Drop;

        MouseLeftButtonDown += (_, _) => DragMove();

        Loaded += Authorize_Loaded;
    }

    private void Authorize_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void Authorize_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped)
            {
                // Only a single dropped file is accepted; several files, or one whose name does
                // not end in ".gaea" in that exact case, get the same message.
                if (dropped.Length == 1)
                {
                    if (dropped[0].EndsWith(".gaea"))
                    {
                        fileBrowser.SelectedItem = dropped[0];
                        // Index 2 is the selection Activate_Click treats as file activation, and
                        // the paste button is turned off while it is chosen.
                        lstLicenseType.SelectedIndex = 2;
                        this.btnPaste.IsEnabled = false;
                    }
                    else
                    {
                        MboxService.MBox(this, Messages.Authorize_Drop_Content, Messages.Authorize_Drop_Title);
                    }
                }
                else
                {
                    MboxService.MBox(this, Messages.Authorize_Drop_Content, Messages.Authorize_Drop_Title);
                }
            }
        }
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so the UI stays responsive during the await, and this flag is
        // what prevents a second, overlapping activation.
        if (authorizing) return;
        authorizing = true;
        Mouse.OverrideCursor = Cursors.Wait;

        try
        {
            string? error;

            if (lstLicenseType.SelectedIndex == 2)
            {
                error = await LicenseService.ActivateFromFileAsync(fileBrowser.SelectedItem);
            }
            else
            {
                string? key = LicenseKeyBox.Text?.Trim();
                // Index 1 requires a key starting with G3F in any letter case, and a null or empty
                // key fails this check. Other indexes pass the trimmed key straight to
                // ActivateAsync.
                if (lstLicenseType.SelectedIndex == 1 &&
                    key?.StartsWith("G3F", StringComparison.OrdinalIgnoreCase) != true)
                {
                    error = "Enter an online floating license key (G3F).";
                }
                else
                {
                    error = await LicenseService.ActivateAsync(key);
                }
            }

            var licence = LicenseService.ActiveLicense;

            // The wait cursor is cleared before any message box appears; the finally block clears
            // it again on the exception path.
            Mouse.OverrideCursor = null;

            // Activation counts as successful only when there is no error and ActiveLicense is
            // also set.
            if (error != null || licence == null)
            {
                MboxService.MBox(this,
                     error ?? "No valid license was acquired.",
                     Messages.Authorize_ActivationFailed_Title,
                     MessageBoxButton.OK, QTaskDialogIcon.Information);
                return;
            }

            // Refresh the shell title so it reflects the newly activated edition.
            try
            {
                // A failure while retitling the shell is logged and does not stop the success
                // report.
                AppGlobals.Shell?.UpdateEditionTitle();
            }
            catch (Exception ex)
            {
                Log.Error(ExceptionText.Escape(ex.ToString()));
            }

            // The expiry date uses the current culture's short date pattern, and a license without
            // one shows Never.
            MboxService.MBox(this,
                       $"Your license has been successfully authorized.\n\n" +
                       $"Product: Gaea\n" +
                       $"Edition: {LicenseService.GetActiveEdition()}\n" +
                       $"License Type: {licence.Type}\n" +
                       $"Licensed To: {licence.Licensee?.Name}\n" +
                       $"Expires: {licence.ExpireDate?.ToString("d") ?? "Never"}\n\n" +
                       $"You can now use all the features available in your edition.",
                       "License Authorized",
                       MessageBoxButton.OK, QTaskDialogIcon.Information,
                       "You can view or manage your license at any time from the License Manager.");

            // Lets the caller of ShowDialog see that activation succeeded.
            DialogResult = true;
            Close();

        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message or stack trace.
            Log.Error("Authorization dialog failed: {Type}", ex.GetType().Name);
            MboxService.MBox(this, "Authorization could not be completed. Please try again.", Messages.Authorize_ActivationFailed_Title);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            authorizing = false;
        }
    }

    private void LstLicenseType_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
    }
}
