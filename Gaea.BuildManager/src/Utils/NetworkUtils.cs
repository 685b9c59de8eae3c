using System.Net;
using System.Net.Sockets;

namespace DalsaTec.Gaea.BuildManager.Utils;

public static class NetworkUtils
{
    /// <summary>
    /// The host name that DNS gives for the address, or the address itself when it has none.
    /// </summary>
    public static string ResolveMachineNameFromIP(IPAddress address)
    {
        try
        {
            return Dns.GetHostEntry(address).HostName;
        }
        catch (SocketException)
        {
            return address.ToString();
        }
    }
}
