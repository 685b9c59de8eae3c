/*
 * Runs on a worker machine as a small HTTP endpoint that the manager drives through the
 * X-Directive header. HandleRequest dispatches start, getstatus, ping and shutdown; getstatus
 * returns the same headers JobManager.RefreshStatus reads, and start accepts the bucket list
 * JobManager.Start sends. StartAsync must be running for requests to be accepted, and each request
 * is handled on its own task against the one Worker passed to the constructor.
 */
using System.Net;
using System.Text.Json;
using DalsaTec.Gaea.BuildManager.Model;
using DalsaTec.Gaea.BuildManager.Utils;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.BuildManager.Core;

public class WorkerServer
{
    private readonly Worker _worker;
    private readonly HttpListener _listener = new ();

    /// <summary>
    /// In test mode only the loopback address on the worker's own port is bound; otherwise the +
    /// wildcard accepts any host name on the configured network port.
    /// </summary>
    public WorkerServer(Worker worker)
    {
        _worker = worker;
        if (Program.Args.Test)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{_worker.Port}/");
        }
        else
        {
            _listener.Prefixes.Add($"http://+:{PluginRegistry.Preferences.Network.Port}/");
        }
    }

    public async Task StartAsync(CancellationToken token)
    {
        foreach (var prefix in _listener.Prefixes)
            Console.WriteLine("[Worker] Binding to: " + prefix);
        try
        {
            _listener.Start();
            Console.WriteLine("[Worker] Listening on " + _listener.Prefixes.First());
            // Cancellation stops the listener because the wait for a context does not take the
            // token; disposing the registration unhooks the callback when the method exits.
            using var registration = token.Register(() => _listener.Stop());

            while (!token.IsCancellationRequested)
            {
                var context = await _listener.GetContextAsync();
                // Handling is not awaited, so the loop accepts the next request while earlier ones
                // are still running.
                _ = Task.Run(() => HandleRequest(context), token);
            }

            _listener.Stop();
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Stopping the listener on cancellation ends the pending wait with an exception.
        }
        catch (HttpListenerException ex)
        {
            Console.WriteLine("❌ HttpListener failed: " + ex.Message);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Unexpected error: {ex}");
        }
    }

    private async Task HandleRequest(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        try
        {
            var directive = request.Headers["X-Directive"] ?? string.Empty;
            using var reader = new StreamReader(request.InputStream);

            switch (directive.ToLowerInvariant())
            {
                case "start":
                    var jobId = request.Headers["X-Job-Id"];
                    var jobName = request.Headers["X-Job-Name"];
                    var bucketList = request.Headers["X-Bucket-List"];

                    // Job name is optional; only the job id and bucket list are required.
                    if (string.IsNullOrEmpty(jobId) || string.IsNullOrEmpty(bucketList))
                    {
                        response.StatusCode = 400;
                        await HttpUtils.WriteText(response, "Missing headers for start directive");
                        break;
                    }

                    // A non-integer entry throws here and is answered with status 500 by the catch
                    // below.
                    var bucketIds = bucketList.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(int.Parse)
                        .ToList();

                    // The received list is assigned after NewJob, so it replaces whatever NewJob
                    // leaves in Buckets before Start begins work.
                    _worker.NewJob(new Job { Id = jobId, Name = jobName });
                    _worker.Buckets = bucketIds;
                    _worker.Start();
                    await HttpUtils.WriteText(response, "Job started");
                    break;

                case "getstatus":
                    response.Headers.Add("X-Progress", _worker.CurrentProgress.ToString());
                    response.Headers.Add("X-Worker-State", _worker.State.ToString());
                    response.Headers.Add("X-Last-Status", _worker.LastStatus ?? "No status");
                    // Finished indices are joined with commas, the format RefreshStatus splits
                    // back into a list.
                    response.Headers.Add("X-Finished-Buckets", string.Join(',', _worker.Finished));
                    await HttpUtils.WriteText(response, "OK");
                    break;

                case "ping":
                    await HttpUtils.WriteJson(response, new { Status = "OK", Timestamp = DateTime.UtcNow });
                    break;
                
                case "shutdown":
                    await HttpUtils.WriteText(response, "Shutting down");
                    Environment.Exit(0);
                    break;

                default:
                    response.StatusCode = 400;
                    await HttpUtils.WriteText(response, "Unknown directive: " + directive);
                    break;
            }
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            await HttpUtils.WriteText(response, "Error: " + ex.Message);
        }
        finally
        {
            // Closing the output stream sends the response on every path, including errors.
            response.OutputStream.Close();
        }
    }
}
