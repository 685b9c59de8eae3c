/*
 * An attached Url on a MenuItem or Button hooks its Click. A click hands the current Url to the
 * operating-system shell, which opens it with the default handler. Other element types are not
 * hooked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace DalsaTec.Gaea.Controls
{
    public static class OpenLinkBehavior
    {
        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.RegisterAttached("Url", typeof(string), typeof(OpenLinkBehavior),
                new PropertyMetadata(null, OnUrlChanged));

        public static string GetUrl(DependencyObject obj) => (string)obj.GetValue(UrlProperty);
        public static void SetUrl(DependencyObject obj, string value) => obj.SetValue(UrlProperty, value);

        private static void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MenuItem menuItem)
            {
                // Replacing one non-null Url with another unhooks and then rehooks, so only one
                // handler stays attached.
                if (e.OldValue != null) menuItem.Click -= MenuItem_Click;
                if (e.NewValue != null) menuItem.Click += MenuItem_Click;
            }
            else if (d is Button button)
            {
                if (e.OldValue != null) button.Click -= MenuItem_Click;
                if (e.NewValue != null) button.Click += MenuItem_Click;
            }
        }

        private static void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The Url is read at click time, so an empty string leaves the handler attached but
            // launches nothing.
            string url = GetUrl(sender as FrameworkElement);
            if (!string.IsNullOrEmpty(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }
    }

}
