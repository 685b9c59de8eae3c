using System.Diagnostics;

namespace Gaea.Tests;

/// <summary>Starts one of the solution's programs (a dll beside the tests) as its own process.</summary>
internal static class Run
{
    public static Process Start(string dll, IDictionary<string, string> env, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) info.ArgumentList.Add(a);
        foreach (var (k, v) in env) info.Environment[k] = v;
        return Process.Start(info)!;
    }

    public static int Exit(string dll, IDictionary<string, string> env, params string[] args)
    {
        using var p = Start(dll, env, args);
        Assert.True(p.WaitForExit(60_000), dll + " did not exit");
        return p.ExitCode;
    }

    // The engine keeps its settings under LOCALAPPDATA, which Linux does not set.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SetLocalAppData() => Environment.SetEnvironmentVariable("LOCALAPPDATA", Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? TempDir());

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gaea-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
