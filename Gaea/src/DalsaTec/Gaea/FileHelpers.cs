using System.IO;
using Newtonsoft.Json;

namespace DalsaTec.Gaea;

/// <summary>
/// File helpers of the preset store: JSON files and folder copies.
/// </summary>
internal static class FileHelpers
{
    internal static T LoadFromFile<T>(string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(file));

    internal static void SaveToFile<T>(string file, T value) => File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));

    internal static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    internal static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        foreach (var folder in Directory.GetDirectories(source))
            CopyDirectory(folder, Path.Combine(target, Path.GetFileName(folder)));
    }
}
