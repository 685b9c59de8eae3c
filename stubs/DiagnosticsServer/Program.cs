// Stand-in for the diagnostics server: takes a package (a zip posted to /upload or /crash), keeps it and answers its receipt.
// Usage: DiagnosticsServer [prefix] [folder]   (defaults http://127.0.0.1:5080/ and ./received)
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "received");
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Listening on {prefix}, packages go to {folder}");
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    HttpListenerResponse response = context.Response;
    string kind = context.Request.Url!.AbsolutePath.Trim('/');
    string reply;
    if (context.Request.HttpMethod != "POST" || kind is not ("upload" or "crash"))
        (response.StatusCode, reply) = (404, "Post a package to /upload or /crash.");
    else
    {
        using var body = new MemoryStream();
        await context.Request.InputStream.CopyToAsync(body);
        try
        {
            // A package must be a readable zip with at least one entry.
            using (var zip = new ZipArchive(new MemoryStream(body.ToArray()), ZipArchiveMode.Read))
                if (zip.Entries.Count == 0) throw new InvalidDataException("The package is empty.");
            // The receipt is the first ten hex digits of the package's SHA-256, so a package resent gets the same receipt.
            reply = Convert.ToHexString(SHA256.HashData(body.ToArray()))[..10];
            Directory.CreateDirectory(Path.Combine(folder, kind));
            await File.WriteAllBytesAsync(Path.Combine(folder, kind, reply + ".zip"), body.ToArray());
            Console.WriteLine($"{kind}: {context.Request.Headers["X-File-Name"]} ({body.Length} bytes) -> {reply}");
        }
        catch (InvalidDataException error)
        {
            (response.StatusCode, reply) = (400, "Not a diagnostics package: " + error.Message);
        }
    }

    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reply);
    response.ContentType = "text/plain; charset=utf-8";
    await response.OutputStream.WriteAsync(bytes);
    response.Close();
}
