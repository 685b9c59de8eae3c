using System;
using System.IO;

namespace Weltevel.Diagnostics;

/// Application directories for Diagnostics state. Data falls back to the local application data folder when the
/// application folder is not writable.
public static class Paths
{
    /// <summary>
    /// AppContext.BaseDirectory ends with a separator, which lets the paths below be built by plain
    /// concatenation.
    /// </summary>
    public static string Root { get; set; }             = AppContext.BaseDirectory ?? "";
    public static string Data { get; set; }             = Root + @"Data\";

    public static string Local => $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\{StringLookup.amv(37270)}\{StringLookup.amv(44487)}\{StringLookup.amv(41068)}";
    public static string Resources => Root + @"Resources\";
    public static string Settings => Data + @"Settings\";
    public static string Logs => Data + @"Logs\";
    public static string Thumbnails => Data + @"Thumbnails\";
    public static string Autosaves => Data + @"Autosaves\";
    public static string Cache => Data + @"Cache\";
    public static string Updates => Data + @"Updates\";
    public static string Macros => Data + @"Macros\";

    /// Creates the full directory tree at startup.
    static Paths()
    {
        // Data must be moved before the directories are created, because every derived folder
        // below reads Data when it is accessed.
        if (IsDirectoryWritable(Root) == false)
        {
            Data = Local + @"\";
        }
        
        // Local is created even when Data stays under Root.
        Directory.CreateDirectory(Local);
        Directory.CreateDirectory(Data);
        
        Directory.CreateDirectory(Macros);
        Directory.CreateDirectory(Settings);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Autosaves);
        Directory.CreateDirectory(Thumbnails);
        Directory.CreateDirectory(Updates);
        Directory.CreateDirectory(Cache);
    }

    /// Lightweight write-permission probe — creates and immediately deletes a temp file.
    internal static bool IsDirectoryWritable(string path)
    {
        try
        {
            // A random name avoids clashing with existing files; any failure, including a missing
            // directory, counts as not writable.
            var test = Path.Combine(path, Path.GetRandomFileName());
            using (File.Create(test)) { }
            File.Delete(test);
            return true;
        }
        catch { return false; }
    }
}
