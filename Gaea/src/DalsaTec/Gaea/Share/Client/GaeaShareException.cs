using System;
using System.Net;

namespace DalsaTec.Gaea.Share.Client;

/// <summary>
/// Raised when Gaea Share cannot complete a client request.
/// </summary>
public sealed class GaeaShareException : Exception
{
    public GaeaShareException(HttpStatusCode statusCode, string message, string errorCode = null)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public HttpStatusCode StatusCode { get; }

    public string ErrorCode { get; }
}
