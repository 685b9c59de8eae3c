using System;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Protocol;

internal static class ProtocolHandler
{
    public static bool TryParse(string uri, out string action, out string value)
    {
        action = string.Empty;
        value = string.Empty;

        if (string.IsNullOrWhiteSpace(uri) || uri.Length > 2048 ||
            !uri.StartsWith(ProtocolConstants.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var span = uri.AsSpan(ProtocolConstants.Scheme.Length);
        int separator = span.IndexOf(':');
        if (separator <= 0 || separator == span.Length - 1)
            return false;

        action = span[..separator].ToString().ToLowerInvariant();
        value = span[(separator + 1)..].ToString().TrimEnd('/');
        return true;
    }

    public static void Handle(string uri)
    {
        if (!TryParse(uri, out string action, out string value))
            return;

        // Confirm with the user before executing the command
        var result = MboxService.MBox(O.Shell,
            $"An outside source is trying to execute the following command:" +
            $"\n\n{uri}\n\n" +
            $"Do you want to allow it?",
            "Execute Command?",
            System.Windows.MessageBoxButton.YesNo,
            QTaskDialogIcon.Warning,
            "Only allow commands from sources you trust.",
            QTaskDialogIcon.Information);

        // Only a No result stops here; any other result continues to the dispatch.
        if (result.Result == QTaskDialogButtonResult.No)
            return;

        switch (action)
        {
            case "share":
                HandleShare(value);
                break;
            case "activate":
                HandleActivation(value);
                break;
            case "command":
                HandleCommand(value);
                break;
        }
    }

    private static void HandleShare(string slug)
    {
    }

    private static void HandleActivation(string serial)
    {
        // The task is discarded, so activation is neither awaited nor its failure observed here.
        _ = LicenseService.ActivateAsync(serial);
    }

    private static void HandleCommand(string command)
    {
        // Runs the command later on the UI thread at Render priority; Handle returns at once.
        O.Shell!.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            DalsaTec.Gaea.Commands.QActions.Execute(command);
        }));
    }
}
