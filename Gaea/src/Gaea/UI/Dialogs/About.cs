/*
 * Shows an About dialog with the program's version, replaced by channel and build text when an
 * update channel above zero is set. It offers two command-link actions. Each action asks for
 * confirmation in a second dialog, and if confirmed it runs an Updater action and then ends the
 * process.
 */
using System;
using System.Windows;
using Gaea.UI.Controls.Ookii;
using TaskDialog = Ookii.Dialogs.Wpf.TaskDialog;

namespace Gaea.UI.Dialogs;

public static class About
{
    public static void Show(Window w)
    {
        // If there is no entry assembly, the version part is empty and the text ends at "Gaea v".
        var version = $"Gaea v{System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version}";
        if ((int)Updater.GetChannel() > 0)
        {
            var channel = Updater.GetChannelName(Updater.GetChannel());
            var build = Updater.GetBuildInfo(0);
            // The build text needs at least one '-', or Split(sp)[1] throws; with "x-42" the piece
            // kept is "42".
            char[] sp = new char[1] { '-' };
            version = channel + "[version-separator]" + build.Split(sp)[1].Replace("[build-suffix]", "");
        }
        // The icon is disposed when Show returns, after the modal dialog has closed.
        using var aboutIcon = new System.Drawing.Icon("[about-icon-path]");
        using var taskDialog = new TaskDialog
        {
            WindowTitle = "[about-title]" + AppInfo.Version?.ToString(),
            Content = version + "[about-content]",
            CustomMainIcon = aboutIcon,
            MainIcon = TaskDialogIcon.Custom,
            Footer = "[about-footer]",
            ExpandedInformation = "[about-details]",
            AllowDialogCancellation = true,
            EnableHyperlinks = true,
            ExpandFooterArea = false,
            Buttons = { new TaskDialogButton("[first-action-link]"), new TaskDialogButton("[second-action-link]"), new TaskDialogButton(ButtonType.Close) { Default = true } },
            ButtonStyle = TaskDialogButtonStyle.CommandLinks
        };
        // The dialog is modal to w, so this call blocks until the user closes it.
        var result = taskDialog.ShowDialog(w);
        // Only the two command links are custom buttons; Close or cancellation ends here with
        // nothing done.
        if (result.ButtonType == ButtonType.Custom)
        {
            // The clicked link is identified by the prefix of its text.
            if (result.Text.StartsWith("[first-action-prefix]"))
            {
                var taskDialog2 = new TaskDialog
                {
                    MainInstruction = "[confirm-instruction]",
                    WindowTitle = "[first-action-title]",
                    Content = "[first-action-content]",
                    MainIcon = TaskDialogIcon.Warning,
                    FooterIcon = TaskDialogIcon.Information,
                    ExpandedControlText = "[first-action-details]",
                    AllowDialogCancellation = true,
                    Buttons = { new TaskDialogButton(ButtonType.Ok) { Text = "[first-action-confirm]" }, new TaskDialogButton(ButtonType.Cancel) }
                };
                if (taskDialog2.ShowDialog().ButtonType != ButtonType.Cancel)
                {
                    // The process exits with code 0 right after the action runs.
                    Updater.RunFirstAction(); Environment.Exit(0);
                }
            }
            // If the first action was confirmed, the process has already exited before this check.
            if (result.Text.StartsWith("[second-action-prefix]"))
            {
                var taskDialog3 = new TaskDialog
                {
                    MainInstruction = "[confirm-instruction]",
                    WindowTitle = "[second-action-title]",
                    Content = "[second-action-content]",
                    MainIcon = TaskDialogIcon.Warning,
                    FooterIcon = TaskDialogIcon.Information,
                    ExpandedControlText = "[second-action-details]",
                    AllowDialogCancellation = true,
                    Buttons = { new TaskDialogButton(ButtonType.Ok) { Text = "[second-action-confirm]" }, new TaskDialogButton(ButtonType.Cancel) }
                };

                // Any result other than Cancel counts as confirmation.
                if (taskDialog3.ShowDialog().ButtonType != ButtonType.Cancel)
                {
                    Updater.RunSecondAction(); Environment.Exit(0);
                }
            }
        }
    }
}
