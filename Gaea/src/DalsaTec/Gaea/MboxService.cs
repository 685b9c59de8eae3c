/*
 * Shows MessageBox-style dialogs with QTaskDialog, starting from a WPF window or a control inside
 * one. Each public or internal entry point builds its button list from a MessageBoxButton value,
 * with optional extra buttons. It then picks the default button, cancel button and layout from
 * that list and passes everything through ShowDialog. ShowDialog runs on the UI thread and returns
 * a result whose button id FindButton maps back to a button object. Masterbox also returns the
 * verification checkbox state and can react to hyperlink clicks using the dialog window it
 * receives while the dialog is being created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Message box helpers that show their dialogs through QTaskDialog.
    /// </summary>
    public static class MboxService
    {
        /// <summary>
        /// Window.GetWindow returns null when the control is not hosted in a window. In that case
        /// the dialog has no owner and ShowDialog centers it on the screen.
        /// </summary>
        internal static QTaskDialogButton MBox(this UserControl w, string message, string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, QTaskDialogIcon tdi = QTaskDialogIcon.Information)
        {
            return Window.GetWindow(w).MBox(message, title, mbb, tdi, string.Empty, QTaskDialogIcon.Information);
        }

        /// <summary>
        /// The title fills both the window title and the main instruction. A blank footer becomes
        /// null so that no footer is shown.
        /// </summary>
        internal static QTaskDialogButton MBox(this Window w, string message, string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, QTaskDialogIcon tdi = QTaskDialogIcon.Information, string footer = "", QTaskDialogIcon icon = QTaskDialogIcon.Information)
        {
            var buttons = CreateButtons(mbb);
            var options = new QTaskDialogOptions
            {
                Title = title,
                MainInstruction = title,
                Content = message,
                FooterText = string.IsNullOrWhiteSpace(footer) ? null : footer,
                Icon = tdi,
                Buttons = buttons,
                DefaultButtonId = ResolveDefaultButtonId(buttons),
                CancelButtonId = ResolveCancelButtonId(buttons),
                AllowHyperlinks = true,
                ButtonLayout = ResolveButtonLayout(buttons),
                LinkClicked = link => WPF.OpenLink(link.Href)
            };

            var result = ShowDialog(w, options);
            // FindButton returns the matching instance from this same list when one exists, so
            // callers can compare the result with the buttons CreateButtons built.
            return FindButton(buttons, result.ButtonId);
        }

        /// <summary>
        /// Pairs the state of the verification checkbox with the button that closed the dialog.
        /// </summary>
        public struct TaskDialogResult
        {
            public bool Option;
            public QTaskDialogButton TaskDialogButton;

            public TaskDialogResult(bool option, QTaskDialogButton taskDialogButton)
            {
                Option = option;
                TaskDialogButton = taskDialogButton;
            }
        }

        public static TaskDialogResult Masterbox(this Window w, string message, string verificationtext = "", string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, QTaskDialogIcon tdi = QTaskDialogIcon.Information, bool showExpanded = false, string expandedText = "", string expanderText = "See more", List<QTaskDialogButton> extraButtons = null, Action func = null, bool stayOnFunc = false)
        {
            var buttons = CreateButtons(mbb);
            // Extra buttons go after the standard ones. Because the default and cancel buttons
            // resolve to the first match, a standard Primary or cancel-type button wins over an
            // extra one.
            if (extraButtons != null)
            {
                buttons.AddRange(extraButtons);
            }

            // This stays null until ShowDialog passes the created window to the callback. The link
            // handler reads it only when a link is clicked, after that assignment.
            QTaskDialogWindow dialog = null;
            var options = new QTaskDialogOptions
            {
                Title = title,
                MainInstruction = title,
                Content = message,
                VerificationText = string.IsNullOrWhiteSpace(verificationtext) ? null : verificationtext,
                Icon = tdi,
                Buttons = buttons,
                DefaultButtonId = ResolveDefaultButtonId(buttons),
                CancelButtonId = ResolveCancelButtonId(buttons),
                AllowHyperlinks = true,
                ExpandedContent = string.IsNullOrWhiteSpace(expandedText) ? null : expandedText,
                ExpandedHeader = expanderText,
                ButtonLayout = ResolveButtonLayout(buttons),
                LinkClicked = link =>
                {
                    // Unless stayOnFunc is set, a link click first raises Click on the first
                    // enabled button in the dialog's button panel. It then runs func if one was
                    // given, and opens the link otherwise.
                    if (!stayOnFunc)
                    {
                        ClickFirstEnabledButton(dialog);
                    }

                    if (func != null)
                    {
                        func();
                    }
                    else
                    {
                        WPF.OpenLink(link.Href);
                    }
                }
            };

            // The callback runs before the window is shown, so dialog is set before any hyperlink
            // can be clicked.
            var result = ShowDialog(w, options, showExpanded, d => dialog = d);
            return new TaskDialogResult
            {
                Option = result.VerificationChecked,
                TaskDialogButton = FindButton(buttons, result.ButtonId)
            };
        }

        public static QTaskDialogButton MboxFull(this Window w, string message, string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, QTaskDialogIcon tdi = QTaskDialogIcon.Information, bool showExpanded = false, string expandedText = "", string expanderText = "See more", List<QTaskDialogButton> extraButtons = null, Action func = null, bool stayOnFunc = false)
        {
            // Passing empty verification text turns VerificationText into null, so no checkbox is
            // offered and only the button is returned.
            return w.Masterbox(message, string.Empty, title, mbb, tdi, showExpanded, expandedText, expanderText, extraButtons, func, stayOnFunc).TaskDialogButton;
        }

        private static QTaskDialogResult ShowDialog(Window owner, QTaskDialogOptions options, bool showExpanded = false, Action<QTaskDialogWindow> created = null)
        {
            // When called from another thread, this runs the same method synchronously on the
            // application's dispatcher thread. There CheckAccess passes and the dialog is created.
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                return System.Windows.Application.Current.Dispatcher.Invoke(() => ShowDialog(owner, options, showExpanded, created));
            }

            var dialog = new QTaskDialogWindow(options)
            {
                Owner = owner,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            };

            created?.Invoke(dialog);
            if (showExpanded)
            {
                // The expander is opened only after the window has loaded. A dialog without an
                // Expander named DetailsExpander stays collapsed.
                dialog.Loaded += (_, _) =>
                {
                    if (dialog.FindName("DetailsExpander") is Expander expander)
                    {
                        expander.IsExpanded = true;
                    }
                };
            }

            dialog.ShowDialog();
            // If the window closed without setting a Result, this builds one. Its id is the cancel
            // id, otherwise the default id, otherwise the first button's id, otherwise the literal
            // "cancel", and it keeps the checkbox state held in the options.
            return dialog.Result ?? new QTaskDialogResult(options.CancelButtonId ?? options.DefaultButtonId ?? options.Buttons.FirstOrDefault()?.Id ?? "cancel", options.VerificationChecked, QTaskDialogButtonResult.Custom);
        }

        private static List<QTaskDialogButton> CreateButtons(MessageBoxButton mbb)
        {
            // Any value not matched below, including OK, gives a single OK button. The underscore
            // marks the WPF access key, and the first button is always Primary.
            return mbb switch
            {
                MessageBoxButton.OKCancel => new List<QTaskDialogButton>
                {
                    QTaskDialogButton.Ok("_OK", QTaskDialogButtonKind.Primary),
                    QTaskDialogButton.Cancel("_Cancel", QTaskDialogButtonKind.Secondary)
                },
                MessageBoxButton.YesNoCancel => new List<QTaskDialogButton>
                {
                    QTaskDialogButton.Yes("_Yes", QTaskDialogButtonKind.Primary),
                    QTaskDialogButton.No("_No", QTaskDialogButtonKind.Secondary),
                    QTaskDialogButton.Cancel("_Cancel", QTaskDialogButtonKind.Secondary)
                },
                MessageBoxButton.YesNo => new List<QTaskDialogButton>
                {
                    QTaskDialogButton.Yes("_Yes", QTaskDialogButtonKind.Primary),
                    QTaskDialogButton.No("_No", QTaskDialogButtonKind.Secondary)
                },
                _ => new List<QTaskDialogButton>
                {
                    QTaskDialogButton.Ok("_OK", QTaskDialogButtonKind.Primary)
                }
            };
        }

        /// <summary>
        /// This picks the first enabled Primary button, otherwise the first enabled button,
        /// otherwise null. For YesNoCancel that is Yes.
        /// </summary>
        private static string ResolveDefaultButtonId(IReadOnlyList<QTaskDialogButton> buttons)
        {
            return buttons.FirstOrDefault(b => b != null && b.Kind == QTaskDialogButtonKind.Primary && b.IsEnabled)?.Id
                   ?? buttons.FirstOrDefault(b => b.IsEnabled)?.Id;
        }

        /// <summary>
        /// This tries, in order, an enabled button whose Result is Cancel or Close, then enabled
        /// buttons whose Id is "cancel", "close" or "no", ignoring case. It returns null if none
        /// match.
        /// </summary>
        private static string ResolveCancelButtonId(IReadOnlyList<QTaskDialogButton> buttons)
        {
            return buttons.FirstOrDefault(b => b != null && (b.Result == QTaskDialogButtonResult.Cancel || b.Result == QTaskDialogButtonResult.Close) && b.IsEnabled)?.Id
                   ?? buttons.FirstOrDefault(b => b.Id.Equals("cancel", StringComparison.OrdinalIgnoreCase) && b.IsEnabled)?.Id
                   ?? buttons.FirstOrDefault(b => b.Id.Equals("close", StringComparison.OrdinalIgnoreCase) && b.IsEnabled)?.Id
                   ?? buttons.FirstOrDefault(b => b.Id.Equals("no", StringComparison.OrdinalIgnoreCase) && b.IsEnabled)?.Id;
        }

        private static QTaskDialogButtonLayout ResolveButtonLayout(IReadOnlyList<QTaskDialogButton> buttons)
        {
            // One button with a description or the CommandLink size switches the whole dialog to
            // the command-link layout.
            bool useCommandLinks = buttons.Any(b => !string.IsNullOrWhiteSpace(b.Description) || b.Size == QTaskDialogButtonSize.CommandLink);
            return useCommandLinks ? QTaskDialogButtonLayout.CommandLinks : QTaskDialogButtonLayout.Classic;
        }

        private static QTaskDialogButton FindButton(IReadOnlyList<QTaskDialogButton> buttons, string id)
        {
            // An id that is not in the list but is one of the listed well-known ids gets a new
            // factory button. Any other id becomes a Normal button that uses the id as its text.
            return buttons.FirstOrDefault(b => b.Id == id)
                   ?? id switch
                   {
                       "ok" => QTaskDialogButton.Ok(),
                       "cancel" => QTaskDialogButton.Cancel(),
                       "yes" => QTaskDialogButton.Yes(),
                       "no" => QTaskDialogButton.No(),
                       "retry" => QTaskDialogButton.Retry(),
                       "close" => QTaskDialogButton.Close(),
                       "apply" => QTaskDialogButton.Apply(),
                       "save" => QTaskDialogButton.Save(),
                       "discard" => QTaskDialogButton.Discard(),
                       _ => QTaskDialogButton.Normal(id, id)
                   };
        }

        private static void ClickFirstEnabledButton(QTaskDialogWindow dialog)
        {
            // Without a dialog or an element named ButtonPanel of type Panel, nothing happens.
            if (dialog?.FindName("ButtonPanel") is not Panel panel)
            {
                return;
            }

            // Only Button children are considered. Raising ClickEvent calls their Click handlers
            // as a user click would.
            panel.Children.OfType<Button>().FirstOrDefault(b => b.IsEnabled)?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }
}
