/*
 * Resolves the application's folders on first use. Data sits under the working directory when a
 * test file can be written there; otherwise it moves to a fixed subfolder of the user's
 * application-data folder. The data and log folders are created up front. Settings and Logs are
 * computed from Data on each read, so they follow that switch.
 */
using System;
using System.IO;

namespace DalsaTec.DetectDevices;

// ReSharper disable once InconsistentNaming
public static class Paths
{
    public static string Root { get; set; } = Environment.CurrentDirectory ?? "";
    public static string Data { get; set; } = $"{Root}/Data";
    public static string AppData => $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}/DalsaTec/Gaea/2.0";
    public static string Resources => $"{Root}/Resources";
    public static string Settings => $"{Data}/Settings";
    public static string Logs => $"{Data}/Logs";
    public static string Docs { get; set; } = $"{Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}/Gaea";

    static Paths()
    {
        if (!CanWriteToDirectory(Root))
        {
            Data = AppData;
        }

        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Logs);
    }

    internal static bool CanWriteToDirectory(string path)
    {
        try
        {
            // Any failure to create or delete the random-named probe file counts as not writable.
            var tmpFile = Path.Combine(path, Path.GetRandomFileName());
            using (File.Create(tmpFile)) { }
            File.Delete(tmpFile);
            return true;
        }
        catch { return false; }
    }
}
