/*
 * Talks to a license activation server, opening one TCP connection per request. Each request
 * method sends one request line through ExchangeAsync, which writes that line, then identification
 * header lines and a signed time stamp, then a blank line, and reads everything the server sends
 * until it closes the connection. On any failure ExchangeAsync records the error message, reports
 * a status and returns null, which callers treat as failure. ActivateAsync compares the reply with
 * known answers to choose a FloatingLicenseStatus.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Babel.Licensing;
using Serilog;

/// <summary>
/// Client for license verification with the activation server
/// </summary>
internal partial class ActivationClient
{
    private string _productCode;
    private string _server;
    private int _port;
    private readonly string _machineKey;
    private static string _lastError;
    private StatusHandler _statusChanged;

    public ActivationClient(string productCode, string server, int port)
    {
        _productCode = productCode;
        _server = server;
        _port = port;
        // Computed once per instance and sent as the MACHINE line of every request.
        _machineKey = HardwareId.Create().ToMachineKey(5);
    }

    internal async Task<string> SendHandshakeAsync()
    {
        return await ExchangeAsync(ResourceStrings.LookupString(13775));
    }

    internal async Task<string> SendQueryAsync()
    {
        return await ExchangeAsync(ResourceStrings.LookupString(16207));
    }

    internal async Task<string> SendCommandAsync()
    {
        return await ExchangeAsync(ResourceStrings.LookupString(16305));
    }

    internal async Task<string> SendWithDefaultAsync()
    {
        string response = await ExchangeAsync(ResourceStrings.LookupString(160));
        // A failed exchange returns null, so the caller gets either the server reply or the
        // message of the last recorded error.
        return response ?? LastError;
    }

    internal async Task<bool> VerifyAsync()
    {
        string response = await ExchangeAsync(ResourceStrings.LookupString(14059));
        // Any reply, even an empty one, counts as success; only a failed exchange gives false.
        return response != null;
    }

    /// <summary>
    /// Request activation from the server and map the answer to a license status
    /// </summary>
    internal async Task<FloatingLicenseStatus> ActivateAsync()
    {
        try
        {
            SetStatus(ResourceStrings.LookupString(15570));
            string response = await ExchangeAsync(ResourceStrings.LookupString(479));

            // Each check is exact, case-sensitive equality on the whole reply text as read to the
            // end of the stream.
            if (response == ResourceStrings.LookupString(451))
            {
                return FloatingLicenseStatus.Validated;
            }

            if (response == ResourceStrings.LookupString(491))
            {
                SetStatus(ResourceStrings.LookupString(270));
                return FloatingLicenseStatus.Exhausted;
            }

            if (response == ResourceStrings.LookupString(273))
            {
                SetStatus(ResourceStrings.LookupString(293));
                return FloatingLicenseStatus.Rejected;
            }

            // A reply that matches none of the known answers is treated as Rejected, while a null
            // reply falls through to AuthorizationFailed.
            if (response != null)
            {
                return FloatingLicenseStatus.Rejected;
            }
        }
        catch (Exception ex)
        {
            SetStatus(ResourceStrings.LookupString(368));
            Serilog.Log.Warning(ResourceStrings.LookupString(368));
            Serilog.Log.Error(StringExtensions.Sanitize(ex.ToString()));
        }

        // Reached when the exchange failed and returned null, or when an exception was thrown
        // above.
        return FloatingLicenseStatus.AuthorizationFailed;
    }

    private async Task<string> ExchangeAsync(string data)
    {
        try
        {
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(_server, _port);
                await using (var stream = client.GetStream())
                await using (var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true })
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // The time is read once so that the signed value and the EPOCH line carry the
                    // same number.
                    long epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // The signature covers the request line joined with the epoch, and the product
                    // code is passed in with it.
                    string authCode = SignPayload($"{data}_EPOCH:{epoch}", _productCode);

                    await writer.WriteLineAsync(data);
                    await writer.WriteLineAsync("AGENT:" + _productCode);
                    await writer.WriteLineAsync("MACHINE:" + _machineKey);
                    await writer.WriteLineAsync("HOST:" + Environment.MachineName);
                    await writer.WriteLineAsync("USER:" + Environment.UserName);
                    await writer.WriteLineAsync($"PROCESS:{DalsaTec.Gaea.Engine.Logging.SessionId}");
                    await writer.WriteLineAsync($"EPOCH:{epoch}");
                    await writer.WriteLineAsync("CLIENT:" + authCode);
                    // The empty line ends the request; the server's reply is read only after it is
                    // sent.
                    await writer.WriteLineAsync();

                    // Reading to the end waits until the server closes the connection, and no
                    // timeout is set here.
                    string response = await reader.ReadToEndAsync();
                    return response;
                }
            }
        }
        catch (Exception e)
        {
            SetStatus(ResourceStrings.LookupString(3636));
            Serilog.Log.Warning("Gaea Activation Server is currently unavailable!");
            Serilog.Log.Error(StringExtensions.Sanitize(e.ToString()));
            // This message is what SendWithDefaultAsync returns in place of a failed reply.
            LastError = e.Message;
        }

        return null;
    }

    internal delegate void StatusHandler(string status);
}
