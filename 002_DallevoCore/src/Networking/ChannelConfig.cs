using System.Net.Sockets;
using System.Threading.Channels;

namespace Dallevo.Core.Networking;

public static class ChannelConfig
{
    /// <summary>
    /// A bounded queue of accepted sockets; the accept loops write, one consumer reads, and a full
    /// queue makes writers wait.
    /// </summary>
    public static Channel<Socket> CreateConnectionAcceptChannel(int capacity)
        => Channel.CreateBounded<Socket>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
}
