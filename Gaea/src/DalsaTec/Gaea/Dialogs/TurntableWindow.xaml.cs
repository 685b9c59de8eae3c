/*
 * Dialog that collects turntable settings (output path, frame count and resolution) and records
 * the animation through Animator.TurntableAsync. The path and frame count are restored from
 * ProjectSession.SessionData on load and written back when the window closes. Record closes the
 * window first, resizes the viewport, waits, and can hide the grid. Its finally block then
 * restores the cursor, the viewport size and the grid.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Dark.Net;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Dialogs;

public partial class TurntableWindow : Window
{
    public TurntableWindow()
    {
        DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark, null);

        InitializeComponent();

        UIScaler.ScaleX = O.Shell.UIScale;
        UIScaler.ScaleY = O.Shell.UIScale;

        Width *= O.Shell.UIScale;
        Height *= O.Shell.UIScale;

        Loaded += TurntableWindow_Loaded;
        fbcTarget.ValueChanged += FbcTarget_ValueChanged;

        Closing += TurntableWindow_Closing;
    }

    private void TurntableWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // These keys are read back in Loaded, so the choices carry over to the next opening within
        // the session.
        ProjectSession.SessionData["TurntablePath"] = fbcTarget.SelectedItem;
        ProjectSession.SessionData["TurntableFrames"] = txtFrames.Text;
    }

    private void TurntableWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (ProjectSession.SessionData.ContainsKey("TurntableFrames"))
        {
            if (ProjectSession.SessionData["TurntableFrames"] is string frames)
            {
                txtFrames.Text = frames;
            }
        }

        if (ProjectSession.SessionData.ContainsKey("TurntablePath"))
        {
            if (ProjectSession.SessionData["TurntablePath"] is string path)
            {
                fbcTarget.SelectedItem = path;
            }
        }
        else
        {
            // With no stored path, the default is Screenshots\<project title>\<project title>-<4
            // random chars>-Turntable.png.
            fbcTarget.SelectedItem = $"{Paths.Screenshots}\\{PathHelper.GetFileTitle(ProjectSession.FileName)}\\{PathHelper.GetFileTitle(ProjectSession.FileName)}-{4.RandomChars()}-Turntable.png";
        }

        UpdatePathPreview();
    }

    private void FbcTarget_ValueChanged()
    {
        UpdatePathPreview();
    }

    private void UpdatePathPreview()
    {
        // Shows the first frame's name, so "out.png" appears as "out_0000.png". A path without
        // ".png" is shown unchanged.
        txbPreview.Text = fbcTarget.SelectedItem.Replace(".png", "_0000.png");
    }

    private async void BtnRecord_OnClick(object sender, RoutedEventArgs e)
    {
        // A frame count that is not a number does nothing, and the window stays open.
        if (!int.TryParse(txtFrames.Text, out var turntableFrames))
        {
            return;
        }

        // The output folder is created before the window closes.
        Directory.CreateDirectory(Path.GetDirectoryName(fbcTarget.SelectedItem));
        Close();

        Int2 res = new Int2(1280, 720);

        // Index 1 is square 1280×1280, indexes 2–4 are 1080p, 1440p and 2160p, and index 0 or any
        // other value is 1280×720.
        switch (cboResolution.SelectedIndex)
        {
            case 1: res = new Int2(1280, 1280); break;
            case 2: res = new Int2(1920, 1080); break;
            case 3: res = new Int2(2560, 1440); break;
            case 4: res = new Int2(3840, 2160); break;
            default: res = new Int2(1280, 720); break;
        }

        O.ViewportArea.Recording = false;
        O.Viewport.Width = res.X;
        O.Viewport.Height = res.Y;

        // Recording starts only after a 1.5 second pause that follows the resize.
        await Task.Delay(1500);

        var isShowGridOriginalState = false;

        // The grid is restored only when it was hidden here, and it is then restored from the user
        // options rather than from its earlier state.
        if (WPF.IsChecked(chkHideDecorations))
        {
            isShowGridOriginalState = true;
            O.Viewport.SetGrid(false, false);
        }

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The base path is passed without the ".png" extension.
            await Animator.TurntableAsync(turntableFrames, fbcTarget.SelectedItem.Replace(".png", ""));
        }
        catch (Exception ex)
        {
            // Errors are reported in a message box, and the finally block still restores the
            // viewport.
            MessageBox.Show(ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            // NaN returns Width and Height to automatic sizing.
            O.Viewport.Width = double.NaN;
            O.Viewport.Height = double.NaN;

            if (isShowGridOriginalState)
            {
                O.Viewport.SetGrid(User.Options.Viewport.ShowGrid, User.Options.Viewport.ShowGround);
            }
        }
    }
}
