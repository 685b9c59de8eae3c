/*
 * Shows a progress window that follows the static AppTaskQueue: once loaded it subscribes to the
 * queue's progress and text events, and Closing or Dispose detach them again. Every UI change is
 * queued onto the window's dispatcher at Render priority, whether it comes from those events or
 * from SetValue, SetText and SetTitle. The titled constructor scales the window and shows it at
 * once. The cancel button asks O.Shell to cancel or reset, then disposes the dialog.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Dark.Net;
using Microsoft.VisualBasic;
using Ookii.CommandLine.Support;
using Serilog;
using ListBox = System.Windows.Controls.ListBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBox = System.Windows.Controls.TextBox;
using WinFormsApp = System.Windows.Forms.Application;

namespace DalsaTec.Gaea.Dialogs;

/// <summary>
/// Interaction logic for ProgressDialog.xaml
/// </summary>
public partial class ProgressDialog : Window, IDisposable
{
    public ProgressDialog()
    {
        InitializeComponent();
        Loaded += ProgressDialog_Loaded;
        Closing += ProgressDialog_Closing;
    }
    
    /// <summary>
    /// Unlike the parameterless constructor, this one applies O.Shell.UIScale, sets the bar mode
    /// and both texts, and shows the window before returning.
    /// </summary>
    public ProgressDialog(string title,string text = "Please wait, this may take some time...",
        bool isIndeterminate = false)
    {
        InitializeComponent();
        try
        {
            UIScaler.ScaleX = O.Shell.UIScale;
            UIScaler.ScaleY = O.Shell.UIScale;
            // Width and Height are multiplied as well, so with a scale of 1.5 a window 400 wide
            // becomes 600 wide.
            Width *= O.Shell.UIScale;
            Height *= O.Shell.UIScale;
        }
        catch (Exception e)
        {
            // A failure here is only logged, and the window keeps whatever scaling was applied
            // before the failure.
            Log.Error(e.ToString());
        }

        // The queue events are attached only when Loaded fires, which the Show call below
        // triggers.
        Loaded += ProgressDialog_Loaded;
        Closing += ProgressDialog_Closing;
        p.IsIndeterminate = isIndeterminate;
        label.Text = text;
        this.title.Text = title;
        Show();
    }

    private void ProgressDialog_Loaded(object sender, RoutedEventArgs e)
    {
        AppTaskQueue.ProgressUpdated += Progress_ProgressUpdated;
        AppTaskQueue.ProgressTextChanged += Progress_ProgressTextChanged;
    }

    private void Progress_ProgressTextChanged(string text)
    {
        // BeginInvoke queues the change and returns at once, so the label changes later on the UI
        // thread, not during this call.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            () => { label.Text = text; });
    }

    private void Progress_ProgressUpdated()
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            DoUpdateProgress);
    }

    /// <summary>
    /// Reads AppTaskQueue.Amount when the queued update runs, not when the event fired, so the bar
    /// shows the latest amount.
    /// </summary>
    private void DoUpdateProgress()
    {
        try
        {
            if (!double.IsInfinity(AppTaskQueue.Amount) || 
                !float.IsInfinity(AppTaskQueue.Amount))
            {
                p.Value = AppTaskQueue.Amount;
            }
        }
        catch (Exception)
        {
            // WE DON'T CARE IF THIS FAILS
        }
    }

    /// <summary>
    /// Detaches from the static queue so it stops posting updates to a window that is closing.
    /// </summary>
    private void ProgressDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        AppTaskQueue.ProgressTextChanged -= Progress_ProgressTextChanged;
        AppTaskQueue.ProgressUpdated-= Progress_ProgressUpdated;
    }

    /// <summary>
    /// Switches the bar to determinate first, so a dialog opened as indeterminate starts showing
    /// the value.
    /// </summary>
    public void SetValue(double value)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            () =>
            {
                p.IsIndeterminate = false;
                p.Value = value;
            });
    }

    public void SetText(string s)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            () =>
            {  label.Text = s;  });
    }

    public void SetTitle(string s)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            () => { title.Text = s; });

    }

    /// <summary>
    /// The cancel request goes to O.Shell first, and then Dispose detaches the handlers and closes
    /// the window.
    /// </summary>
    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    { 
        O.Shell.CommandCancelOrReset();
        Dispose();
    }
    
    public void Dispose()
    {
        // Detaches here as well, because Close is skipped for a window that was never loaded or
        // shown, so Closing would not run.
        AppTaskQueue.ProgressTextChanged -= Progress_ProgressTextChanged;
        AppTaskQueue.ProgressUpdated-= Progress_ProgressUpdated;
        // Close is called only while the window is still loaded or shown.
        if(IsLoaded || IsVisible)
        {
            Close();
        }
    }
}
