using System.Threading.Tasks;
using System.Windows;

namespace DalsaTec.Gaea;

/// <summary>
/// Shows a QTaskDialogWindow modally and returns the button the user chose. Calls from other
/// threads are run on the UI thread. Closing the window without a button counts as its cancel
/// button.
/// </summary>
public static class QTaskDialog
{
    public static QTaskDialogResult Show(Window? owner, QTaskDialogOptions options)
    {
        var dispatcher = owner?.Dispatcher ?? Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => Show(owner, options));
        }

        var window = new QTaskDialogWindow(options);
        // A window can own the dialog only once it has been shown.
        if (owner is { IsVisible: true })
        {
            window.Owner = owner;
        }

        window.ShowDialog();
        return window.Result ?? new QTaskDialogResult(options.CancelButtonId ?? string.Empty, false, QTaskDialogButtonResult.Cancel);
    }

    public static Task<QTaskDialogResult> ShowAsync(Window? owner, QTaskDialogOptions options)
    {
        var dispatcher = owner?.Dispatcher ?? Application.Current.Dispatcher;
        return dispatcher.InvokeAsync(() => Show(owner, options)).Task;
    }
}
