// Shell pieces that the menus, baking, metrics and exit code call and no other piece holds.
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Hardware.Info;

namespace DalsaTec.Gaea;

public partial class Shell
{
    /// <summary>The autosave recolours the file name only for a project saved to a file.</summary>
    private bool _isLightSaveAllowed => File.Exists(ProjectSession.ProjectPath);

    /// <summary>The editor was used: the idle count towards passive baking starts again.</summary>
    private void ReTouch() => passiveCount = 0;

    /// <summary>An undo restored the UI settings: the interface scale is applied again.</summary>
    private void RaiseSettingPropertyChanged() => UpdateUIScale(User.Options.UiScale, true);

    /// <summary>
    /// The bytes each node that holds maps keeps in memory (primary caches) and in its baked copy.
    /// </summary>
    private static Dictionary<int, (long, long)> NodeMemory() =>
        G.Nodes.Select(x => (x.Id, Ram: ProjectSession.GetCacheSize(x.Id), Baked: ProjectSession.GetCacheSize(x.Id, CacheClusters.Baked)))
               .Where(x => x.Ram > 0 || x.Baked > 0)
               .ToDictionary(x => x.Id, x => (x.Ram, x.Baked));

    /// <summary>
    /// True when an operation estimated at <paramref name="megabytes"/> fits in a third of the installed RAM
    /// (the rule BakeSelectedNode warns by).
    /// </summary>
    private static bool HasRamFor(long megabytes)
    {
        var machine = new HardwareInfo();
        machine.RefreshMemoryList();
        var totalMemory = (long)machine.MemoryList.Sum(x => (decimal)x.Capacity) / 1024 / 1024;
        return megabytes <= totalMemory / 3;
    }

    /// <summary>
    /// The next free-looking name: a trailing number goes up by one, keeping its width ("Region 09" gives
    /// "Region 10"), else " 2" is added; a file's extension stays at the end.
    /// </summary>
    internal static string IncrementName(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        var extension = Path.GetExtension(name);
        var stem = name[..^extension.Length];
        var match = Regex.Match(stem, @"(\d+)$");
        stem = match.Success
            ? stem[..match.Index] + (long.Parse(match.Value) + 1).ToString().PadLeft(match.Length, '0')
            : stem + " 2";
        return stem + extension;
    }

    /// <summary>Passive baking when idle (the menu switch) and the cache it leaves on disk.</summary>
    private static class PassiveBaking
    {
        internal static bool IsEnabled { get; set; }

        internal static void ClearCache() => NodeCacheManager.ClearOffloadedCaches();
    }

    /// <summary>The console window a debug start attaches to the editor.</summary>
    private static class ConsoleWindow
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        internal static bool HasConsole => GetConsoleWindow() != IntPtr.Zero;

        internal static void Hide() => ShowWindow(GetConsoleWindow(), 0);
    }
}
