/*
 * Makes registered WPF text boxes select all their text when they gain focus, including focus
 * gained through a mouse click. Each registered box is stored in a static dictionary, and its flag
 * marks a focus that has just arrived. The keyboard-focus handler selects all, sets the flag and
 * queues ClearFocusFlag on the dispatcher. The mouse-capture handler, if the flag is still set,
 * selects all again and releases capture. A box stays in the dictionary until UnregisterFocus
 * runs, and the Unloaded handler calls that only when UnregisterOnUnload is true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls
{
    public static class TextBoxFocusHelper
    {
        /// <summary>
        /// Shared by all registered boxes and read by Txt_Unloaded each time an unload fires, so
        /// changing it also affects boxes that are already registered.
        /// </summary>
        private static bool _unregisterOnUnload = false;
        /// <summary>
        /// The key is a registered box; the value is true from a keyboard-focus gain until either
        /// the next mouse capture or the queued ClearFocusFlag, whichever comes first.
        /// </summary>
        private static Dictionary<TextBox, bool> _textBoxes = new Dictionary<TextBox, bool>();
        /// <summary>
        /// A single delegate instance is reused for every BeginInvoke call, which takes a Delegate
        /// and an argument rather than a method group.
        /// </summary>
        private static DelInstance _clearFocusFlag = new DelInstance(ClearFocusFlag);
        #region Extensions

        /// <summary>
        /// Perma selects a text box when clicked
        /// </summary>
        public static void RegisterFocus(this TextBox txt)
        {
            try
            {
                if (txt == null) throw new ArgumentNullException("txt");

                // A second registration returns early, so the handlers are attached only once per
                // box.
                if (_textBoxes.ContainsKey(txt))
                    return;

                _textBoxes.Add(txt, false);

                txt.GotKeyboardFocus += txt_GotKeyboardFocus;
                txt.GotMouseCapture += txt_GotMouseCapture;
                txt.Unloaded += Txt_Unloaded;
            }
            catch (Exception ex)
            {
                ex.Data.Add("Args - txt", txt);
                throw;
            }
        }

        // Stops a text box from being perma selected.
        public static void UnregisterFocus(this TextBox txt)
        {
            try
            {
                if (txt == null) throw new ArgumentNullException("txt");

                // Each removal has its own try, so a failure in one does not stop the others;
                // removing a handler that was never attached does nothing.
                try { txt.GotKeyboardFocus -= txt_GotKeyboardFocus; }
                catch { }
                try { txt.GotMouseCapture -= txt_GotMouseCapture; }
                catch { }
                try { txt.Unloaded -= Txt_Unloaded; }
                catch { }

                if (_textBoxes.ContainsKey(txt))
                    _textBoxes.Remove(txt);
            }
            catch (Exception ex)
            {
                ex.Data.Add("Args - txt", txt);
                throw;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// If true text boxes are unregistered when the unload event fired.
        /// </summary>
        public static bool UnregisterOnUnload
        {
            get
            {
                try
                {
                    return _unregisterOnUnload;
                }
                catch (Exception ex)
                {
                    ex.Data.Add("Args - _unregisterOnUnload", _unregisterOnUnload);
                    throw;
                }
            }
            set
            {
                try
                {
                    _unregisterOnUnload = value;
                }
                catch (Exception ex)
                {
                    ex.Data.Add("Args - value", value);
                    throw;
                }
            }
        }

        #endregion

        #region Callbacks

        private static void txt_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox txt = null;

            try
            {
                txt = sender as TextBox;
                if (txt == null)
                    return;

                if (!_textBoxes.ContainsKey(txt))
                    return;

                txt.SelectAll();

                _textBoxes[txt] = true;

                // Normal priority queues the flag reset after the input being processed now, so a
                // mouse capture raised by the same click still sees the flag as true, while focus
                // gained by Tab has its flag cleared before any later click.
                txt.Dispatcher.BeginInvoke(_clearFocusFlag, DispatcherPriority.Normal, txt);
            }
            catch (Exception ex)
            {
                ex.Data.Add("Args - sender", sender);
                ex.Data.Add("Args - e", e);
                ex.Data.Add("Args - txt", txt);
                throw;
            }

        }

        private delegate void DelInstance(TextBox txt);

        private static void txt_GotMouseCapture(object sender, MouseEventArgs e)
        {
            TextBox txt = null;
            try
            {
                txt = sender as TextBox;
                if (txt == null)
                    return;

                if (!_textBoxes.ContainsKey(txt))
                    return;

                // Acts only on the capture that directly follows a focus gain; later clicks in a
                // box that already has focus behave normally.
                if (!_textBoxes[txt])
                    return;

                txt.SelectAll();
                // Releasing capture ends the drag that the click began, so moving the mouse does
                // not shrink the full selection.
                txt.ReleaseMouseCapture();

                _textBoxes[txt] = false;
            }
            catch (Exception ex)
            {
                ex.Data.Add("Args - sender", sender);
                ex.Data.Add("Args - e", e);
                ex.Data.Add("Args - txt", txt);
                throw;
            }
        }

        private static void ClearFocusFlag(TextBox txt)
        {
            try
            {
                // The box may have been unregistered before this queued call ran, so a missing key
                // is ignored.
                if (!_textBoxes.ContainsKey(txt))
                    return;

                _textBoxes[txt] = false;
            }
            catch (Exception ex)
            {
                ex.Data.Add("Args - txt", txt);
                throw;
            }
        }

        private static void Txt_Unloaded(object sender, RoutedEventArgs e)
        {
            TextBox txt = null;

            try
            {
                // With UnregisterOnUnload false, an unloaded box keeps its handlers and its
                // dictionary entry, so it behaves the same if it is loaded again.
                if (!_unregisterOnUnload)
                    return;

                txt = sender as TextBox;
                if (txt == null)
                    return;

                // UnregisterFocus also detaches this handler and removes the dictionary entry, so
                // the static dictionary no longer holds the box.
                txt.UnregisterFocus();
            }
            catch (Exception ex)
            {
                ex.Data.Add("Args - sender", sender);
                ex.Data.Add("Args - e", e);
                ex.Data.Add("Args - txt", txt);
                throw;
            }
        }

        #endregion
    }
}
