// ErrorDialogs: logs a failed editor action and tells the user, unless the user cancelled it.
using System.Windows;
using Serilog;

namespace DalsaTec.Gaea;

internal static class ErrorDialogs
{
    internal static void ShowErrorIfNotCanceled(Exception ex, string title)
    {
        if (ex is OperationCanceledException) return;
        Log.Error(ex, title);
        MboxService.MBox(O.Shell, ex.Message, title, MessageBoxButton.OK, QTaskDialogIcon.Error);
    }
}
