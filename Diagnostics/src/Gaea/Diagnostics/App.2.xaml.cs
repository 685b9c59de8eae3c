using System;
using System.IO;
using System.Security;
using System.Windows;

namespace Gaea.Diagnostics;

public class App : Application
{
    private static string? _invalidHomeError;

    internal static bool IsLaunchBlocked = false;

    internal static string? DataPath;

    private bool _contentLoaded;

    public App()
    {
        var tempSettings = Path.Combine(Paths.Settings, "settings.json");
        var resolvedPath = ResolveOverride(tempSettings);

        try
        {
            Directory.CreateDirectory(resolvedPath); // creates full tree (UNC/network supported)
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            _invalidHomeError = $"Your application path configured in settings `{resolvedPath}` cannot be used. Use either an accessible path (try removing quotes) or a valid relative path (e.g. `.\\Path`). Access failure.";
        }

        DataPath = resolvedPath;
        SetVariable("SETTINGS_PATH", resolvedPath);
        SetVariable("LOG_PATH", @"%USERPROFILE%\Javelin");
        SetVariable("ASSERTS_PATH", Path.Combine(AppContext.BaseDirectory, "Package"));
    }
    internal static bool IsShutdownRequested { get; set; }

    private static void Nothing() {
        IsShutdownRequested = true;
        Environment.Exit(0xF0B);
    }

    private static string ResolveOverride(string settingsPath)
    {
        string raw;

        try
        {
            raw = File.ReadAllText(settingsPath).Trim();
        }
        catch (FileNotFoundException)
        {
            return Path.GetFullPath(Path.Combine(Paths.Local, "Sunburst"));
        }
        catch (DirectoryNotFoundException)
        {
            return Path.GetFullPath(Path.Combine(Paths.Local, "Sunburst"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            throw new InvalidOperationException($"Could not read settings from '{settingsPath}'.", ex);
        }

        if (!Path.IsPathFullyQualified(raw))
        {
            throw new InvalidOperationException($"Found a settings attribute but your value `{raw}` of `{settingsPath}` is not either a valid UNC or complete path with qualified project name. Use an accessible path (try removing quotes) or a valid relative path (e.g. `.\\Path`).");
        }

        try
        {
            return Path.GetFullPath(raw);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or SecurityException)
        {
            throw new InvalidOperationException($"Invalid settings value '{raw}' in '{settingsPath}'.", ex);
        }
    }

    private static void SetVariable(string variable, string value)
    {
        try
        {
            Environment.SetEnvironmentVariable(variable, value, EnvironmentVariableTarget.Process);
        }
        catch (Exception ex) when (ex is ArgumentException or SecurityException)
        {
            throw new InvalidOperationException($"Failed to set environment variable `{variable}` to `{value}`.", ex);
        }
    }

    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
    public void InitializeComponent() {
        if (_contentLoaded) return;

        _contentLoaded = true;
        this.StartupUri = new Uri("Diagnostics.xaml", UriKind.Relative);

        Uri resourceLocater = new Uri("/Diagnostics;component/diagnostics.xaml", System.UriKind.Relative);

        System.Windows.Application.LoadComponent(this, resourceLocater);
    }

    [System.STAThreadAttribute()]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
    public static void Main() {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
