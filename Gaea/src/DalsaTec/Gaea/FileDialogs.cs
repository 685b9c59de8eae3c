/*
 * Wraps the Microsoft.Win32 open and save dialogs. Each public method builds a dialog from a
 * FileDialogOptions record, shows it modally, and passes the chosen path or paths to the caller's
 * callback only when the user confirms. Cancelling, closing, or a null dialog result returns false
 * or default(T) without calling the callback. Save and open map options the same way, with
 * GetValidDirectory dropping a missing initial directory. Filters builds the pipe-separated filter
 * strings the dialogs expect.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace DalsaTec.Gaea;

internal static class FileDialogs
{
    internal static class Filters
    {
        /// <summary>
        /// This is a property, so the string is rebuilt on every read and follows
        /// Shell.SupportedFileFormats as it is at that moment.
        /// </summary>
        internal static string DroppableFormats => GetDroppableFormats();

        internal static string BasicImages = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*";

        internal static string VariableFilter = "Variable files (*.json;*.txt)|*.json;*.txt|All files (*.*)|*.*";

        internal static string Terrains = "Gaea Terrain files (*.terrain)|*.terrain";

        /// <summary>
        /// Worked example: extensions ".png" and ".jpg" give joined "*.png;*.jpg" and the result
        /// "All Files (.png,.jpg)|*.png;*.jpg|*.png|*.png|*.jpg|*.jpg", meaning one combined entry
        /// followed by one entry per extension.
        /// </summary>
        private static string GetDroppableFormats()
        {
            var extensions = Shell.SupportedFileFormats;
            var perFormatFilters = new StringBuilder();
            var allPatterns = new StringBuilder();

            foreach (var extension in extensions)
            {
                perFormatFilters.Append($"*{extension}|*{extension}|");
                allPatterns.Append($"*{extension};");
            }

            // Trims the separator left after the last pattern, so the combined pattern does not
            // end in an empty item.
            var joined = allPatterns.ToString().TrimEnd(';');
            return $"All Files ({joined.Replace("*", string.Empty).Replace(";", ",")})|{joined}|{perFormatFilters.ToString().TrimEnd('|')}";
        }
    }

    /// <summary>
    /// Returns true only after save has run with the chosen path; an exception thrown by save
    /// propagates to the caller.
    /// </summary>
    public static bool Save(FileDialogOptions options, Action<string> save)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(save);

        var dialog = new SaveFileDialog
        {
            Title = options.Title,
            Filter = options.Filter,
            InitialDirectory = GetValidDirectory(options.InitialDirectory),
            FileName = options.FileName ?? string.Empty,
            DefaultExt = options.DefaultExt ?? string.Empty,
            AddExtension = options.AddExtension,
            OverwritePrompt = options.OverwritePrompt
        };

        // Runs on the fully configured dialog just before it is shown.
        User.AssignCustomLocations(dialog);

        // ShowDialog returns bool?, and a null result is treated the same as cancel.
        if (!(dialog.ShowDialog() ?? false)) return false;
        save(dialog.FileName);

        return true;
    }

    /// <summary>
    /// Only Filter is set, so the other options keep their defaults, including CheckFileExists =
    /// true.
    /// </summary>
    public static bool Load(string filter, Action<string> load) => Load(new FileDialogOptions
    {
        Filter = filter
    }, load);

    public static bool Load(FileDialogOptions options, Action<string> load)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(load);

        var dialog = CreateOpenDialog(options);

        if (!(dialog.ShowDialog() ?? false)) return false;
        load(dialog.FileName);
        return true;
    }

    /// <summary>
    /// Returns default(T) on cancel, so a caller cannot tell a cancelled dialog from a load
    /// callback that itself returned default.
    /// </summary>
    public static T? Load<T>(FileDialogOptions options, Func<string, T?> load)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(load);

        var dialog = CreateOpenDialog(options);

        if (!(dialog.ShowDialog() ?? false)) return default;
        return load(dialog.FileName);
    }

    public static bool LoadMultiple(FileDialogOptions options, Action<string[]> load)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(load);
        
        // `with` makes a copy with Multiselect forced on, leaving the caller's record, including
        // the static presets, unchanged.
        var dialog = CreateOpenDialog(options with { Multiselect = true });

        if (!(dialog.ShowDialog() ?? false)) return false;
        // FileNames holds every selected path, in contrast to FileName, which holds only one.
        load(dialog.FileNames);
        return true;
    }

    public static T? LoadMultiple<T>(FileDialogOptions options, Func<string[], T?> load)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(load);

        var dialog = CreateOpenDialog(options with { Multiselect = true });

        if (!(dialog.ShowDialog() ?? false)) return default;
        return load(dialog.FileNames);
    }

    /// <summary>
    /// Shared by every Load overload. OverwritePrompt is not mapped here because it only applies to
    /// saving.
    /// </summary>
    private static OpenFileDialog CreateOpenDialog(FileDialogOptions options)
    {
        return new OpenFileDialog
        {
            Title = options.Title,
            Filter = options.Filter,
            InitialDirectory = GetValidDirectory(options.InitialDirectory),
            FileName = options.FileName ?? string.Empty,
            DefaultExt = options.DefaultExt ?? string.Empty,
            AddExtension = options.AddExtension,
            CheckFileExists = options.CheckFileExists,
            Multiselect = options.Multiselect
        };
    }

    /// <summary>
    /// Returns null for a null, blank or nonexistent path, so the dialog picks its own starting
    /// folder instead of receiving a bad one.
    /// </summary>
    private static string? GetValidDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return null;

        return path;
    }
}
