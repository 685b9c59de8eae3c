namespace Gaea.Tests.Protocol;

public class ProtocolTests
{
    [Fact]
    public void QueuesLinkAsUriFileAndRefusesBadInput()
    {
        var data = Run.TempDir();
        var env = new Dictionary<string, string> { ["XDG_DATA_HOME"] = data };
        const string link = "gaea://open?file=demo.terrain";

        Assert.Equal(0, Run.Exit("Gaea.Protocol.dll", env, link));
        var queued = Directory.GetFiles(Path.Combine(data, "DalsaTec", "Gaea", "3.0", "Protocol"));
        Assert.Equal(link, File.ReadAllText(Assert.Single(queued, f => f.EndsWith(".uri"))));

        Assert.Equal(2, Run.Exit("Gaea.Protocol.dll", env, "http://example"));
        Assert.Equal(1, Run.Exit("Gaea.Protocol.dll", env));
    }

    [Fact]
    public void RefusesLinkWhenQueueIsFull()
    {
        var data = Run.TempDir();
        var queue = Path.Combine(data, "DalsaTec", "Gaea", "3.0", "Protocol");
        Directory.CreateDirectory(queue);
        for (int i = 0; i < 100; i++) File.WriteAllText(Path.Combine(queue, i + ".uri"), "gaea://x");

        Assert.Equal(3, Run.Exit("Gaea.Protocol.dll", new Dictionary<string, string> { ["XDG_DATA_HOME"] = data }, "gaea://y"));
    }
}
