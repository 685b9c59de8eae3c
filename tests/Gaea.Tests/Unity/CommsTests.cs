using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SharedMemory;

namespace Gaea.Tests.Unity;

/// <summary>The test plays the editor: it makes the shared buffers, listens on a free loopback port
/// and starts the viewport (Viewport.Host runs Comms as the Unity player would).</summary>
public sealed class CommsTests : IDisposable
{
    private readonly List<SharedArray<byte>> buffers = new();
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly Process viewport;
    private readonly TcpClient client;
    private readonly StreamReader reader;
    private readonly StreamWriter writer;

    public CommsTests()
    {
        var name = Guid.NewGuid().ToString("N");
        foreach (var suffix in new[] { "", "-1", "-2", "-4", "-c", "-1c", "-2c", "-4c" })
            buffers.Add(new SharedArray<byte>(name + suffix, suffix == "" ? 512 * 512 * 4 : suffix == "-c" ? 512 * 512 * 3 : 4));
        listener.Start();
        viewport = Run.Start("Viewport.Host.dll", new Dictionary<string, string>(), "guid:" + name, "port:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        var accept = listener.AcceptTcpClientAsync();
        Assert.True(accept.Wait(30_000), "the viewport did not connect");
        client = accept.Result;
        var stream = client.GetStream();
        stream.ReadTimeout = 30_000;
        reader = new StreamReader(stream);
        writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
    }

    // The editor puts a 0 byte before each message.
    private void Send(string text) => writer.WriteLine("\0" + text);

    [Fact]
    public void Answers_heartbeat_reads_heights_and_exits()
    {
        Send("0x01");
        Assert.Equal("0x02", reader.ReadLine());

        var heights = new float[512 * 512];
        heights[5] = 0.75f;
        var bytes = new byte[heights.Length * 4];
        Buffer.BlockCopy(heights, 0, bytes, 0, bytes.Length);
        buffers[0].Write(bytes);
        Send("0x03|512");
        Send("0x04|512"); // loads the heights 0x03 read into the displacement texture; with none it reports "0x00|ex|…"
        Send("0x01");
        Assert.Equal("0x02", reader.ReadLine());

        Send("0x05");
        Assert.True(viewport.WaitForExit(30_000), "the viewport did not exit");
        Assert.Equal(0, viewport.ExitCode);
    }

    [Fact]
    public void Reports_a_failing_message_and_goes_on()
    {
        Send("0x04|512"); // a colour map before any heightfield
        Assert.StartsWith("0x00|ex|512|", reader.ReadLine());
        Send("0x03|big");
        Send("");
        Send("0x01");
        Assert.Equal("0x02", reader.ReadLine());
    }

    public void Dispose()
    {
        if (!viewport.HasExited) viewport.Kill();
        viewport.Dispose();
        client?.Dispose();
        listener.Stop();
        buffers.ForEach(b => b.Dispose());
    }
}
