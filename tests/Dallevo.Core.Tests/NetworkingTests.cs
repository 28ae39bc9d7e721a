/*
 * Exercises the networking layer, partly over loopback sockets and partly in memory. It covers a
 * listener and connection pair that completes the handshake and exchanges plain and encrypted
 * packets, the listener's per-address connection rate, the router's per-key ordering and its
 * handling of a throwing handler, Packet's lock and bounds rules, and Blowfish block round trips.
 * StartOnFreePort binds listeners, and NextAsync drops the handshake packets 0x5000 and 0x9000
 * from a connection's Received channel. Fields and AssertFields write one set of values and read
 * them back, some as other types, to check the byte layout.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dallevo.Core.Networking;
using Dallevo.Core.Networking.Listeners;
using Dallevo.Core.Networking.Routing;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using Xunit;

namespace Dallevo.Core.Tests;

public sealed class NetworkingTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Runs once before any test in the class and makes code-page encodings available, since .NET
    /// on its own offers only a few built-in encodings.
    /// </summary>
    static NetworkingTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Starts the listener on a port the OS picks, trying again if it is taken meanwhile.</summary>
    private static int StartOnFreePort(SocketListener listener)
    {
        // Binding port 0 makes the OS pick a free port. Another process can take that port between
        // probe.Stop and listener.Start, so the probe repeats, and the test fails after the fifth
        // failed start.
        for (int attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            if (listener.Start(new IPEndPoint(IPAddress.Loopback, port)))
                return port;
            Assert.True(attempt < 5, "No free port could be bound.");
        }
    }

    /// <summary>The next packet that is not part of the handshake.</summary>
    private static async Task<Packet> NextAsync(Connection connection)
    {
        using var cts = new CancellationTokenSource(Timeout);
        while (true)
        {
            var packet = await connection.Received.ReadAsync(cts.Token);
            if (packet.Opcode is not (0x5000 or 0x9000))
                return packet;
        }
    }

    private static Packet Fields(ushort opcode, bool encrypted)
    {
        var packet = new Packet(opcode, encrypted);
        packet.WriteUInt8(200);
        // 251 is written as an unsigned byte, and AssertFields reads it back as a signed byte: 251
        // - 256 = -5.
        packet.WriteUInt8(251);
        packet.WriteBool(true);
        packet.WriteUInt16(0xBEEF);
        packet.WriteUInt32(0xDEADBEEF);
        packet.WriteUInt64(ulong.MaxValue - 1);
        packet.WriteAscii("Grüße");
        packet.WriteBytes([1, 2, 3]);
        return packet;
    }

    private static void AssertFields(Packet packet, ushort opcode, bool encrypted)
    {
        Assert.Equal((opcode, encrypted), (packet.Opcode, packet.Encrypted));
        Assert.Equal((byte)200, packet.ReadUInt8());
        Assert.Equal((sbyte)-5, packet.ReadInt8());
        Assert.True(packet.ReadBool());
        Assert.Equal((ushort)0xBEEF, packet.ReadUInt16());
        Assert.Equal(0xDEADBEEF, packet.ReadUInt32());
        // ulong.MaxValue - 1 has the same bits as the signed value -2, so reading it as Int64
        // gives -2.
        Assert.Equal(-2, packet.ReadInt64());
        Assert.Equal("Grüße", packet.ReadAscii());
        // The three raw bytes 1, 2, 3 read as a little-endian UInt16 give 0x0201, then a byte
        // gives 3. One more read must hit the end.
        Assert.Equal(((ushort)0x0201, (byte)3), (packet.ReadUInt16(), packet.ReadUInt8()));
        Assert.Throws<EndOfStreamException>(() => packet.ReadUInt8());
    }

    [Fact]
    public async Task Listener_and_connection_handshake_and_exchange_plain_and_encrypted_packets()
    {
        var accepted = new TaskCompletionSource<Connection>();
        var listener = new SocketListener(maxConcurrentAccepts: 1);
        // With a handler set, each accepted socket is wrapped in a server-side Connection that
        // performs its side of the handshake before the test receives it.
        listener._incoming = async socket =>
        {
            var connection = new Connection();
            Assert.True(await connection.Connect(socket));
            accepted.SetResult(connection);
        };
        int port = StartOnFreePort(listener);
        try
        {
            var client = new Connection();
            Assert.True(await client.Connect(new IPEndPoint(IPAddress.Loopback, port), null, true));
            var server = await accepted.Task.WaitAsync(Timeout);

            using var cts = new CancellationTokenSource(Timeout);
            // The handshake packets appear on Received as well: 0x5000 on the client, and 0x5000
            // followed by 0x9000 on the server.
            Assert.Equal(0x5000, (await client.Received.ReadAsync(cts.Token)).Opcode);
            Assert.Equal(0x5000, (await server.Received.ReadAsync(cts.Token)).Opcode);
            Assert.Equal(0x9000, (await server.Received.ReadAsync(cts.Token)).Opcode);

            // Plain and encrypted packets are sent in both directions, and each must arrive with
            // its opcode, its Encrypted flag and all of its fields intact.
            await client.SendAsync(Fields(0x1001, encrypted: false));
            await client.SendAsync(Fields(0x1002, encrypted: true));
            AssertFields(await NextAsync(server), 0x1001, false);
            AssertFields(await NextAsync(server), 0x1002, true);

            await server.SendAsync(Fields(0x2001, encrypted: true));
            await server.SendAsync(Fields(0x2002, encrypted: false));
            AssertFields(await NextAsync(client), 0x2001, true);
            AssertFields(await NextAsync(client), 0x2002, false);

            // A client disconnect must close the server side and complete its Received channel, or
            // these waits time out.
            await client.Disconnect();
            await server.WhenClosed.WaitAsync(Timeout);
            await server.Received.Completion.WaitAsync(Timeout);
        }
        finally
        {
            await listener.StopAsync();
        }
    }

    [Fact]
    public async Task Listener_refuses_connections_past_its_per_address_rate()
    {
        // Without an _incoming handler, accepted sockets are published on NewSockets.
        var listener = new SocketListener(maxConcurrentAccepts: 1, maxConnectionsPerSecond: 2, connectionRateWindowMs: 60_000);
        int port = StartOnFreePort(listener);
        var clients = new List<TcpClient>();
        try
        {
            for (int i = 0; i < 3; i++)
            {
                var client = new TcpClient();
                clients.Add(client);
                try
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                }
                catch (SocketException) when (i == 2)
                {
                    // The refused third client may see the listener's reset before its connect completes.
                }
            }
            using var cts = new CancellationTokenSource(Timeout);
            (await listener.NewSockets.ReadAsync(cts.Token)).Dispose();
            (await listener.NewSockets.ReadAsync(cts.Token)).Dispose();
            while (listener.TotalRejects == 0 && !cts.IsCancellationRequested)
                await Task.Delay(20);

            // Exactly one reject was counted, and the refused socket was never published.
            Assert.Equal(1, listener.TotalRejects);
            Assert.False(listener.NewSockets.TryRead(out _));
        }
        finally
        {
            clients.ForEach(c => c.Dispose());
            await listener.StopAsync();
        }
    }

    [Fact]
    public async Task Router_keeps_a_sessions_order_while_other_sessions_run()
    {
        var handled = new ConcurrentQueue<(ushort Session, uint Sequence)>();
        var firstOfSessionOne = new TaskCompletionSource();
        var sessionTwoDone = new TaskCompletionSource();
        var allDone = new CountdownEvent(7);
        // The third argument returns the opcode, so the opcode serves as the session in this test.
        // Seven packets go in, matching the countdown of 7.
        await using var router = new BasicPacketRouter(
            async packet =>
            {
                var sequence = packet.ReadUInt32();
                if (packet.Opcode == 1 && sequence == 0)
                    await sessionTwoDone.Task; // session 1 stalls until session 2 has run
                handled.Enqueue((packet.Opcode, sequence));
                if (packet.Opcode == 2 && sequence == 2)
                    sessionTwoDone.SetResult();
                allDone.Signal();
            },
            packet => packet.Opcode != 0,
            packet => packet.Opcode);

        foreach (var (session, sequence) in new (ushort, uint)[] { (1, 0), (1, 1), (1, 2), (2, 0), (2, 1), (2, 2), (0, 0) })
        {
            var packet = new Packet(session);
            packet.WriteUInt32(sequence);
            // The packet is locked before routing because a Packet refuses reads until it is
            // locked.
            packet.Lock();
            await router.Route(packet);
        }

        Assert.True(allDone.Wait(Timeout));
        var order = handled.ToList();
        Assert.Equal(new uint[] { 0, 1, 2 }, order.Where(h => h.Session == 1).Select(h => h.Sequence));
        Assert.Equal(new uint[] { 0, 1, 2 }, order.Where(h => h.Session == 2).Select(h => h.Sequence));
        // Session 2 finished before anything of session 1 was recorded, while each session kept
        // its own order.
        Assert.True(order.FindIndex(h => h.Session == 2 && h.Sequence == 2) < order.FindIndex(h => h.Session == 1));
    }

    [Fact]
    public async Task A_failing_packet_does_not_stop_the_packets_after_it()
    {
        var handled = new ConcurrentQueue<uint>();
        var done = new CountdownEvent(2);
        // Every packet maps to the same key 7, so all three run in one ordered sequence. The first
        // one throws, and the countdown of 2 plus the result [1, 2] show the later two still ran.
        await using var router = new BasicPacketRouter(
            packet =>
            {
                var sequence = packet.ReadUInt32();
                if (sequence == 0) throw new InvalidOperationException("handler failure");
                handled.Enqueue(sequence);
                done.Signal();
                return Task.CompletedTask;
            },
            packet => true,
            packet => 7);

        for (uint sequence = 0; sequence < 3; sequence++)
        {
            var packet = new Packet(0x7001);
            packet.WriteUInt32(sequence);
            packet.Lock();
            await router.Route(packet);
        }

        Assert.True(done.Wait(Timeout));
        Assert.Equal(new uint[] { 1, 2 }, handled);
    }

    [Fact]
    public void Packet_refuses_writes_after_lock_and_reads_before_it_or_past_its_end()
    {
        var packet = new Packet(0x1234);
        packet.WriteUInt16(7);
        Assert.Throws<InvalidOperationException>(() => packet.ReadUInt16());
        packet.Lock();
        Assert.Throws<InvalidOperationException>(() => packet.WriteUInt8(1));
        // Length counts the two written bytes, not the header.
        Assert.Equal(2, packet.Length);
        // A 4-byte read needs more than the 2 bytes present. The UInt16 read after it still
        // returns 7, so the failed read did not move the position.
        Assert.Throws<EndOfStreamException>(() => packet.ReadUInt32());
        Assert.Equal((ushort)7, packet.ReadUInt16());
        Assert.Throws<EndOfStreamException>(() => packet.ReadAscii());
    }

    [Fact]
    public void Blowfish_round_trips_whole_blocks()
    {
        var key = Encoding.ASCII.GetBytes("xxKEY12345xx");
        var data = Encoding.ASCII.GetBytes("thirteen byte");
        var blowfish = new Blowfish();
        // Only 8 bytes from offset 2 are used as the key, which is "KEY12345". The second instance
        // is initialized with exactly those bytes and can decode the result.
        blowfish.Initialize(key, 2, 8);

        var encoded = blowfish.Encode(data, 0, data.Length);
        // Blowfish works on 8-byte blocks, so the 13 input bytes are padded to 16. Decoding
        // returns those 3 padding bytes as zeros.
        Assert.Equal(16, encoded.Length);
        Assert.NotEqual(data, encoded[..13]);

        var other = new Blowfish();
        other.Initialize(Encoding.ASCII.GetBytes("KEY12345"));
        Assert.Equal([.. data, 0, 0, 0], other.Decode(encoded));
        // An input of 5 bytes is not a whole number of 8-byte blocks and is rejected.
        Assert.Throws<ArgumentException>(() => other.Decode(new byte[5]));
    }
}
