/*
 * Relays packets between a game client and a game server, letting parsers inspect each packet and
 * decide whether it is passed on. StartAsync takes the client's accepted socket and starts a fresh
 * run with its own cancellation token and connections. It then launches two receive loops, a close
 * watcher and one queue consumer. Both receive loops push wrapped packets into a single bounded
 * channel, so packets from both directions are handled one at a time in arrival order. The
 * connection to the game server is dialled only when the client sends opcode 0x5000, and
 * StopAsync, guarded by _alive, cancels the run and disconnects both sides.
 */
using EvmeZa.Framework.Enums;
using EvmeZa.Framework.PacketParser.Client;
using EvmeZa.Utilities;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Windows;
using EvmeZa.Framework.PacketParser.Server;

namespace EvmeZa.Framework
{
    public sealed partial class Session
    {
        /// <summary>
        /// Set by StartAsync on each run. It chooses which endpoint EstablishClientConnection dials
        /// and whether WaitForClosedAsync treats a close as a gateway close.
        /// </summary>
        public SessionType Type { get; set; }
        /// <summary>
        /// StopAsync clears this before cancelling, so receive loops and handlers that are still
        /// running drop their packets instead of sending them.
        /// </summary>
        public bool Alive => _alive;
        public Packet? DataPacket { get; set; }
        public AutoReloginHandler AutoReloginHandler { get; set; }
        public SessionData.LoginData LoginData => _loginData;
        public SessionData.Character Character => _character;
        public SessionData.MacroStats MacroStats => _macroStats;

        /// <summary>
        /// Despite its name, this connection is given the accepted game client socket in
        /// StartAsync. ReceiveFromClientAsync reads from it and SendToClient writes to it.
        /// </summary>
        private Connection _serverConnection = new();
        /// <summary>
        /// Outbound link to the game server, dialled by EstablishClientConnection.
        /// ReceiveFromServerAsync reads from it and SendToServer writes to it.
        /// </summary>
        private Connection _clientConnection = new();
        /// <summary>
        /// Replaced on every StartAsync. Each run's tasks read the token when they begin, and
        /// StopAsync cancels it to end them.
        /// </summary>
        private CancellationTokenSource _cts = new();
        private Task _processQueueTask;
        private bool _alive;

        #region Queuing Packets for Threads
        private readonly SessionData.LoginData _loginData = new();
        private readonly SessionData.Character _character = new();
        /// <summary>
        /// Readonly, but assigned in the constructor because MacroStats needs a reference to this
        /// session.
        /// </summary>
        private readonly SessionData.MacroStats _macroStats;
        /// <summary>
        /// With a capacity of 2048 and Wait mode, a full channel makes the receive loops await in
        /// EnqueueAsync instead of dropping packets, which stalls reading from both sockets.
        /// SingleReader holds because only ProcessQueueAsync reads; SingleWriter is false because
        /// two receive loops write.
        /// </summary>
        private readonly Channel<IPacketMessage> _channel = Channel.CreateBounded<IPacketMessage>(
            new BoundedChannelOptions(2048)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });

        /* Append Packet Message Structs Here */
        private readonly record struct GatewayPacket(Packet Packet) : IPacketMessage;

        /// <summary>
        /// GatewayPacket wraps every packet read from the game client and AgentPacket every packet
        /// from the game server, whatever the session type. ProcessMessageAsync chooses the handler
        /// by wrapper type alone.
        /// </summary>
        private readonly record struct AgentPacket(Packet Packet) : IPacketMessage;
        #endregion

        public Session()
        {
            // Both helpers receive this session, so they can reach it before StartAsync has run.
            AutoReloginHandler = new AutoReloginHandler(this);
            _macroStats = new SessionData.MacroStats(this);
        }

        /// <summary>
        /// Errors are logged and swallowed, so a caller cannot tell that initialization failed. If
        /// AutoReloginHandler.Initialize throws, MacroStats is never initialized.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                AutoReloginHandler.Initialize();
                _macroStats.Initialize();
            }
            catch (Exception e)
            {
                Logger.Error("Exception caught during initialization.", e);
            }
        }

        public async Task<bool> StartAsync(SessionType type, Socket? socket)
        {
            try
            {
                // AutoReloginHandler is notified before the previous run is stopped.
                if (type == SessionType.Gateway)
                    AutoReloginHandler.NotifyGatewayConnected();
                else if (type == SessionType.Agent)
                    AutoReloginHandler.NotifyAgentConnected();

                // Ends any previous run; when that run is no longer alive, this does nothing.
                await StopAsync();
                // Packets still queued from the previous run belong to its connections.
                while (_channel.Reader.TryRead(out _)) { }

                // New token and connections per run, so tasks of the old run keep their cancelled
                // token and do not pick up this run's packets.
                _cts = new CancellationTokenSource();
                _clientConnection = new Connection();
                _serverConnection = new Connection();
                Type = type;
                // On failure the method returns without starting any task, but Type already holds
                // the new value.
                _alive = await _serverConnection.Connect(socket);

                if (!_alive)
                    return false;

                // The consumer starts before the receivers, which lets queued packets be drained
                // as soon as they arrive.
                _processQueueTask = Task.Run(ProcessQueueAsync);

                // Parsing packets both from client and server.
                _ = Task.Run(ReceiveFromClientAsync);
                _ = Task.Run(ReceiveFromServerAsync);
                _ = Task.Run(WaitForClosedAsync);

                return true;
            }
            catch
            {
                // Any exception during start stops whatever part was already running and reports
                // false.
                await StopAsync();
                return false;
            }
        }

        /// <summary>
        /// Dials the game server for the current Type and returns true only when the connection
        /// succeeds. For a Gateway run it dials the resolved Globals.ServerIP and
        /// Globals.ServerPort; for an Agent run it dials LoginData.AgentIP and LoginData.AgentPort.
        /// </summary>
        private async Task<bool> EstablishClientConnection()
        {
            try
            {
                string? address = null;
                int port = 0;

                // Initializing default ips and ports.
                if (Type == SessionType.Gateway)
                {
                    address = NetworkHelper.ResolveHostname(Globals.ServerIP);
                    port = Globals.ServerPort;
                }
                else if (Type == SessionType.Agent)
                {
                    address = LoginData.AgentIP;
                    port = LoginData.AgentPort;
                }

                // Reached when Type is neither Gateway nor Agent, or when the address is null.
                if (address == null)
                {
                    Logger.Error("Initializing the client connection was unsuccessful.");
                    UI.ShowMessageBox("An error occurred when connecting to the game server.\nTry launching Silkroad again manually, if that does not work, restart your computer and try again.", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // IPAddress.Parse throws on a string that is not an IP literal. That exception is
                // caught below and logged, and false is returned without terminating the session.
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(address), port);
                if (!await _clientConnection.Connect(endpoint, null, true))
                {
                    // A refused connection ends the whole session, including the accepted client
                    // socket, and is reported as a disconnection.
                    await ClientTerminatedAsync();
                    return false;
                }

                return true;
            }
            catch (Exception error)
            {
                Logger.Error("Exception occurred when trying to establishing the server connection to the game client.", error);
            }

            return false;
        }

        #region Session Tasks
        /// <summary>
        /// Reads the queued packet messages and processes them one at a time.
        /// </summary>
        private Task ProcessQueueAsync()
        {
            // _cts is read only when Task.Run executes this wrapper.
            return ProcessQueueAsync(_cts.Token);
        }

        private async Task ProcessQueueAsync(CancellationToken token)
        {
            ChannelReader<IPacketMessage> reader = _channel.Reader;

            try
            {
                // The loop is normally ended by cancelling the token, which throws
                // OperationCanceledException and is caught below.
                while (await reader.WaitToReadAsync(token))
                {
                    // One message is taken per wake-up, and the loop then waits again.
                    if (reader.TryRead(out var message))
                    {
                        // A failing handler is logged, and the loop goes on with the next packet.
                        try { await ProcessMessageAsync(message, token); }
                        catch (Exception ex) when (ex is not OperationCanceledException) { Logger.Error("Exception caught while handling a packet.", ex); }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Incoming packets from the game client are queued.
        /// </summary>
        private Task ReceiveFromClientAsync()
        {
            return ReceiveFromClientAsync(_cts.Token);
        }

        private async Task ReceiveFromClientAsync(CancellationToken token)
        {
            try
            {
                // Enumeration ends when the token is cancelled.
                await foreach (var packet in _serverConnection.Received.ReadAllAsync(token))
                {
                    // Handle if session was dropped.
                    if (!_alive)
                        return;

                    // Can wait here while the channel is full.
                    await EnqueueAsync(new GatewayPacket(packet), token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Incoming packets from the game server are queued.
        /// </summary>
        private Task ReceiveFromServerAsync()
        {
            return ReceiveFromServerAsync(_cts.Token);
        }

        private async Task ReceiveFromServerAsync(CancellationToken token)
        {
            try
            {
                await foreach (var packet in _clientConnection.Received.ReadAllAsync(token))
                {
                    if (_alive == false)
                        return;

                    // Can wait here while the channel is full.
                    await EnqueueAsync(new AgentPacket(packet), token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Waits until either connection closes or the session is cancelled and reports the disconnection.
        /// </summary>
        private Task WaitForClosedAsync()
        {
            // The run's Type is taken with its token: a newer run may change Type before this
            // watcher wakes, and the watcher judges by the run it belongs to.
            return WaitForClosedAsync(Type, _cts.Token);
        }

        private async Task WaitForClosedAsync(SessionType type, CancellationToken token)
        {
            try
            {
                // The infinite delay ends only on cancellation. WhenAny completes instead of
                // throwing when that happens, so the gateway check below runs in that case too.
                await Task.WhenAny(
                    _serverConnection.WhenClosed,
                    _clientConnection.WhenClosed,
                    Task.Delay(-1, token)
                );

                // The close of a gateway run that AutoReloginHandler expects, or that happens
                // while the view model shows AgentOnline, is not reported. This check comes before
                // the token check, so it also covers cancelled gateway runs.
                if (type == SessionType.Gateway &&
                    (AutoReloginHandler.IsGatewayDisconnectExpected() || GameState.ViewModel.ConnectionState == ConnectionState.AgentOnline))
                    return;

                // A run stopped on purpose (StopAsync, a restart, ClientTerminatedAsync or
                // ShutdownAsync) is not reported here; ClientTerminatedAsync reports it itself.
                if (token.IsCancellationRequested)
                    return;

                // An unplanned close stops both sides first and then notifies AutoReloginHandler
                // once.
                await StopAsync();
                await AutoReloginHandler.NotifyDisconnectionAsync();
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task ProcessMessageAsync(IPacketMessage message, CancellationToken token)
        {
            switch (message)
            {
                case GatewayPacket(var packet):
                    // Packets from the client side go through the client parsers and on to the
                    // server.
                    await HandleClientPacketAsync(packet, token);
                    break;

                case AgentPacket(var packet):
                    // Packets from the server side go through the server parsers and on to the
                    // client.
                    await HandleServerPacketAsync(packet, token);
                    break;
            }
        }

        /// <summary>
        /// With the default token the write can wait indefinitely for space in the channel.
        /// </summary>
        private Task EnqueueAsync(IPacketMessage message, CancellationToken token = default)
        {
            return _channel.Writer.WriteAsync(message, token).AsTask();
        }

        /// <summary>
        /// Parses a packet from the game client and forwards it to the game server.
        /// </summary>
        private async Task HandleClientPacketAsync(Packet packet, CancellationToken token)
        {
            // Packets still queued after StopAsync are discarded here.
            if (!_alive || packet == null)
                return;

            // Starts as true, so opcodes not listed below are forwarded unchanged. A parser that
            // returns false keeps its packet from reaching the server.
            bool success = true;

            switch (packet.Opcode)
            {
                // These opcodes are never forwarded to the server.
                case 0x2001:
                case 0x9000:
                    return;
                case 0x5000:
                    // The packet is not forwarded and the result is ignored; a failed connect is
                    // already handled inside EstablishClientConnection. Each repeated 0x5000 dials
                    // again.
                    await EstablishClientConnection();
                    return;
                case 0x6102:
                    success = await PacketParser.Client.Gateway.Login(this, packet);
                    break;
                case 0x6103:
                    success = await PacketParser.Client.Agent.Login(this, packet);
                    break;
                case 0xF02F:
                    success = await PacketParser.Client.Agent.PINCode(this, packet);
                    break;
                case 0x7001:
                    success = await PacketParser.Client.Agent.SelectCharacter(this, packet);
                    break;
                case 0xF068:
                    success = await PacketParser.Client.Launcher.GameAlerts(packet);
                    break;
            }

            if (success)
                await SendToServer(packet);
        }

        /// <summary>
        /// Parses a packet from the game server and forwards it to the game client.
        /// </summary>
        private async Task HandleServerPacketAsync(Packet packet, CancellationToken token)
        {
            if (!_alive || packet == null)
                return;

            // Starts as true, so unlisted opcodes reach the client unchanged, and a parser
            // returning false withholds its packet.
            bool success = true;

            switch (packet.Opcode)
            {
                // These opcodes are never forwarded to the client.
                case 0x5000:
                case 0x9000:
                    return;
                case 0xA101:
                    success = await PacketParser.Server.Gateway.ServerList(this, packet);
                    break;
                case 0xA102:
                    success = await PacketParser.Server.Gateway.LoginReply(this, packet);
                    break;
                case 0xAA4E:
                    success = await PacketParser.Server.Gateway.Settings(this, packet);
                    break;
                case 0xB007:
                    success = await PacketParser.Server.Agent.CharacterList(this, packet);
                    break;
                case 0xAA4F:
                    success = await PacketParser.Server.CharacterScreen.PinCodeRequest(this, packet);
                    break;
                case 0xAA50:
                    success = await PacketParser.Server.CharacterScreen.PinCodeError(this, packet);
                    break;
                case 0x3020:
                    success = await PacketParser.Server.Character.Spawn(this, packet);
                    break;
                case 0x34A5:
                    success = await PacketParser.Server.Character.DataStart(this, packet);
                    break;
                case 0x3013:
                    success = await PacketParser.Server.Character.Data(this, packet);
                    break;
                case 0x34A6:
                    success = await PacketParser.Server.Character.DataEnd(this, packet);
                    break;
                case 0x304E:
                    success = await PacketParser.Server.Character.StatsUpdate(this, packet);
                    break;
                case 0x303D:
                    success = await PacketParser.Server.Vitals.Main(this, packet);
                    break;
                case 0x3057:
                    success = await PacketParser.Server.Vitals.Update(this, packet);
                    break;
                case 0xAA9E:
                    success = await PacketParser.Server.Macro.State(this, packet);
                    break;
                case 0x3056:
                    success = await PacketParser.Server.Character.ExpGained(this, packet);
                    break;
                case 0x30BF:
                    success = await PacketParser.Server.Character.StateUpdate(this, packet);
                    break;
                case 0xB034:
                    success = await PacketParser.Server.Item.Move(this, packet);
                    break;
            }

            if (success)
                await SendToClient(packet);
        }

        /// <summary>
        /// Failures are swallowed, so callers, including the parsers, get no sign that the packet
        /// was not sent.
        /// </summary>
        public async Task SendToClient(Packet packet)
        {
            try
            {
                if (_serverConnection != null)
                    await _serverConnection.SendAsync(packet);
            }
            catch { }
        }

        /// <summary>
        /// Failures are swallowed, so callers, including the parsers, get no sign that the packet
        /// was not sent.
        /// </summary>
        public async Task SendToServer(Packet packet)
        {
            try
            {
                if (_clientConnection != null)
                    await _clientConnection.SendAsync(packet);
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Stops the session by cancelling its tasks and disconnecting both connections.
        /// </summary>
        public async Task StopAsync()
        {
            // Stop listeners if session is alive.
            if (_alive)
            {
                // Cleared first, so a later call returns at once and any loop or handler still
                // running drops its packets.
                _alive = false;

                try
                {
                    if (_cts != null)
                    {
                        if (_cts.IsCancellationRequested == false)
                        {
                            // Cancellation ends the run's loops. The watcher's WhenAny then
                            // completes with a cancelled token, so the watcher does not report
                            // this stop.
                            _cts.Cancel();
                        }
                    }
                }
                catch { }

                // Close connections
                if (_clientConnection != null)
                {
                    try
                    {
                        // The server-side link is closed first, then the client's socket.
                        await _clientConnection.Disconnect();
                    }
                    catch { }
                }

                if (_serverConnection != null)
                {
                    try
                    {
                        await _serverConnection.Disconnect();
                    }
                    catch { }
                }
            }

            return;
        }

        /// <summary>
        /// Stops the session and notifies the AutoReloginHandler of the disconnection.
        /// </summary>
        public async Task ClientTerminatedAsync()
        {
            try
            {
                // The disconnection is reported even when StopAsync had nothing to stop.
                await StopAsync();
                await AutoReloginHandler.NotifyDisconnectionAsync();
            }
            catch (Exception e)
            {
                Logger.Error("Exception caught when terminating AutoReloginHandler.", e);
            }

            return;
        }

        /// <summary>
        /// Unlike ClientTerminatedAsync, this sends no disconnection notice. AutoReloginHandler and
        /// MacroStats are shut down before the connections close, and any exception skips the
        /// remaining steps.
        /// </summary>
        public async Task ShutdownAsync()
        {
            try
            {
                // Stop the AutoReloginHandler threading and tasks
                AutoReloginHandler.Shutdown();
                MacroStats.Shutdown();
                await StopAsync();
            }
            catch (Exception e)
            {
                Logger.Error("Exception caught when terminating session handler.", e);
            }

            return;
        }
    }
}
