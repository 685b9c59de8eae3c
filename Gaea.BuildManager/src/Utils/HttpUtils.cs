using System.Net;
using System.Text;
using System.Text.Json;

namespace DalsaTec.Gaea.BuildManager.Utils;

/// <summary>
/// Writes a listener response body; the caller closes the stream.
/// </summary>
public static class HttpUtils
{
    public static Task WriteText(HttpListenerResponse response, string text) =>
        Write(response, "text/plain; charset=utf-8", text);

    public static Task WriteJson(HttpListenerResponse response, object value) =>
        Write(response, "application/json; charset=utf-8", JsonSerializer.Serialize(value));

    private static async Task Write(HttpListenerResponse response, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
}
