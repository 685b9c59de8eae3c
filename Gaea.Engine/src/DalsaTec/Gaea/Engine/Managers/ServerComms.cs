/*
 * Sends numbered license commands to a TCP server and returns its text reply. Each call to Send
 * opens a new connection, writes one request and reads until the server closes the stream. The
 * public methods wrap Send: "0" pings, "1" releases a license, "2" gets a license response and "3"
 * gets license status. Only the values set in the constructor are shared between calls. Failures
 * raise LicenseStatus messages and log the exception text through EncryptText, then return null.
 */
using System.Net.Sockets;
using Babel.Licensing;
using Serilog;

namespace DalsaTec.Gaea.Engine.Managers;

/// <summary>
/// Handles communications with the server
/// </summary>
internal partial class ServerComms
{
    /// <summary>
    /// Holds the server address passed as ipAddress and is used as the host in ConnectAsync.
    /// </summary>
    private readonly string _key;
    private string _id;
    private int _port;
    private readonly string hkey;
    internal delegate void LicenseStatusHandler(string message);
    internal event LicenseStatusHandler? LicenseStatus;

    public ServerComms(string id, string ipAddress, int port)
    {
        _id = id;
        _key = ipAddress;
        _port = port;

        // Computed once per instance and sent unchanged as the third line of every request.
        hkey = HardwareId.Create().ToMachineKey(5);
    }
        

    /// <summary>
    /// Gets a license response from the server
    /// </summary>
    internal async Task<string?> GetLicenseResponse() => await Send("2");

    internal async Task<string?> GetLicenseStatus() => await Send("3");

    internal async Task<LicenseReleaseStatus> ReleaseLicense()
    {
        try
        {
            RaiseLicenseStatus("Releasing license!");
            string? result = await Send("1");
            // Reply codes are matched exactly, so any other text, including an empty reply, is
            // treated as in use.
            switch (result)
            {
                case "REL-NOTFOUND":
                    RaiseLicenseStatus("License not found");
                    return LicenseReleaseStatus.NotFound;
                case "REL-OK":
                    return LicenseReleaseStatus.Released;
                case "REL-INUSE":
                    RaiseLicenseStatus("License is in use");
                    return LicenseReleaseStatus.InUse;
            }

            // A null result means Send failed and already reported it, so it falls through to
            // Error.
            if (result != null)
                return LicenseReleaseStatus.InUse;
        } catch (Exception ex)
        {
            RaiseLicenseStatus("Communication error");
            Log.Warning("Communication error");
            Log.Error(FileHelper.EncryptText(ex.ToString()));
        }

        return LicenseReleaseStatus.Error;

    }

    /// <summary>
    /// Tests if the server is available
    /// </summary>
    internal async Task<bool> Ping() => await Send("0") is not null;

    /// <summary>
    /// Sends data to the server
    /// </summary>
    private async Task<string?> Send(string method)
    {
        try
        {
            using TcpClient client = new();
            await client.ConnectAsync(_key, _port);

            await using NetworkStream stream = client.GetStream();
            // AutoFlush pushes each line to the socket as soon as it is written, so the whole
            // request is sent before the read starts.
            await using StreamWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8)
            {
                AutoFlush = true
            };

            DateTimeOffset dt = DateTimeOffset.UtcNow;
            long unixTime = dt.ToUnixTimeSeconds();

            // For method "1" at Unix time 1000 this signs "1 -1000"; both parts are also sent on
            // their own lines.
            string toSend = $"{method} -{unixTime}";

            string sig = Signature(toSend, _id);

            await writer.WriteLineAsync($"{method}");
            await writer.WriteLineAsync($"{_id}");
            await writer.WriteLineAsync($"{hkey}");
            await writer.WriteLineAsync($"{Environment.MachineName}");
            await writer.WriteLineAsync($"{Environment.UserName}");
            await writer.WriteLineAsync($"{unixTime}");
            await writer.WriteLineAsync($"{sig}");
            // A blank line follows the seven fields: method, id, hardware key, machine name, user
            // name, time and signature.
            await writer.WriteLineAsync();

            using StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8);



            // Read the response from the server
            string response = await reader.ReadToEndAsync();
            // ReadToEndAsync returns only after the server closes the connection, so the result is
            // the whole reply.
            return response;

        } catch (Exception ex)
        {
            RaiseLicenseStatus("Communication err");
            Log.Warning("Communication error");
            Log.Error(FileHelper.EncryptText(ex.ToString()));
            // Callers read null as a failed or unreachable server, which makes Ping return false.
            return null;
        }
    }
}
