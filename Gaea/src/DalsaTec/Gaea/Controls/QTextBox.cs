/*
 * A TextBox with watermark settings for its template to use and, while SelectOnFocus is true,
 * selects all text when it gains focus, including focus gained by a mouse click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls
{
    public class QTextBox : TextBox
    {
        public static readonly DependencyProperty ShowWatermarkProperty =
           DependencyProperty.Register("ShowWatermark", typeof(bool), typeof(QTextBox),
           new PropertyMetadata(false));

        public bool ShowWatermark
        {
            get => (bool)GetValue(ShowWatermarkProperty);
            set => SetValue(ShowWatermarkProperty, value);
        }

        public static readonly DependencyProperty WatermarkProperty =
          DependencyProperty.Register("Watermark", typeof(string), typeof(QTextBox),
          new PropertyMetadata(null));

        public string Watermark
        {
            get => (string)GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public static readonly DependencyProperty WatermarkOpacityProperty =
            DependencyProperty.Register("WatermarkOpacity", typeof(double), typeof(QTextBox),
            new PropertyMetadata(0.5));
        public double WatermarkOpacity
        {
            get => (double)GetValue(WatermarkOpacityProperty);
            set => SetValue(WatermarkOpacityProperty, value);
        }

        public static readonly DependencyProperty SelectOnFocusProperty =
          DependencyProperty.Register("SelectOnFocus", typeof(bool), typeof(QTextBox),
          new PropertyMetadata(true));

        public bool SelectOnFocus
        {
            get => (bool)GetValue(SelectOnFocusProperty);
            set => SetValue(SelectOnFocusProperty, value);
        }

        /// <summary>
        /// Set when keyboard focus arrives and cleared at Input priority. A mouse capture that
        /// arrives while it is still set belongs to the same click that gave the focus.
        /// </summary>
        private bool _selectAllOnMouseCapture;

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (!SelectOnFocus)
                return;

            SelectAll();
            _selectAllOnMouseCapture = true;

            // Pending input, including the focusing click's mouse capture, is processed before
            // this reset. After that, later clicks place the caret normally.
            Dispatcher.BeginInvoke(DispatcherPriority.Input,
                                   new System.Action(() => _selectAllOnMouseCapture = false));
        }

        /// <summary>
        /// A focusing click would otherwise move the caret and drop the selection made in
        /// OnGotKeyboardFocus. Selecting again and releasing capture keeps the whole text selected
        /// and stops the click from turning into a drag selection.
        /// </summary>
        protected override void OnGotMouseCapture(MouseEventArgs e)
        {
            base.OnGotMouseCapture(e);
            if (!SelectOnFocus || !_selectAllOnMouseCapture)
                return;

            SelectAll();
            ReleaseMouseCapture();
            _selectAllOnMouseCapture = false;
        }
    }
}
