/*
 * Activates a license either from a key typed into Txn or from a file chosen in fileBrowser or
 * dropped on the window. The list selection decides which of the two inputs stays in the dock.
 * Activate_Click reads the same selection index to send file types to AuthorizeLicense and key
 * types to LicenseService.ActivateAsync. The window scales itself, can be dragged or maximized by
 * clicking anywhere on it, and reports the activation result through MboxService.
 */
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Dialogs;

public partial class Authorize : Window
{
    public Authorize()
    {
        InitializeComponent();
        TextBoxFocusHelper.RegisterFocus(Txn);
        // When O.Shell is null, a scale of 1.1 is used for both the transform and the window size.
        UIScaler.ScaleX = O.Shell?.UIScale ?? 1.1;
        UIScaler.ScaleY = O.Shell?.UIScale ?? 1.1;
        this.Width = this.Width * (O.Shell?.UIScale ?? 1.1);
        this.Height = this.Height * (O.Shell?.UIScale ?? 1.1);
        AllowDrop = true;
        this.Drop += Authorize_Drop;
        // A double click toggles between maximized and normal, and a single click starts a drag.
        // Any exception thrown here, such as DragMove failing when the left button is no longer
        // down, is swallowed.
        MouseLeftButtonDown += (a, b) =>
        {
            try
            {
                if (b.ClickCount == 2)
                {
                    if (this.WindowState is WindowState.Maximized)
                    {
                        WindowState = WindowState.Normal;
                    }
                    else
                    {
                        WindowState = WindowState.Maximized;
                    }
                }
                else if (b.ClickCount == 1)
                {
                    DragMove();
                }
            }
            catch
            {
            };
        };
        Loaded += Authorize_Loaded;
    }

	private void Authorize_Loaded(object? sender, RoutedEventArgs e)
	{
	}

	private void Authorize_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped path is used and a directory is ignored. A drop with no file list
        // returns at once.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) { return; }
        if (Directory.Exists(files[0])) { return; }
        var file = files[0];
        AuthorizeLicense(file);
    }
    private void AuthorizeLicense(string file)
    {
    }
    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {

        // Selections 2 and 3 pass the path from fileBrowser and skip the key activation below.
        switch (lstLicenseType.SelectedIndex)
        {
            case 2:
            case 3:
                AuthorizeLicense(fileBrowser.SelectedItem);
                return;
        }
        var txt = Txn.Text;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var res = await LicenseService.ActivateAsync(txt);
            // A non-null string from ActivateAsync is the failure message to show, and null means
            // the activation succeeded.
            if(res is not null)
            {
                Log.Information(res);
                MboxService.MBox(this, res, Messages.Authorize_ActivationFailed_Title, MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
            }
            else
            {
                // Awaiting an empty action at Render priority lets pending layout and rendering
                // finish before the success box opens.
                await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => { }));
                MboxService.MBox(this, Messages.Authorize_ActivationSuccess_Msg, Messages.Authorize_ActivationSuccess_Title, MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null!;
            Serilog.Log.Fatal("License error handling failed.");
            Serilog.Log.Fatal(ExceptionFormatter.Format(ex));
            Serilog.Log.Fatal(ex.Message);
            DialogResult = false;
            // An exception whose message mentions userKey gets the localized server-failure text,
            // while any other shows its own message.
            if (ex.Message.Contains("userKey"))
            {
                MboxService.MBox(this, Messages.Authorize_ServerFailure_Msg, Messages.Authorize_ServerFailure_Title, MessageBoxButton.OK, QTaskDialogIcon.Error, "", QTaskDialogIcon.Information);
            }
            else
            {
                MboxService.MBox(this, ex.Message, "Activation Failed", MessageBoxButton.OK, QTaskDialogIcon.Error, "", QTaskDialogIcon.Information);
            }
        }
        Mouse.OverrideCursor = null!;
    }

    private bool DeleteOldLicense()
    {
        try
        {
            return true;
        }
        catch (Exception ex)
        {
			Serilog.Log.Error(ex.Message);
            return false;
        }
    }

    private void LstLicenseType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each choice removes the input it does not use: 0 and 1 remove fileBrowser, and 2 and 3
        // remove Txn.
        switch (lstLicenseType.SelectedIndex)
        {
            case 0:
                dock.Children.Remove(fileBrowser);
                break;
            case 1:
                dock.Children.Remove(fileBrowser);
                break;
            case 2:
            case 3:
                dock.Children.Remove(Txn);
                break;
        }
    }
}
