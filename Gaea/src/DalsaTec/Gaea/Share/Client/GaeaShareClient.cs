/*
 * Talks to a Gaea Share server's api/v1/resources endpoints to look up, download, search, publish,
 * update and unlist resources by name. Each call builds its request through CreateRequest, which
 * attaches a bearer token or development owner headers, sends it on the one HttpClient, and hands
 * the response to EnsureSuccessAsync, which turns any non-success status into a
 * GaeaShareException. JSON uses web defaults, and disposal releases the HttpClient only when this
 * class created it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalsaTec.Gaea.Share.Contract;

namespace DalsaTec.Gaea.Share.Client;

/// <summary>
/// Communicates with a Gaea Share server.
/// </summary>
public sealed class GaeaShareClient : IDisposable
{
    /// <summary>
    /// Shared by every call; its BaseAddress, set once in the constructor, resolves the relative
    /// request paths.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the HttpClient was created here, which decides whether Dispose releases it.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Invoked anew for every request, so a token that changes between calls is picked up.
    /// </summary>
    private readonly Func<string>? _tokenProvider;
    /// <summary>
    /// Sent as owner headers only when no token provider exists or it returns a blank token.
    /// </summary>
    private readonly string? _developmentOwnerId;
    private readonly string? _developmentOwnerName;

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Creates its own HttpClient and marks it as owned, so Dispose releases it.
    /// </summary>
    public GaeaShareClient(
        string baseUrl,
        Func<string> tokenProvider = null,
        string developmentOwnerId = null,
        string developmentOwnerName = null)
        : this(
            new HttpClient(),
            baseUrl,
            tokenProvider,
            developmentOwnerId,
            developmentOwnerName,
            true)
    {
    }

    /// <summary>
    /// Uses a caller-supplied HttpClient that Dispose leaves open; its BaseAddress is overwritten
    /// with baseUrl.
    /// </summary>
    public GaeaShareClient(
        HttpClient httpClient,
        string baseUrl,
        Func<string> tokenProvider = null,
        string developmentOwnerId = null,
        string developmentOwnerName = null)
        : this(
            httpClient,
            baseUrl,
            tokenProvider,
            developmentOwnerId,
            developmentOwnerName,
            false)
    {
    }

    private GaeaShareClient(
        HttpClient httpClient,
        string baseUrl,
        Func<string> tokenProvider,
        string developmentOwnerId,
        string developmentOwnerName,
        bool ownsHttpClient)
    {
        _http = httpClient;
        _ownsHttpClient = ownsHttpClient;
        _tokenProvider = tokenProvider;
        _developmentOwnerId = developmentOwnerId;
        _developmentOwnerName = developmentOwnerName;
        // Throws for a relative or malformed baseUrl. A base whose path ends in /share without a
        // trailing slash loses that segment when paths resolve, so requests go to /api/v1/...
        // rather than /share/api/v1/....
        _http.BaseAddress = new Uri(baseUrl, UriKind.Absolute);
    }

    /// <summary>
    /// Gets resource metadata by its name.
    /// Returns null when the server reports that no resource with that name exists.
    /// </summary>
    public Task<ResourceInfo> GetAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        // A 404 yields null instead of an exception; other failures throw GaeaShareException.
        return GetCoreAsync(ResourcePath(name), cancellationToken);
    }

    /// <summary>
    /// Downloads the content of a resource by its name.
    /// </summary>
    public Task<string> DownloadAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        // The name is escaped before /content is appended, e.g. my map becomes
        // api/v1/resources/my%20map/content.
        return DownloadCoreAsync(ResourcePath(name) + "/content", cancellationToken);
    }

    /// <summary>
    /// Searches listed GaeaShare resources.
    /// </summary>
    /// <param name="query">Optional search filter.</param>
    /// <param name="skip">Number of matching records to skip.</param>
    /// <param name="take">Maximum records to return, clamped to the range 1 to 250.</param>
    public async Task<ResourceSearchResult> BrowseAsync(
        string query = null,
        string type = null,
        string owner = null,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        // Blank filters are left out and each kept value is escaped; with query rock arch, skip -5
        // and take 500 the string is q=rock%20arch&skip=0&take=250.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(query))
            parts.Add("q=" + Uri.EscapeDataString(query));
        if (!string.IsNullOrWhiteSpace(type))
            parts.Add("type=" + Uri.EscapeDataString(type));
        if (!string.IsNullOrWhiteSpace(owner))
            parts.Add("owner=" + Uri.EscapeDataString(owner));
        parts.Add($"skip={Math.Max(0, skip)}");
        parts.Add($"take={Math.Clamp(take, 1, 250)}");

        using var request = CreateRequest(HttpMethod.Get, "api/v1/resources?" + string.Join("&", parts));
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON null body becomes an empty result with no items rather than null.
        return await response.Content.ReadFromJsonAsync<ResourceSearchResult>(JsonOptions, cancellationToken)
            ?? new ResourceSearchResult { Items = Array.Empty<ResourceInfo>(), Total = 0 };
    }

    /// <summary>
    /// Uploads a resource.
    /// </summary>
    public async Task<ResourceInfo> PublishAsync(
        PublishResourceRequest resource,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/v1/resources");
        request.Content = CreateJsonContent(resource);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON null body is treated as an error rather than returned.
        return await response.Content.ReadFromJsonAsync<ResourceInfo>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty publish response.");
    }

    private static HttpContent CreateJsonContent<T>(T value)
    {
        // The value is serialized to UTF-8 bytes up front and labelled application/json with
        // charset utf-8.
        return new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions))
        {
            Headers =
        {
            ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8"
            }
        }
        };
    }

    /// <summary>
    /// Updates an existing resource.
    /// </summary>
    public async Task<ResourceInfo> UpdateAsync(
        string name,
        UpdateResourceRequest resource,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, ResourcePath(name));
        request.Content = CreateJsonContent(resource);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ResourceInfo>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty update response.");
    }

    /// <summary>
    /// Unlists a resource.
    /// </summary>
    public async Task UnlistAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        // Unlisting is a DELETE on the resource path; success has no body to read.
        using var request = CreateRequest(HttpMethod.Delete, ResourcePath(name));
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    private async Task<ResourceInfo> GetCoreAsync(
        string path,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, path);
        using var response = await _http.SendAsync(request, cancellationToken);
        // Checked before EnsureSuccessAsync so a missing resource maps to null instead of an
        // exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ResourceInfo>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty resource response.");
    }

    private async Task<string> DownloadCoreAsync(
        string path,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, path);
        // ResponseHeadersRead returns once headers arrive; the body is then read as a string and
        // the response is disposed after that.
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        // Any exception from the provider propagates before anything is sent.
        var token = _tokenProvider?.Invoke();
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        else if (!string.IsNullOrWhiteSpace(_developmentOwnerId))
        {
            // Reached only without a usable token; the owner name falls back to the id when none
            // was given.
            request.Headers.Add("X-Gaea-Owner-Id", _developmentOwnerId);
            request.Headers.Add("X-Gaea-Owner-Name", _developmentOwnerName ?? _developmentOwnerId);
        }

        return request;
    }

    private static string ResourcePath(string name)
    {
        // EscapeDataString also escapes slashes, so a/b stays one segment as a%2Fb; a null name
        // throws ArgumentNullException.
        return "api/v1/resources/" + Uri.EscapeDataString(name);
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // Stays null when the error body is empty or not JSON; the message then falls back to,
        // e.g., Gaea Share returned HTTP 500.
        ApiError error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ApiError>(JsonOptions, cancellationToken);
        }
        catch
        {
        }

        throw new GaeaShareException(
            response.StatusCode,
            error?.Message ?? $"Gaea Share returned HTTP {(int)response.StatusCode}.",
            error?.Code);
    }

    public void Dispose()
    {
        // A caller-supplied HttpClient is left for the caller to dispose.
        if (_ownsHttpClient)
            _http.Dispose();
    }
}
