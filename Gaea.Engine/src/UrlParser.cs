/*
 * Splits a URL-like string into a host and an optional port, throwing on blank or unparseable
 * input. Text that lacks the looked-up marker gets a looked-up prefix before it is parsed as an
 * absolute URI.
 */
using System;

internal static class UrlParser
{
    public static (string host, int? port) ParseHostAndPort(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException(StringTable.Lookup(26874));

        if (!Uri.TryCreate(url.Contains(StringTable.Lookup(26633)) ? url : StringTable.Lookup(26672) + url, UriKind.Absolute, out var uri))
            throw new FormatException(StringTable.Lookup(26658));

        var host = uri.Host; // excludes scheme and port

        var port = uri.IsDefaultPort ? (int?)null : uri.Port; // null if using default (80/443)

        return (host, port);
    }
}
