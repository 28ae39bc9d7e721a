using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace Dallevo.Core.Networking;

/// <summary>
/// One TCP connection carrying Packets. On the wire a packet is a 2-byte size (the payload's
/// length, top bit set when encrypted), then the opcode, two security bytes and the payload; an
/// encrypted packet has those last three Blowfish-encrypted and padded to whole blocks.
/// The accepting side opens the handshake with 0x5000 carrying a fresh 8-byte Blowfish key; the
/// connecting side takes that key and answers 0x5000 and 0x9000. Handshake packets are delivered
/// on Received like any other. A Connection is used once: after Disconnect a new one is made.
/// </summary>
public sealed class Connection
{
    private const ushort HandshakeOpcode = 0x5000;
    private const ushort HandshakeAcceptOpcode = 0x9000;
    private const int EncryptedFlag = 0x8000;

    private readonly Channel<Packet> _received = Channel.CreateUnbounded<Packet>(new UnboundedChannelOptions { SingleWriter = true });
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _keyReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private Socket? _socket;
    private Blowfish? _blowfish;
    private bool _answerHandshake;
    private int _isClosed;

    /// <summary>Packets in arrival order; completes when the connection closes.</summary>
    public ChannelReader<Packet> Received => _received.Reader;

    /// <summary>Completes when the socket closes, from either end.</summary>
    public Task WhenClosed => _closed.Task;

    /// <summary>Takes over an accepted socket and opens the handshake.</summary>
    public async Task<bool> Connect(Socket? accepted)
    {
        if (accepted is null || !accepted.Connected)
            return false;

        var key = RandomNumberGenerator.GetBytes(8);
        _blowfish = new Blowfish();
        _blowfish.Initialize(key);
        _keyReady.TrySetResult();
        Start(accepted);

        var handshake = new Packet(HandshakeOpcode);
        handshake.WriteBytes(key);
        try
        {
            await SendAsync(handshake).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning($"Connection: handshake to {NetworkHelper.GetSocketRemoteIP(accepted)} failed.", ex);
            Close();
            return false;
        }
    }

    /// <summary>
    /// Connects out to a server. The attempt is given up after <paramref name="timeout"/> (ten
    /// seconds when null); <paramref name="answerHandshake"/> makes this side answer the server's
    /// 0x5000 with 0x5000 and 0x9000.
    /// </summary>
    public async Task<bool> Connect(IPEndPoint endPoint, TimeSpan? timeout, bool answerHandshake)
    {
        var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(endPoint, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warning($"Connection: connecting to {endPoint} failed.", ex);
            socket.Dispose();
            return false;
        }

        _answerHandshake = answerHandshake;
        Start(socket);
        return true;
    }

    public async Task SendAsync(Packet packet)
    {
        var socket = _socket ?? throw new InvalidOperationException("The connection is not open.");
        if (packet.Encrypted)
        {
            await Task.WhenAny(_keyReady.Task, _closed.Task).ConfigureAwait(false);
            if (!_keyReady.Task.IsCompleted)
                throw new InvalidOperationException("The connection closed before its handshake gave a key.");
        }

        var frame = Frame(packet);
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            for (int sent = 0; sent < frame.Length;)
                sent += await socket.SendAsync(frame.AsMemory(sent), SocketFlags.None).ConfigureAwait(false);
        }
        catch (Exception) when (Volatile.Read(ref _isClosed) == 0)
        {
            Close();
            throw;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public Task Disconnect()
    {
        Close();
        return Task.CompletedTask;
    }

    private void Start(Socket socket)
    {
        _socket = socket;
        _ = Task.Run(ReceiveLoopAsync);
    }

    private byte[] Frame(Packet packet)
    {
        var payload = packet.GetBytes();
        if (payload.Length >= EncryptedFlag)
            throw new ArgumentException($"Packet 0x{packet.Opcode:X4} is too long ({payload.Length} bytes).");

        var body = new byte[4 + payload.Length];
        BitConverter.TryWriteBytes(body.AsSpan(0, 2), packet.Opcode);
        payload.CopyTo(body, 4);
        int size = payload.Length;
        if (packet.Encrypted)
        {
            body = _blowfish!.Encode(body, 0, body.Length);
            size |= EncryptedFlag;
        }
        return [.. BitConverter.GetBytes((ushort)size), .. body];
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            var sizeBytes = new byte[2];
            while (true)
            {
                await ReadExactlyAsync(sizeBytes).ConfigureAwait(false);
                int size = BitConverter.ToUInt16(sizeBytes);
                bool encrypted = (size & EncryptedFlag) != 0;
                int payloadLength = size & ~EncryptedFlag;

                byte[] body = new byte[encrypted ? (4 + payloadLength + 7) / 8 * 8 : 4 + payloadLength];
                await ReadExactlyAsync(body).ConfigureAwait(false);
                if (encrypted)
                {
                    if (_blowfish is null)
                        throw new InvalidDataException("An encrypted packet arrived before the handshake gave a key.");
                    body = _blowfish.Decode(body);
                }

                var packet = new Packet(BitConverter.ToUInt16(body, 0), encrypted, body.AsSpan(4, payloadLength).ToArray());
                await OnHandshakeAsync(packet).ConfigureAwait(false);
                await _received.Writer.WriteAsync(packet).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not (EndOfStreamException or ObjectDisposedException or SocketException or OperationCanceledException))
        {
            Logger.Error("Connection: receive failed.", ex);
        }
        catch (Exception)
        {
        }
        finally
        {
            Close();
        }
    }

    /// <summary>The connecting side takes the key from the first 0x5000 and answers it.</summary>
    private async Task OnHandshakeAsync(Packet packet)
    {
        if (packet.Opcode != HandshakeOpcode || _blowfish is not null || packet.Length < 8)
            return;

        _blowfish = new Blowfish();
        _blowfish.Initialize(packet.GetBytes(), 0, 8);
        _keyReady.TrySetResult();
        if (_answerHandshake)
        {
            await SendAsync(new Packet(HandshakeOpcode)).ConfigureAwait(false);
            await SendAsync(new Packet(HandshakeAcceptOpcode)).ConfigureAwait(false);
        }
    }

    private async Task ReadExactlyAsync(byte[] buffer)
    {
        for (int read = 0; read < buffer.Length;)
        {
            int count = await _socket!.ReceiveAsync(buffer.AsMemory(read), SocketFlags.None).ConfigureAwait(false);
            if (count == 0)
                throw new EndOfStreamException();
            read += count;
        }
    }

    private void Close()
    {
        if (Interlocked.Exchange(ref _isClosed, 1) == 1)
            return;
        try
        {
            _socket?.Shutdown(SocketShutdown.Both);
        }
        catch (Exception)
        {
        }
        _socket?.Dispose();
        _received.Writer.TryComplete();
        _closed.TrySetResult();
    }
}
