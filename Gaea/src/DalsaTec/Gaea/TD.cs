/*
 * Offers short static calls that show QTaskDialog dialogs owned by the application's active window
 * or main window. Each public helper builds a list of buttons and passes it to ShowResult, which
 * fills in the options and shows the dialog. The helpers then map the chosen button id back either
 * to a button from the list or to its position in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Small wrapper around QTaskDialog that keeps the application code closer to MessageBox-style calls.
    /// </summary>
    public static class TD
    {
        /// <summary>
        /// Each text gets a Normal button whose id is its index as a string, and Cancel is appended
        /// after them when requested. For example, "Save" and "Discard" with addCancel give ids "0"
        /// and "1" followed by Cancel.
        /// </summary>
        internal static int Show(string caption, string heading, string text, string footnote, QTaskDialogIcon icon, bool addCancel, params string[] buttons)
        {
            var buttonModels = buttons.Select((button, index) => QTaskDialogButton.Normal(index.ToString(), button)).ToList();
            if (addCancel)
            {
                buttonModels.Add(QTaskDialogButton.Cancel());
            }

            var result = ShowResult(caption, heading, text, footnote, icon, null, buttonModels);
            // The return value is the clicked button's position in the list: 1 for "Discard"
            // above, 2 for the appended Cancel, and -1 if the returned id is not in the list.
            return buttonModels.FindIndex(b => b.Id == result.ButtonId);
        }

        internal static QTaskDialogButton Show(string caption, string heading, string text, string footnote, QTaskDialogIcon icon, QTaskDialogButton defaultButton, IEnumerable<QTaskDialogButton> buttons)
        {
            var buttonList = buttons.ToList();
            var result = ShowResult(caption, heading, text, footnote, icon, defaultButton, buttonList);
            // An id that is not in the list comes back as a new Normal button with that id as its
            // text.
            return buttonList.FirstOrDefault(b => b.Id == result.ButtonId) ?? QTaskDialogButton.Normal(result.ButtonId, result.ButtonId);
        }

        internal static QTaskDialogButton YesNo(string caption, string heading, string text, string footnote = "", QTaskDialogIcon icon = QTaskDialogIcon.Information, QTaskDialogButton defaultButton = null)
        {
            return Show(caption, heading, text, footnote, icon, defaultButton, QTaskDialogButton.YesNo());
        }

        internal static QTaskDialogButton OkCancel(string caption, string heading, string text, string footnote, QTaskDialogIcon icon, QTaskDialogButton defaultButton = null)
        {
            return Show(caption, heading, text, footnote, icon, defaultButton, QTaskDialogButton.OkCancel());
        }

        internal static QTaskDialogButton Ok(string caption, string heading, string text, string footnote = "")
        {
            // The default is a new Close instance. ResolveDefaultButtonId matches it by Id, not by
            // reference, so it still selects the listed Close button.
            return Show(caption, heading, text, footnote, QTaskDialogIcon.Information, QTaskDialogButton.Close(), new[] { QTaskDialogButton.Close() });
        }

        /// <summary>A one-button (Close) notice that something went well.</summary>
        internal static QTaskDialogButton Success(string caption, string heading, string text, string footnote = "", QTaskDialogIcon icon = QTaskDialogIcon.Success, QTaskDialogButton defaultButton = null)
        {
            return Show(caption, heading, text, footnote, icon, defaultButton ?? QTaskDialogButton.Close(), new[] { QTaskDialogButton.Close() });
        }

        private static QTaskDialogResult ShowResult(string caption, string heading, string text, string footnote, QTaskDialogIcon icon, QTaskDialogButton defaultButton, List<QTaskDialogButton> buttons)
        {
            // An empty list gets an Ok button added in place. This way the caller's list, which is
            // later used for index or id lookup, contains it too.
            if (buttons.Count == 0)
            {
                buttons.Add(QTaskDialogButton.Ok());
            }

            string defaultButtonId = ResolveDefaultButtonId(defaultButton, buttons);
            string cancelButtonId = ResolveCancelButtonId(buttons);

            var options = new QTaskDialogOptions
            {
                Title = caption,
                MainInstruction = heading,
                Content = text,
                FooterText = string.IsNullOrWhiteSpace(footnote) ? null : footnote,
                Icon = icon,
                Buttons = buttons,
                DefaultButtonId = defaultButtonId,
                CancelButtonId = cancelButtonId,
                AllowHyperlinks = true,
                ButtonLayout = ResolveButtonLayout(buttons),
                LinkClicked = link => WPF.OpenLink(link.Href)
            };

            return QTaskDialog.Show(GetOwner(), options);
        }

        private static string ResolveDefaultButtonId(QTaskDialogButton defaultButton, IReadOnlyList<QTaskDialogButton> buttons)
        {
            // A requested default is used only if an enabled button in the list has the same Id.
            // Otherwise the choice falls back to the first enabled Primary button, then to the
            // first enabled button.
            if (defaultButton != null && buttons.Any(b => b.Id == defaultButton.Id && b.IsEnabled))
            {
                return defaultButton.Id;
            }

            return buttons.FirstOrDefault(b => b.Kind == QTaskDialogButtonKind.Primary && b.IsEnabled)?.Id
                   ?? buttons.FirstOrDefault(b => b.IsEnabled)?.Id;
        }

        private static string ResolveCancelButtonId(IReadOnlyList<QTaskDialogButton> buttons)
        {
            // The checks run in this order: Result Cancel or Close, then Id "cancel", "close" or
            // "no", each only for enabled buttons. The result is null when none match.
            return buttons.FirstOrDefault(b => (b.Result == QTaskDialogButtonResult.Cancel || b.Result == QTaskDialogButtonResult.Close) && b.IsEnabled)?.Id
                   ?? buttons.FirstOrDefault(b => b.Id.Equals("cancel", StringComparison.OrdinalIgnoreCase) && b.IsEnabled)?.Id
                   ?? buttons.FirstOrDefault(b => b.Id.Equals("close", StringComparison.OrdinalIgnoreCase) && b.IsEnabled)?.Id
                   ?? buttons.FirstOrDefault(b => b.Id.Equals("no", StringComparison.OrdinalIgnoreCase) && b.IsEnabled)?.Id;
        }

        private static QTaskDialogButtonLayout ResolveButtonLayout(IReadOnlyList<QTaskDialogButton> buttons)
        {
            bool useCommandLinks = buttons.Any(b => !string.IsNullOrWhiteSpace(b.Description) || b.Size == QTaskDialogButtonSize.CommandLink);
            return useCommandLinks ? QTaskDialogButtonLayout.CommandLinks : QTaskDialogButtonLayout.Classic;
        }

        private static Window GetOwner()
        {
            // The owner is the application's active window, otherwise its main window. It is null
            // when there is no current Application.
            return System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                   ?? System.Windows.Application.Current?.MainWindow;
        }
    }
}
