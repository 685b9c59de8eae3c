/*
 * Fetches a JSON update manifest, offers the update in a task dialog, downloads and verifies the
 * package, and launches it. GetUpdateToken validates the manifest and stores it in LastManifest,
 * which ShowUpdateDialog reads, so a successful check must come first or the dialog does nothing.
 * The download streams to a uniquely named temp file, checks its length and hash, then moves it
 * into the updates folder. Failures are logged and come back as null, while cancellation
 * propagates. Both network steps share CreateHttpClient and its proxy preferences.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using Humanizer;
using Newtonsoft.Json;
using Serilog;

namespace DalsaTec.Gaea;

/// <summary>
/// Manifest shape read by Json.NET. IsValidManifest checks URL, Version and Size, and exeHash or
/// zipHash supplies the expected digest depending on the URL's extension.
/// </summary>
public class UpdateToken
{
    public DateTime Date { get; set; }
    public Version Version { get; set; }
    public string ReleaseType { get; set; }
    public long Size { get; set; }
    public string URL { get; set; }
    public string Notes { get; set; }
    public string ButtonText { get; set; }
    public string exeHash { get; set; }
    public string zipHash { get; set; }
    public string VirusTotal { get; set; }
    public string ShortDescription { get; set; }
}

internal static class UpdateService
{
    private static string ManifestUrl => Constants.UpdateManifestUrl;
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Set only after a manifest parses and passes IsValidManifest; a failed check leaves the
    /// previous value in place.
    /// </summary>
    internal static UpdateToken LastManifest { get; private set; }

    /// <summary>
    /// Returns the validated manifest, or null on any failure or cancellation; every exception is
    /// caught here, so callers only need a null check.
    /// </summary>
    internal static async Task<UpdateToken> GetUpdateToken(CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = CreateHttpClient(ManifestTimeout);
            // The tick query value makes each URL distinct, which together with the no-cache
            // headers keeps intermediate caches from serving an old manifest.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ManifestUrl}?tick={Environment.TickCount64}");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                Serilog.Log.Error($"Update manifest request failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                return null;
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            UpdateToken token;
            try
            {
                token = JsonConvert.DeserializeObject<UpdateToken>(content);
            }
            catch (JsonException ex)
            {
                Serilog.Log.Error("Invalid update manifest: " + ex.Message);
                return null;
            }

            if (!IsValidManifest(token))
            {
                Serilog.Log.Error("Update manifest is invalid or incomplete.");
                return null;
            }

            LastManifest = token;
            // The raw text is cached only after validation; CacheManifest swallows its own errors,
            // so a write failure does not lose the returned token.
            await CacheManifest(content);
            return token;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (HttpRequestException ex)
        {
            Serilog.Log.Error("Unable to retrieve update manifest: " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error($"Update check failed: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Uses the button as the progress display, disabling it until the flow ends and restoring its
    /// original label on cancellation or failure.
    /// </summary>
    internal static async Task ShowUpdateDialog(Button button, CancellationToken cancellationToken = default)
    {
        var token = LastManifest;
        if (token == null) return;

        var buttonText = string.IsNullOrWhiteSpace(token.ButtonText) ? "Download Update" : token.ButtonText;
        var notes = token.Notes ?? string.Empty;
        // Notes longer than 1000 characters keep their first 1000 and gain a suffix pointing to
        // the download page.
        if (notes.Length > 1000)
            notes = notes[..1000] + "...\n\nRead more on the download page.";

        var content = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(token.ShortDescription))
            content.Append(token.ShortDescription.Trim())
                .Append("\n\n");
        // Humanizer formats the size as a readable byte size, and the date uses the current
        // culture's short date pattern.
        content.Append($"Size: {token.Size.Bytes()}\n")
            .Append($"Released: {token.Date:d}");
        if (!string.IsNullOrWhiteSpace(notes))
            content.Append("\n\nRelease Notes\n")
                .Append(notes);

        var download = QTaskDialogButton.Normal("download", buttonText);
        var choice = TD.Show("Update available",
            $"Gaea Version {FormatVersion(token.Version)} is available",
            content.ToString(),
            "<a href=\"https://www.vendor.example/download\">Open download page</a> to read more or download manually.",
            QTaskDialogIcon.Information,
            download,
            [download, QTaskDialogButton.Cancel()]);
        // Any result other than the download button ends the flow before the button is touched.
        if (choice.Id != download.Id) return;

        var originalContent = button.Content;
        button.IsEnabled = false;
        button.Content = "Starting download...";
        try
        {
            // Progress<T> posts its callback to the synchronization context captured here, so when
            // this runs on the UI thread the button is updated there.
            IProgress<double> progress = new Progress<double>(percent =>
            {
                button.Content = percent < 100 ? $"Downloading {percent:0.0}%..." : "Downloaded";
            });

            string path;
            try
            {
                path = await DownloadUpdate(token, progress, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                button.Content = originalContent;
                return;
            }
            // A null path covers each logged download failure: missing hash, bad URL, HTTP error,
            // wrong length, hash mismatch or I/O error.
            if (path == null)
            {
                button.Content = originalContent;
                TD.Ok("Update Failed",
                    "The update could not be downloaded",
                    "Please try again later or download the installer manually.",
                    "<a href=\"https://www.vendor.example/download\">Open download page</a>");
                return;
            }

            button.Content = "Downloaded";
            var install = QTaskDialogButton.Normal("install", "Install and Close Gaea");
            var notNow = QTaskDialogButton.Normal("no", "Not Now");
            var run = TD.Show("Update downloaded",
                "The update is ready to install",
                "Installing the update will close Gaea.\n\nAny unsaved work will be lost. Choose \"Not Now\" if you want to save your work first.",
                string.Empty,
                QTaskDialogIcon.Warning,
                notNow,
                [install, notNow]);
            if (run.Id != install.Id) return;

            // If the installer cannot start, StartInstaller has already shown an error and the
            // process keeps running.
            if (!StartInstaller(path)) return;
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error($"Update failed: {ex}");
            button.Content = originalContent;
            TD.Ok("Update Failed",
                "The update could not be completed",
                "Please try again later or download the installer manually.",
                "<a href=\"https://www.vendor.example/download\">Open download page</a>");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Downloads without hash verification; only the length check against Content-Length applies.
    /// </summary>
    internal static Task<string> DownloadUpdate(string url, IProgress<double> progress = null, CancellationToken cancellationToken = default)
    {
        return DownloadUpdateCore(url, null, progress, cancellationToken);
    }

    private static Task<string> DownloadUpdate(UpdateToken token, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var expectedHash = GetExpectedHash(token);
        // A manifest without a hash for the package is refused before anything is downloaded.
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            Serilog.Log.Error("Update manifest has no hash for the package.");
            return Task.FromResult<string>(null);
        }
        // Passing the hash makes DownloadUpdateCore verify the file before it is moved into place.
        return DownloadUpdateCore(token.URL, expectedHash, progress, cancellationToken);
    }

    /// <summary>
    /// Returns the final path, or null after logging a failure; OperationCanceledException is
    /// rethrown so callers can tell cancellation from failure. Any temp file left when it returns
    /// is deleted in finally.
    /// </summary>
    private static async Task<string> DownloadUpdateCore(string url, string expectedHash, IProgress<double> progress, CancellationToken cancellationToken)
    {
        string tempPath = null;
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                Serilog.Log.Error("Invalid update URL: " + url);
                return null;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                Serilog.Log.Error("Unsupported update URL: " + url);
                return null;
            }

            Directory.CreateDirectory(Paths.Updates);
            var fileName = GetSafeFileName(uri);
            var finalPath = Path.Combine(Paths.Updates, fileName);
            // Process id plus a GUID make the temp name unique, and FileMode.CreateNew below fails
            // rather than reuse an existing file.
            tempPath = finalPath + $".{Environment.ProcessId}.{Guid.NewGuid():N}.download";

            long totalRead = 0;
            long contentLength;
            using (var client = CreateHttpClient(DownloadTimeout))
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                // A non-success status throws HttpRequestException, which the catch below logs and
                // turns into null.
                response.EnsureSuccessStatusCode();
                // A value of -1 marks an absent Content-Length; progress reports and the length
                // check are then skipped.
                contentLength = response.Content.Headers.ContentLength ?? -1;

                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var output = new FileStream(tempPath, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    BufferSize = 128 * 1024,
                    Options = FileOptions.Asynchronous | FileOptions.SequentialScan
                });

                var buffer = new byte[128 * 1024];
                long lastReported = 0;
                // Reports every contentLength/500 bytes, but never more often than every 256 KiB.
                // For 100 MiB, 104,857,600/500 = 209,715 is below 262,144, so the step is 256 KiB;
                // for 500 MiB it is 1,048,576 bytes.
                var reportInterval = contentLength > 0 ? Math.Max(contentLength / 500, 256 * 1024) : 256 * 1024;
                while (true)
                {
                    var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
                    if (read == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);

                    totalRead += read;
                    if (progress != null && contentLength > 0 && totalRead - lastReported >= reportInterval)
                    {
                        lastReported = totalRead;
                        progress.Report(Math.Clamp((double)totalRead / contentLength * 100, 0, 100));
                    }
                }

                await output.FlushAsync(cancellationToken);
            }

            // The streams closed when the block above ended, which the hashing and move need. A
            // body shorter or longer than the announced length is rejected.
            if (contentLength >= 0 && totalRead != contentLength)
            {
                Serilog.Log.Error($"Incomplete update download. Expected {contentLength} bytes, received {totalRead}.");
                return null;
            }

            if (!string.IsNullOrWhiteSpace(expectedHash))
            {
                if (!await VerifyHash(tempPath, expectedHash, cancellationToken))
                {
                    Serilog.Log.Error("Downloaded update failed hash verification.");
                    return null;
                }
            }
            // Overwrites any earlier file of the same name; clearing tempPath afterwards stops
            // finally from deleting the moved file.
            File.Move(tempPath, finalPath, true);
            tempPath = null;
            progress?.Report(100);
            return finalPath;
        }
        catch (OperationCanceledException)
        {
            // An HttpClient timeout arrives as TaskCanceledException, a subclass, and is rethrown
            // here as well.
            throw;
        }
        catch (HttpRequestException ex)
        {
            Serilog.Log.Error("Update download failed: " + ex.Message);
            return null;
        }
        catch (IOException ex)
        {
            Serilog.Log.Error("Could not save update: " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error($"Update download failed: {ex}");
            return null;
        }
        finally
        {
            if (tempPath != null) TryDelete(tempPath);
        }
    }

    /// <summary>
    /// Example: a URL path ending in .ZIP picks zipHash because the comparison ignores case; any
    /// other extension, or none, picks exeHash. A URL that is not absolute yields null, which
    /// DownloadUpdate treats as a missing hash.
    /// </summary>
    private static string GetExpectedHash(UpdateToken token)
    {
        if (!Uri.TryCreate(token.URL, UriKind.Absolute, out var uri)) return null;
        return Path.GetExtension(uri.AbsolutePath).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            ? token.zipHash
            : token.exeHash;
    }

    /// <summary>
    /// The hex length picks the algorithm: 32 MD5, 40 SHA-1, 64 SHA-256, 96 SHA-384, and the
    /// default arm takes 128, the only other length NormalizeHash allows, as SHA-512. An unusable
    /// expected hash fails verification.
    /// </summary>
    private static async Task<bool> VerifyHash(string path, string expectedHash, CancellationToken cancellationToken)
    {
        var expected = NormalizeHash(expectedHash);
        if (expected == null) return false;

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] actual = expected.Length switch
        {
            32 => await MD5.HashDataAsync(stream, cancellationToken),
            40 => await SHA1.HashDataAsync(stream, cancellationToken),
            64 => await SHA256.HashDataAsync(stream, cancellationToken),
            96 => await SHA384.HashDataAsync(stream, cancellationToken),
            _ => await SHA512.HashDataAsync(stream, cancellationToken)
        };
        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), actual);
    }

    /// <summary>
    /// Example: " sha256: AB-CD" keeps only the text after the last colon, strips spaces and
    /// dashes, and uppercases it. Returns null unless 32, 40, 64, 96 or 128 hex digits remain.
    /// </summary>
    private static string NormalizeHash(string hash)
    {
        if (string.IsNullOrWhiteSpace(hash)) return null;
        var value = hash.Trim();
        var colon = value.LastIndexOf(':');
        if (colon >= 0) value = value[(colon + 1)..].Trim();
        value = value.Replace(" ", string.Empty).Replace("-", string.Empty);

        if (value.Length is not (32 or 40 or 64 or 96 or 128)) return null;
        foreach (var ch in value)
            if (!Uri.IsHexDigit(ch)) return null;
        return value.ToUpperInvariant();
    }

    /// <summary>
    /// Each call builds a new handler and client, which the caller disposes. With UseProxy on and
    /// no address set, the handler uses the system default proxy.
    /// </summary>
    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var handler = new HttpClientHandler
        {
            UseProxy = PluginRegistry.Preferences.Locations.UseProxy
        };
        if (handler.UseProxy && !string.IsNullOrWhiteSpace(PluginRegistry.Preferences.Locations.Proxy))
            handler.Proxy = new System.Net.WebProxy(PluginRegistry.Preferences.Locations.Proxy);
        return new HttpClient(handler)
        {
            Timeout = timeout
        };
    }

    /// <summary>
    /// Requires a version, an absolute http or https URL and a non-negative size; hashes are not
    /// required here, but DownloadUpdate refuses a package without one.
    /// </summary>
    private static bool IsValidManifest(UpdateToken token)
    {
        if (token == null) return false;
        if (token.Version == null) return false;
        if (string.IsNullOrWhiteSpace(token.URL)) return false;
        if (!Uri.TryCreate(token.URL, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        return token.Size >= 0;
    }

    /// <summary>
    /// The last path segment after unescaping becomes the name, with invalid file-name characters
    /// replaced by '_'; a path ending in '/' falls back to the default name.
    /// </summary>
    private static string GetSafeFileName(Uri uri)
    {
        var name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
        if (string.IsNullOrWhiteSpace(name)) name = "GaeaUpdate.exe";
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return name;
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the cache, so an interrupted write leaves the
    /// previous cache intact; errors are logged, the temp file removed, and nothing is thrown.
    /// </summary>
    private static async Task CacheManifest(string content)
    {
        var path = Path.Combine(Paths.Data, "update.manifest");
        var tempPath = path + ".tmp";
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            await File.WriteAllTextAsync(tempPath, content);
            File.Move(tempPath, path, true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("Could not cache update manifest: " + ex.Message);
            TryDelete(tempPath);
        }
    }

    /// <summary>
    /// UseShellExecute lets the shell open the file by its type, so an .exe runs and a .zip opens
    /// in its associated program. On failure the user sees the downloaded path.
    /// </summary>
    private static bool StartInstaller(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                WorkingDirectory = Path.GetDirectoryName(path) ?? Paths.Updates,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error($"Could not start update installer: {ex}");
            TD.Ok("Update Error",
                "Could not start the installer",
                "The update was downloaded successfully, but Gaea could not launch it.",
                path);
            return false;
        }
    }

    /// <summary>
    /// Version leaves Build and Revision at -1 when absent, and ToString(n) throws for an undefined
    /// field: 2.1 gives "2.1", 2.1.3 gives "2.1.3".
    /// </summary>
    private static string FormatVersion(Version version)
    {
        if (version.Revision >= 0) return version.ToString(4);
        if (version.Build >= 0) return version.ToString(3);
        return version.ToString(2);
    }

    /// <summary>
    /// Any exception is swallowed, so cleanup cannot replace the outcome already being returned.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }
}
