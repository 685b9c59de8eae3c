/*
 * Provides an attached Url property that opens its value through the operating-system shell when a
 * MenuItem or Button carrying it is clicked. Setting a non-null Url subscribes the shared click
 * handler, and clearing it unsubscribes. The handler rereads the Url at click time.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Behaviors
{
    public static class OpenLinkBehavior
    {
        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.RegisterAttached(
                "Url",
                typeof(string),
                typeof(OpenLinkBehavior),
                new PropertyMetadata(null, OnUrlChanged));

        public static string GetUrl(DependencyObject obj) => (string)obj.GetValue(UrlProperty);
        public static void SetUrl(DependencyObject obj, string value) => obj.SetValue(UrlProperty, value);

        /// <summary>
        /// Other element types accept the property but get no handler. Changing from one non-null
        /// Url to another removes and re-adds the handler, so it stays subscribed once.
        /// </summary>
        private static void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MenuItem menuItem)
            {
                if (e.OldValue is not null)
                    menuItem.Click -= MenuItem_Click;

                if (e.NewValue is not null)
                    menuItem.Click += MenuItem_Click;
            }
            else
            if (d is Button button)
            {
                if (e.OldValue is not null)
                    button.Click -= MenuItem_Click;

                if (e.NewValue is not null)
                    button.Click += MenuItem_Click;
            }
        }

        private static void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var url = GetUrl(sender as FrameworkElement);
            if (string.IsNullOrWhiteSpace(url) == false)
            {
                // UseShellExecute lets the shell choose how to open the string, for example the
                // default browser for a web address.
                var psi = new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
        }
    }

}
