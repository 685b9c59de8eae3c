using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

internal static class HostPortParser
{
    /// <summary>
    /// Parses an endpoint string into its host and port parts.
    /// </summary>
    /// <param name="inputEndpoint">
    /// The input endpoint string. Can be in formats like:
    /// "example.com:443", "example.com" (port defaults to null),
    /// or "http://example.com:8080"
    /// </param>
    /// <returns>
    /// A tuple containing the parsed host and port (null if not specified or invalid).
    /// </returns>
    public static (string Host, int? Port) ParseHostAndPort(string inputEndpoint)
    {
        // Null, empty and whitespace-only input is rejected before the scheme check.
        if (string.IsNullOrWhiteSpace(inputEndpoint))
            throw new ArgumentException("Endpoint string cannot be null or whitespace.");

        // Add http:// if no scheme is found
        var urlString = inputEndpoint.Contains("://") ? inputEndpoint : "http://" + inputEndpoint;

        // Try to parse into a Uri object
        if (!Uri.TryCreate(urlString, UriKind.Absolute, out var uri))
            throw new FormatException("The endpoint could not be parsed.");

        var host = uri.Host;
        int? portNullable;

        // A port equal to the scheme's default comes back as null, so "example.com:80" gives port
        // null but "example.com:8080" gives 8080.
        if (!uri.IsDefaultPort)
            portNullable = uri.Port;
        else
            portNullable = null;

        // Build and return the tuple
        var result = (Host: host, Port: portNullable);

        return result;
    }
}
