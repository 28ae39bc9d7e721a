/*
 * Keeps one server connection at a time in static state and runs its lifecycle. A host string is
 * checked and, if it is not an IP literal, resolved through DNS; the first address is then passed
 * to the IPAddress overload. That overload tears down any earlier session, opens a new Connection,
 * and starts two background tasks that share one cancellation token. One task reads incoming
 * packets and dispatches each by opcode under a single-entry semaphore, and the other logs when
 * the connection closes. DisconnectAsync clears the alive flag, cancels the token and drops the
 * connection, and SendAsync and the dispatcher both check that state before acting.
 */
#nullable enable
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Dallevo.Core.Networking;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using Dallevo.Core.Logging;
using EvmeZa.Launcher.PacketParser;

namespace EvmeZa.Launcher
{
    /// <summary>
    /// Manages the server TCP session lifecycle.
    /// Owns the Connection, cancellation, and incoming packet loop.
    /// </summary>
    public static class Session
    {
        /// <summary>
        /// Capacity 1 lets only one packet handler run at a time.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced on every connect attempt, so cancelling it in DisconnectAsync signals the loops
        /// started for the current session.
        /// </summary>
        private static CancellationTokenSource? _sessionCts = new CancellationTokenSource();
        private static Connection? _gameConnection;
        private static Task? _receiveLoopTask;
        private static Task? _closeWatchTask;
        /// <summary>
        /// Set only after a successful Connect and cleared first in DisconnectAsync. The receive
        /// loop, the dispatcher and SendAsync all read it to stop work on a dead session.
        /// </summary>
        private static bool _isAlive;

        #region Properties

        /// <summary>
        /// Checks if the connection is alive.
        /// </summary>
        public static bool Alive => _isAlive;

        #endregion Properties

        #region Connection

        /// <summary>
        /// Connect to the server asynchronously from a host string.
        /// </summary>
        /// <param name="hostOrIp">Server IP address or hostname.</param>
        /// <param name="port">Server port.</param>
        /// <returns>Whether or not the connection succeeded.</returns>
        public static async Task<bool> ConnectAsync(string hostOrIp, int port)
        {
            // Rejects blank hosts and ports outside 1..65535; port 0 or 70000 returns false
            // without any network call.
            if (string.IsNullOrWhiteSpace(hostOrIp) || port <= 0 || port > 65535)
            {
                return false;
            }

            // Try to parse as IP address first
            if (!IPAddress.TryParse(hostOrIp, out IPAddress? ipAddress))
            {
                // Treat it as a hostname and resolve it to an IP
                try
                {
                    IPAddress[] resolvedIps = await Dns.GetHostAddressesAsync(hostOrIp);
                    if (resolvedIps.Length == 0)
                    {
                        return false;
                    }

                    // Only the first resolved address is tried, and the rest are not attempted if
                    // it fails.
                    return await ConnectAsync(resolvedIps[0], port);
                }
                catch (Exception ex)
                {
                    Logger.Error($"[Game] Unable to resolve hostname '{hostOrIp}'.", ex);
                    return false;
                }
            }

            return await ConnectAsync(ipAddress, port);
        }

        /// <summary>
        /// Connect to the server asynchronously.
        /// </summary>
        /// <param name="ipAddress">Server IP address.</param>
        /// <param name="port">Server port.</param>
        /// <returns>Whether or not the connection succeeded.</returns>
        public static async Task<bool> ConnectAsync(IPAddress ipAddress, int port)
        {
            try
            {
                // Ends any earlier session first, so its token is cancelled and its connection is
                // disconnected before the static fields are overwritten.
                await DisconnectAsync();

                _gameConnection = new Connection();
                _sessionCts = new CancellationTokenSource();

                bool success = await _gameConnection.Connect(new IPEndPoint(ipAddress, port), null, true);

                if (!success)
                {
                    return false;
                }

                _isAlive = true;

                // Both loops run on the thread pool, so ConnectAsync returns as soon as the
                // connection is up.
                _receiveLoopTask = Task.Run(() => ReceiveLoopAsync(_sessionCts!.Token));
                _closeWatchTask = Task.Run(() => CloseWatchAsync(_sessionCts!.Token));

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to connect to Game server.", ex);

                // Resets the shared state when an exception occurs partway through, such as one
                // thrown by Connect on the new Connection.
                await DisconnectAsync();

                return false;
            }
        }

        /// <summary>
        /// Disconnect from the server asynchronously.
        /// </summary>
        public static async Task DisconnectAsync()
        {
            // Cleared before cancelling, so code that checks the flag in the meantime already
            // treats the session as dead.
            _isAlive = false;

            try
            {
                // Skips Cancel on a token that was already cancelled, as happens when
                // DisconnectAsync runs twice in a row.
                if (_sessionCts != null &&
                    !_sessionCts.IsCancellationRequested)
                {
                    _sessionCts.Cancel();
                }
            }
            catch { }

            if (_gameConnection != null)
            {
                // The Connection instance is single-use; the next connect creates a fresh one.
                try
                {
                    // Any error here is swallowed, so the field below is still cleared.
                    await _gameConnection.Disconnect();
                }
                catch { }

                _gameConnection = null;
            }
        }

        #endregion Connection

        #region Incoming Packets

        private static async Task ReceiveLoopAsync(CancellationToken token)
        {
            try
            {
                if (_gameConnection == null)
                {
                    return;
                }

                // Ends when the channel completes or the token is cancelled. Cancellation surfaces
                // as OperationCanceledException, which is treated as a normal exit.
                await foreach (Packet packet in _gameConnection.Received.ReadAllAsync(token))
                {
                    // Checked for each packet, so packets still queued after a disconnect are
                    // dropped instead of dispatched.
                    if (!_isAlive)
                    {
                        break;
                    }

                    // Packets are awaited one after another, so a slow handler delays every later
                    // packet.
                    await ProcessPacketAsync(packet, token);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal
            }
            catch (Exception ex)
            {
                Logger.Error("[Session] Exception in ReceiveLoopAsync.", ex);
            }
        }

        private static async Task ProcessPacketAsync(Packet packet, CancellationToken token)
        {
            // Waiting outside the try means a cancellation here goes to the receive loop without
            // releasing a semaphore that was never acquired.
            await _lock.WaitAsync(token);
            try
            {
                // Checked again under the lock because DisconnectAsync may have run while this
                // call was waiting.
                if (!_isAlive || _gameConnection == null)
                    return;

                // Opcodes with no case, and the four grouped at the end, are consumed with no
                // action.
                switch (packet.Opcode)
                {
                    case 0x2001:
                        await Handshake.ModuleType(packet);
                        break;
                    case 0xA100:
                        await Gateway.VersionRespond(packet);
                        break;
                    case 0x1001:
                        await Download.FileStream(packet);
                        break;
                    case 0xA004:
                        await Download.FileStreamEnded(packet);
                        break;
                    case 0x2005:
                    case 0x5000:
                    case 0x6005:
                    case 0xA104:
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Valid task cancellation
            }
            catch (Exception ex)
            {
                Logger.Error("[Session] Exception in ProcessPacketAsync.", ex);
            }
            finally
            {
                _lock.Release();
            }
        }

        #endregion Incoming Packets

        #region Close Watch

        private static async Task CloseWatchAsync(CancellationToken token)
        {
            try
            {
                if (_gameConnection == null)
                {
                    return;
                }

                // The token is not passed here, so cancelling the session does not end this wait;
                // only the connection closing does.
                await _gameConnection.WhenClosed;

                Logger.Debug("[Session] Connection closed.", null);
            }
            catch (OperationCanceledException)
            {
                // Normal
            }
            catch (Exception ex)
            {
                Logger.Error("[Session] Exception in CloseWatchAsync.", ex);
            }
        }

        #endregion Close Watch

        #region Outgoing

        /// <summary>
        /// Sends a packet to the server asynchronously.
        /// </summary>
        /// <param name="packet">Packet to send.</param>
        /// <returns>Task that will await until packet is sent.</returns>
        public static async Task SendAsync(Packet packet)
        {
            // Sends with no live session are dropped silently, so callers get no error for sending
            // before a connect.
            if (!_isAlive || _gameConnection == null)
            {
                return;
            }

            try
            {
                // Failures are logged and not rethrown, so the returned task completes normally
                // even when the send failed.
                await _gameConnection.SendAsync(packet);
            }
            catch (Exception ex)
            {
                Logger.Error("[Session] Exception in SendAsync.", ex);
            }
        }

        #endregion Outgoing
    }
}
