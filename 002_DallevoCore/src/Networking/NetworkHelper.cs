using System.Net;
using System.Net.Sockets;

namespace Dallevo.Core.Networking;

public static class NetworkHelper
{
    /// <summary>The socket's remote address, or IPAddress.None itself when it has none.</summary>
    public static IPAddress GetSocketRemoteIP(Socket socket)
    {
        try
        {
            return (socket?.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
        }
        catch (Exception)
        {
            return IPAddress.None;
        }
    }

    /// <summary>An address as text, resolved from a host name if need be; null when it cannot be.</summary>
    public static string? ResolveHostname(string hostOrIp)
    {
        if (string.IsNullOrWhiteSpace(hostOrIp))
            return null;
        if (IPAddress.TryParse(hostOrIp, out var address))
            return address.ToString();
        try
        {
            var addresses = Dns.GetHostAddresses(hostOrIp);
            var chosen = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            return chosen?.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The first port in from..to that can be bound on the address, or 0 if none can.</summary>
    public static int FindFreePort(IPAddress address, int from, int to)
    {
        for (int port = from; port <= to; port++)
        {
            try
            {
                using var probe = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                probe.Bind(new IPEndPoint(address, port));
                return port;
            }
            catch (SocketException)
            {
            }
        }
        return 0;
    }
}
