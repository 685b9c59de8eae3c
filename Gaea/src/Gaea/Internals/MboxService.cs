/*
 * Builds and shows modal Ookii task dialogs over a WPF window in place of message boxes. Masterbox
 * is the full builder: it maps a MessageBoxButton choice to standard buttons, appends any caller
 * buttons, wires a hyperlink handler that can close the dialog and run a callback, and returns the
 * pressed button together with the verification checkbox state. MboxFull and DBox call Masterbox
 * with fixed arguments. The Window overload of Mbox builds its own simpler dialog, and the
 * UserControl overload finds the host window and passes the call to it. Every method attaches its
 * arguments to an exception's Data before rethrowing, and each dialog it builds is disposed after
 * it closes.
 */
using Gaea.UI.Controls.Ookii;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Gaea.Internals
{
    // Extension methods for generating message boxes
    public static class MboxService
    {
        /// <summary>
        /// Pairs the verification checkbox state, in Option, with the button that closed the
        /// dialog; a default value holds false and null.
        /// </summary>
        public struct TaskDialogResult
        {
            public bool Option;
            public TaskDialogButton TaskDialogButton;

            public TaskDialogResult(bool option, TaskDialogButton taskDialogButton)
            {
                Option = option;
                TaskDialogButton = taskDialogButton;
            }
        }

        /// <summary>
        /// Blocks until the dialog closes, because ShowDialog is modal and w is its owner, then
        /// returns the chosen button and the checkbox state together.
        /// </summary>
        public static TaskDialogResult Masterbox(this Window w, string message, string verificationtext = "", string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, TaskDialogIcon tdi = TaskDialogIcon.Information, bool showExpanded = false, string expandedText = "", string expanderText = "Details", List<TaskDialogButton> extraButtons = null, Action func = null, bool stayOnFunc = false)
        {
            // These locals are declared outside the try so that finally can dispose whatever
            // dialog was built and catch can report partial state; each stays null or default if
            // the failure came before it was set.
            Ookii.Dialogs.Wpf.TaskDialog td = null;
            TaskDialogButton tdb = null;
            TaskDialogButton extraButton = null;
            TaskDialogResult result = default;

            try
            {
                // Every branch sets the same text, icon and expander properties and differs only
                // in its buttons; the default branch serves MessageBoxButton.OK and any other
                // value with a single OK button. Caller buttons are appended after the standard
                // ones, so with YesNoCancel and one extra button, that extra button sits at index
                // 3.
                switch (mbb)
                {
                    case MessageBoxButton.YesNo:
                        Ookii.Dialogs.Wpf.TaskDialog tdTwo = new Ookii.Dialogs.Wpf.TaskDialog
                        {
                            Content = message,
                            VerificationText = verificationtext,
                            WindowTitle = title,
                            MainInstruction = title,
                            MainIcon = tdi,
                            //Days are numbered, yes its cheeky to force it, but saves potential bugs later
                            EnableHyperlinks = false,
                            ExpandFooterArea = showExpanded,
                            ExpandedControlText = expanderText,
                            ExpandedInformation = expandedText,
                        };

                        tdTwo.Buttons.Add(new TaskDialogButton(ButtonType.Yes));
                        tdTwo.Buttons.Add(new TaskDialogButton(ButtonType.No));

                        td = tdTwo;
                        break;
                    case MessageBoxButton.YesNoCancel:
                        // The Yes, No, Cancel order fixes each button's index in td.Buttons, and
                        // the hyperlink handler below relies on index 0.
                        TaskDialogButton bYes = new TaskDialogButton(ButtonType.Yes);
                        TaskDialogButton bNo = new TaskDialogButton(ButtonType.No);
                        TaskDialogButton bCancel = new TaskDialogButton(ButtonType.Cancel);

                        Ookii.Dialogs.Wpf.TaskDialog tdThree = new Ookii.Dialogs.Wpf.TaskDialog
                        {
                            Content = message,
                            VerificationText = verificationtext,
                            WindowTitle = title,
                            MainInstruction = title,
                            MainIcon = tdi,
                            //Days are numbered, yes its cheeky to force it, but saves potential bugs later
                            EnableHyperlinks = false,
                            ExpandFooterArea = showExpanded,
                            ExpandedControlText = expanderText,
                            ExpandedInformation = expandedText,
                        };

                        tdThree.Buttons.Add(bYes);
                        tdThree.Buttons.Add(bNo);
                        tdThree.Buttons.Add(bCancel);
                        td = tdThree;
                        break;
                    case MessageBoxButton.OKCancel:
                        Ookii.Dialogs.Wpf.TaskDialog tdFour = new Ookii.Dialogs.Wpf.TaskDialog
                        {
                            Content = message,
                            VerificationText = verificationtext,
                            WindowTitle = title,
                            MainInstruction = title,
                            MainIcon = tdi,
                            //Days are numbered, yes its cheeky to force it, but saves potential bugs later
                            EnableHyperlinks = false,
                            ExpandFooterArea = showExpanded,
                            ExpandedControlText = expanderText,
                            ExpandedInformation = expandedText,
                        };

                        tdFour.Buttons.Add(new TaskDialogButton(ButtonType.Ok));
                        tdFour.Buttons.Add(new TaskDialogButton(ButtonType.Cancel));
                        td = tdFour;
                        break;
                    default:
                        Ookii.Dialogs.Wpf.TaskDialog tdOne = new Ookii.Dialogs.Wpf.TaskDialog
                        {
                            Content = message,
                            VerificationText = verificationtext,
                            WindowTitle = title,
                            MainInstruction = title,
                            MainIcon = tdi,
                            //Days are numbered, yes its cheeky to force it, but saves potential bugs later
                            EnableHyperlinks = false,
                            ExpandFooterArea = showExpanded,
                            ExpandedControlText = expanderText,
                            ExpandedInformation = expandedText,
                        };

                        tdOne.Buttons.Add(new TaskDialogButton(ButtonType.Ok));
                        td = tdOne;
                        break;
                }

                //Add extra dialogbox buttons
                if (extraButtons != null) { foreach (var button in extraButtons) { extraButton = button; td.Buttons.Add(button); } }

                //Attach function to a task dialog button
                td.Hyperlink += delegate (object sender, HyperlinkClickedEventArgs _)
                {
                    // With stayOnFunc false, a hyperlink click first presses the first standard
                    // button (OK, or Yes for the Yes/No sets), which closes the dialog as if that
                    // button were chosen, and then runs func. With stayOnFunc true the dialog
                    // stays open and only func runs.
                    if (!stayOnFunc)
                    {
                        ///Close the dialog if either Ok was pressed (which is just Index 0, as it is the first button) or if a Hyperlink was pressed. As there is no OK then just cur it off by default.
                        td.Buttons[0].Click();
                    }
                    ///Run the function if its there
                    func?.DynamicInvoke();
                };

                // tdb is the button the user pressed, taken from td.Buttons, so it can be one of
                // the caller's extra buttons.
                tdb = td.ShowDialog(w);
                // IsVerificationChecked is read after ShowDialog returns but before finally
                // disposes td.
                result = new TaskDialogResult(td.IsVerificationChecked, tdb);
                return result;
            }
            catch (Exception ex)
            {
                //Push data to the exception if the thing tanks
                ex.Data.Add("Args - Window", w);
                // Data.Add throws on a key that is already present, so these keys must stay unique
                // within this block; the wrappers that see the same exception later overwrite them
                // by indexer instead.
                ex.Data.Add("Args - Message", message);
                ex.Data.Add("Args - Verification text", verificationtext);
                ex.Data.Add("Args - Title", title);
                ex.Data.Add("Args - msgbox button choice", mbb);
                ex.Data.Add("Args - Icon TaskManager", tdi);
                ex.Data.Add("Args - Show expanded", showExpanded);
                ex.Data.Add("Args - expandedText", expandedText);
                ex.Data.Add("Args - expand button message", expanderText);
                ex.Data.Add("Args - Extra buttons", extraButtons);
                ex.Data.Add("Args - Func", func);
                ex.Data.Add("Args - stayOnFunc", stayOnFunc);
                // These generated entries record how far the call got: tdb stays null if
                // ShowDialog never returned, extraButton is the last caller button added, and
                // result stays default until it is built.
                ex.Data.Add("Generated - taskdialog button", tdb);
                ex.Data.Add("Generated - extrabutton", extraButton);
                ex.Data.Add("Generated - taskdialogResult", result);
                // A bare throw rethrows the same exception object, keeping its stack trace and the
                // Data entries just added.
                throw;
            }
            finally
            {
                // This runs on success and on failure; the null check covers a failure that
                // happened before any dialog was assigned.
                td?.Dispose();
            }
        }

        /// <summary>
        /// Behaves like Masterbox with empty verification text, returning only the pressed button
        /// and dropping the checkbox state.
        /// </summary>
        public static TaskDialogButton MboxFull(this Window w, string message, string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, TaskDialogIcon tdi = TaskDialogIcon.Information, bool showExpanded = false, string expandedText = "", string expanderText = "Details", List<TaskDialogButton> extraButtons = null, Action func = null, bool stayOnFunc = false)
        {
            try
            {
                return Masterbox(w, message, "", title, mbb, tdi, showExpanded, expandedText, expanderText, extraButtons, func, stayOnFunc).TaskDialogButton;
            }
            catch (Exception ex)
            {
                // Uses indexer assignment rather than Add, because Masterbox has already added
                // these keys to the same exception's Data, and Add would throw ArgumentException
                // on a duplicate key, replacing the original failure.
                ex.Data["Args - Window"] = w;
                ex.Data["Args - Message"] = message;
                ex.Data["Args - Title"] = title;
                ex.Data["Args - msgbox button choice"] = mbb;
                ex.Data["Args - Icon TaskManager"] = tdi;
                ex.Data["Args - Show expanded"] = showExpanded;
                ex.Data["Args - expandedText"] = expandedText;
                ex.Data["Args - expand button message"] = expanderText;
                ex.Data["Args - Extra buttons"] = extraButtons;
                ex.Data["Args - Func"] = func;
                ex.Data["Args - stayOnFunc"] = stayOnFunc;
                throw;
            }
        }

        /// <summary>
        /// Returns the full result so that callers can read Option to learn whether the checkbox
        /// shown with the text below was ticked.
        /// </summary>
        public static TaskDialogResult DBox(this Window w, string message, string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, TaskDialogIcon tdi = TaskDialogIcon.Information, bool showExpanded = false, string expandedText = "", string expanderText = "Details", List<TaskDialogButton> extraButtons = null, Action func = null, bool stayOnFunc = false)
        {
            try
            {
                // Passing stayOnFunc as true keeps the dialog open when a hyperlink is clicked.
                return Masterbox(w, message, verificationtext: "Do not ask me again", title, mbb, tdi, showExpanded, expandedText, expanderText, func: null, stayOnFunc: true);
            }
            catch (Exception ex)
            {
                // Uses the indexer here too, since Masterbox has already filled these keys.
                ex.Data["Args - Window"] = w;
                ex.Data["Args - Message"] = message;
                ex.Data["Args - Title"] = title;
                ex.Data["Args - msgbox button choice"] = mbb;
                ex.Data["Args - Icon TaskManager"] = tdi;
                ex.Data["Args - Show expanded"] = showExpanded;
                ex.Data["Args - expandedText"] = expandedText;
                ex.Data["Args - expand button message"] = expanderText;
                ex.Data["Args - Extra buttons"] = extraButtons;
                ex.Data["Args - Func"] = func;
                ex.Data["Args - stayOnFunc"] = stayOnFunc;
                throw;
            }
        }

        //Message box service but with a UserControl, as the WPF one works differently
        internal static TaskDialogButton Mbox(this UserControl uc, string message, string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, TaskDialogIcon tdi = TaskDialogIcon.Information)
        {
            try
            {
                // Window.GetWindow finds the window that hosts uc, so that window owns the dialog;
                // the call resolves to the Window overload below, with its expanded text and
                // expanded icon left at their defaults.
                return Mbox(Window.GetWindow(uc), message, title, mbb, tdi);
            }
            catch (Exception ex)
            {
                // There is no Window entry here, and the indexer is used, because the Window
                // overload has already added Message, Title and the other keys with Add.
                ex.Data["Args - Message"] = message;
                ex.Data["Args - Title"] = title;
                ex.Data["Args - msgbox button choice"] = mbb;
                ex.Data["Args - Icon TaskManager"] = tdi;
                throw;
            }
        }

        //Message box service
        internal static TaskDialogButton Mbox(this Window w, string message, string title = "Gaea", MessageBoxButton mbb = MessageBoxButton.OK, TaskDialogIcon tdi = TaskDialogIcon.Information, string expandedText = "", TaskDialogIcon expandedIcon = TaskDialogIcon.Information)
        {
            // Declared outside the try so that finally can dispose it and catch can record it.
            Ookii.Dialogs.Wpf.TaskDialog c2 = null;

            try
            {
                // Uses the same button mapping as Masterbox, but without verification text,
                // expander state or caller buttons; the default branch also leaves
                // ExpandedControlText unset.
                switch (mbb)
                {
                    case MessageBoxButton.YesNo:
                        Ookii.Dialogs.Wpf.TaskDialog tyn = new Ookii.Dialogs.Wpf.TaskDialog
                        {
                            Content = message,
                            WindowTitle = title,
                            MainInstruction = title,
                            MainIcon = tdi,
                            ExpandedControlText = "Details",
                            ExpandedInformation = expandedText,
                            FooterIcon = expandedIcon,
                        };

                        tyn.Buttons.Add(new TaskDialogButton(ButtonType.Yes));
                        tyn.Buttons.Add(new TaskDialogButton(ButtonType.No));

                        c2 = tyn;
                        break;
                    case MessageBoxButton.YesNoCancel:
                        Ookii.Dialogs.Wpf.TaskDialog tdync = new Ookii.Dialogs.Wpf.TaskDialog
                        {
                            Content = message,
                            WindowTitle = title,
                            MainInstruction = title,
                            MainIcon = tdi,
                            ExpandedControlText = "Details",
                            ExpandedInformation = expandedText,
                            FooterIcon = expandedIcon,
                        };

                        tdync.Buttons.Add(new TaskDialogButton(ButtonType.Yes));
                        tdync.Buttons.Add(new TaskDialogButton(ButtonType.No));
                        tdync.Buttons.Add(new TaskDialogButton(ButtonType.Cancel));
                        c2 = tdync;
                        break;
                    case MessageBoxButton.OKCancel:
                        Ookii.Dialogs.Wpf.TaskDialog tokc = new Ookii.Dialogs.Wpf.TaskDialog
                        {
                            Content = message,
                            WindowTitle = title,
                            MainInstruction = title,
                            MainIcon = tdi,
                            ExpandedControlText = "Details",
                            ExpandedInformation = expandedText,
                            FooterIcon = expandedIcon,
                        };

                        tokc.Buttons.Add(new TaskDialogButton(ButtonType.Ok));
                        tokc.Buttons.Add(new TaskDialogButton(ButtonType.Cancel));
                        c2 = tokc;
                        break;
                    default:
                        Ookii.Dialogs.Wpf.TaskDialog tdono = new Ookii.Dialogs.Wpf.TaskDialog
                        {
                            Content = message,
                            WindowTitle = title,
                            MainInstruction = title,
                            MainIcon = tdi,
                            FooterIcon = expandedIcon,
                            ExpandedInformation = expandedText,
                        };

                        tdono.Buttons.Add(new TaskDialogButton(ButtonType.Ok));
                        c2 = tdono;
                        break;
                }

                c2.Inactive = false;
                // Unlike in Masterbox, a hyperlink click here passes e.Href to Process.Start and
                // leaves the dialog open.
                c2.Hyperlink += (s, e) => System.Diagnostics.Process.Start(e.Href);
                // Returns from inside the try; finally still disposes c2 after ShowDialog has
                // returned the pressed button.
                return c2.ShowDialog(w);
            }
            catch (Exception ex)
            {
                ex.Data.Add("Args - Window", w);
                ex.Data.Add("Args - Message", message);
                ex.Data.Add("Args - Title", title);
                ex.Data.Add("Args - msgbox button choice", mbb);
                ex.Data.Add("Args - Icon TaskManager", tdi);
                ex.Data.Add("Args - This is the expanded text (secondary message)", expandedText);
                ex.Data.Add("Args - Icon for expanded text", expandedIcon);
                ex.Data.Add("Generated - Taskdialog", c2);
                throw;
            }
            finally
            {
                // c2 is null when the failure happened before any dialog was built.
                c2?.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds the data for a note; Parameters has no constructor argument and is set only through
    /// its property.
    /// </summary>
    public class Note
    {
        public Note(Guid id, string name, string text)
        {
            Id = id;
            Name = name;
            Text = text;
        }

        /// <summary>
        /// Leaves Id as Guid.Empty and every string null until the properties are set.
        /// </summary>
        public Note()
        {

        }

        /// <summary>
        /// GUID for the note
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Name of the note
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Parameters of the node if any
        /// </summary>
        public string Parameters { get; set; }

        public string Text { get; set; }

    }
}
