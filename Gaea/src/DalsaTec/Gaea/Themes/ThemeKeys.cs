/*
 * Switches WPF resource roots between the compact and default size dictionaries. ApplyCompact
 * updates the application resources and then every open window, and EnsureFor updates a single
 * window. Each root first drops any merged dictionary whose source ends with a known size suffix,
 * then appends the requested pack URI. Repeated calls therefore leave one size dictionary per
 * root, and because it is merged last, it takes precedence over earlier merged dictionaries.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Themes
{
    public static class ThemeKeys
    {
        // URIs
        private static readonly string[] KnownSuffixes =
        {
        "/Themes/Size.Compact.xaml",
        "/Themes/Size.Default.xaml",
        "UI/Themes/Size.Compact.xaml",
        "UI/Themes/Size.Default.xaml"
    };

        /// <summary>
        /// Window roots are updated as well because they can hold their own merged copy of a size
        /// dictionary.
        /// </summary>
        public static void ApplyCompact(bool compact)
        {
            var themeUri = new System.Uri(
                "pack://application:,,,/Themes/Size." + (compact ? "Compact" : "Default") + ".xaml",
                System.UriKind.Absolute);

            // Apply to Application-level resources first
            ApplyToResourceRoot(Application.Current.Resources, themeUri);

            // Then apply to every open window’s own resource root (static includes live here)
            foreach (Window w in Application.Current.Windows)
                ApplyToResourceRoot(w.Resources, themeUri);
        }

        public static void EnsureFor(Window window, bool compact)
        {
            var themeUri = new System.Uri(
                "pack://application:,,,/Themes/Size." + (compact ? "Compact" : "Default") + ".xaml",
                System.UriKind.Absolute);

            ApplyToResourceRoot(window.Resources, themeUri);
        }

        private static void ApplyToResourceRoot(ResourceDictionary root, System.Uri themeUri)
        {
            // Strip only our size themes from this root
            var md = root.MergedDictionaries;
            // Walks backwards so that RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = md.Count - 1; i >= 0; i--)
            {
                // A dictionary with no Source becomes an empty string and never matches, so it is
                // kept. The pack URI added below ends in "/Themes/Size.Compact.xaml" or the
                // Default form, so a later call removes it.
                var src = md[i].Source?.OriginalString ?? string.Empty;
                if (KnownSuffixes.Any(k => src.EndsWith(k, System.StringComparison.OrdinalIgnoreCase)))
                    md.RemoveAt(i);
            }

            // Add the requested theme at this level
            md.Add(new ResourceDictionary { Source = themeUri });
        }
    }
}
