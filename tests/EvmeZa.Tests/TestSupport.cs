/*
 * Builds locked packets, opens a loopback listener whose accepted sockets become Connections, and
 * reads past handshake packets; every wait is bounded by Timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dallevo.Core.Networking;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvmeZa.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Bounds the socket accept and the whole NextAsync loop.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Registers code-page encodings before any member here is first used.
    /// </summary>
    static TestSupport() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>A packet written by <paramref name="write"/> and locked, as received packets are.</summary>
    public static Packet Received(ushort opcode, Action<Packet> write)
    {
        var packet = new Packet(opcode);
        write(packet);
        packet.Lock();
        return packet;
    }

    /// <summary>A listener on 127.0.0.1 whose accepted sockets become accepting-side Connections.</summary>
    public static (int Port, Func<Task<Connection>> AcceptAsync, TcpListener Listener) Server()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        async Task<Connection> AcceptAsync()
        {
            var connection = new Connection();
            // Fails the test if Connect returns false; the accept wait throws after Timeout.
            Assert.True(await connection.Connect(await listener.AcceptSocketAsync().WaitAsync(Timeout)));
            return connection;
        }
        return (((IPEndPoint)listener.LocalEndpoint).Port, AcceptAsync, listener);
    }

    /// <summary>The next packet that is not part of the handshake.</summary>
    public static async Task<Packet> NextAsync(Connection connection)
    {
        // One token spans the loop, so skipped packets share the ten seconds instead of each
        // getting its own.
        using var cts = new CancellationTokenSource(Timeout);
        while (true)
        {
            var packet = await connection.Received.ReadAsync(cts.Token);
            if (packet.Opcode is not (0x5000 or 0x9000))
                return packet;
        }
    }
}
