namespace Gaea.Tests.BuildManager;

public class ManagerRoleTests
{
    /// <summary>Creating the job reads the project file, which stops at the engine's hidden tables; the manager reports that stop.</summary>
    [Fact]
    public void ManagerOnAProjectFileReportsTheEngineStop()
    {
        var dir = Run.TempDir();
        var project = Path.Combine(dir, "demo.terrain");
        File.WriteAllText(project, "{}");
        using var p = Run.Start("Gaea.BuildManager.dll", new Dictionary<string, string> { ["LOCALAPPDATA"] = dir, ["HOME"] = dir }, project);
        string err = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(1, p.ExitCode);
        Assert.StartsWith("NumericConstants: embedded resource 'NumericConstants' of Gaea.Engine is not shipped", err);
    }
}
