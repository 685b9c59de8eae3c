/*
 * Swaps the colorful theme dictionary in WPF resources between a normal and a compact ("Fixed")
 * variant. ApplyCompact does this for the application resources and for every open window, while
 * EnsureFor does it for one window. Both go through ApplyToResourceRoot, which first strips any
 * merged dictionary that looks like a known theme and then adds the chosen one, so repeated calls
 * replace the theme rather than stacking copies.
 */
using System;
using System.Linq;
using System.Windows;

namespace DalsaTec.Gaea.UI.Themes;

public static class ThemeKeys
{
    /// <summary>
    /// Matched as case-insensitive endings of a dictionary's Source string, so any path or pack
    /// prefix before these names is ignored.
    /// </summary>
    private static readonly string[] KnownSuffixes = new[] { "ColorfulTheme.xaml", "ColorfulThemeFixed.xaml", "FixedColorfulTheme.xaml", "DarkTheme.xaml", "FixedDarkTheme.xaml" };

    public static void ApplyCompact(bool compact)
    {
        var themeUri = new Uri("/Gaea.UI;component/Themes/ColorfulTheme" + ((!compact) ? "" : "Fixed") + ".xaml", UriKind.Relative);
        ApplyToResourceRoot(Application.Current.Resources, themeUri);
        foreach (Window item in Application.Current.Windows)
        {
            ApplyToResourceRoot(item.Resources, themeUri);
        }
    }

    public static void EnsureFor(Window window, bool compact)
    {
        var themeUri = new Uri("/Gaea.UI;component/Themes/ColorfulTheme" + ((!compact) ? "" : "Fixed") + ".xaml", UriKind.Relative);
        ApplyToResourceRoot(window.Resources, themeUri);
    }

    private static void ApplyToResourceRoot(ResourceDictionary root, Uri themeUri)
    {
        var mergedDictionaries = root.MergedDictionaries;
        // Walks from the end so RemoveAt only shifts entries that have already been checked; a
        // dictionary with no Source becomes an empty string and is never removed.
        for (var num = mergedDictionaries.Count - 1; num >= 0; num--)
        {
            var uri = mergedDictionaries[num].Source;
            var text = uri?.OriginalString ?? string.Empty;
            if (KnownSuffixes.Any((string k) => text.EndsWith(k, StringComparison.OrdinalIgnoreCase)))
            {
                mergedDictionaries.RemoveAt(num);
            }
        }

        // Added after all other merged dictionaries, so its keys win over earlier ones during WPF
        // resource lookup.
        mergedDictionaries.Add(new ResourceDictionary
        {
            Source = themeUri
        });
    }
}
