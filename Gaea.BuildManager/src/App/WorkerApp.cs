/*
 * Runs a worker node. It describes this machine by its name, its first IPv4 address and the port
 * from the command line, then serves requests until Ctrl+C cancels the token.
 */
using DalsaTec.Gaea.BuildManager.Core;
using DalsaTec.Gaea.BuildManager.Model;
using System.Net;
using System.Net.Sockets;

namespace DalsaTec.Gaea.BuildManager.App;

public static class WorkerApp
{
    public static async Task RunAsync()
    {
        Console.WriteLine("Gaea Worker starting...");
        var worker = new Worker()
        {
            Id = Environment.MachineName,
            Address = GetLocalIPAddress(),
            State = WorkerState.Idle,
            Port = Program.Args.port
        };

        var server = new WorkerServer(worker);
        var cts = new CancellationTokenSource();

        Console.CancelKeyPress += (s, e) =>
        {
            // This stops Ctrl+C from killing the process, so the server can shut down through the
            // token.
            e.Cancel = true;
            cts.Cancel();
        };

        await server.StartAsync(cts.Token);
    }

    private static IPAddress GetLocalIPAddress()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName()); 
        // Returns null when the host has no IPv4 address.
        return host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
    }
}
