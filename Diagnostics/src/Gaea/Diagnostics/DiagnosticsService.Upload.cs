// The rest of DiagnosticsService: where packages are submitted, and the upload itself.
using System.Net.Http;

namespace Gaea.Diagnostics;

public sealed partial class DiagnosticsService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Address of the diagnostics server, set by the DIAGNOSTICS_SERVER environment variable;
    /// without it, the stand-in on this machine.
    /// </summary>
    internal static string Server => (Environment.GetEnvironmentVariable("DIAGNOSTICS_SERVER") ?? "http://127.0.0.1:5080").TrimEnd('/');

    /// <summary>
    /// Posts the archive as the request body (application/zip, named in X-File-Name); the caller
    /// reads the reply.
    /// </summary>
    private static async Task<HttpResponseMessage> PostZipAsync(string zipPath, string url, CancellationToken token)
    {
        await using FileStream stream = File.OpenRead(zipPath);
        using StreamContent content = new(stream);
        content.Headers.ContentType = new("application/zip");
        using HttpRequestMessage request = new(HttpMethod.Post, url) { Content = content };
        request.Headers.Add("X-File-Name", Path.GetFileName(zipPath));
        return await Http.SendAsync(request, token);
    }
}
