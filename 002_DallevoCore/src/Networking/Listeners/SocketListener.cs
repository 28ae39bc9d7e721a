using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Dallevo.Core.Logging;

namespace Dallevo.Core.Networking.Listeners;

/// <summary>
/// Hyper-concurrent TCP listener med IOCP optimization för maximum connection throughput.
/// Implementerar multiple parallel accept loops för att minska contention.
/// </summary>
public sealed class SocketListener
{
    // Highly optimized for concurrent connection acceptance
    private readonly int _maxConcurrentAccepts;
    /// <summary>
    /// Pending-connection queue length passed to Listen.
    /// </summary>
    private readonly int _listenBacklog;
    private readonly int _maxConnectionsPerSecond;
    /// <summary>
    /// Sliding window for the per-address rate limit; maxConnectionsPerSecond is really the cap per
    /// this window.
    /// </summary>
    private readonly int _connectionRateWindowMs;

    private Socket? _listener;
    private IPEndPoint? _endPoint;
    private CancellationTokenSource? _cancellationTokenSource;
    private SemaphoreSlim? _acceptSemaphore;
    private readonly List<Task> _acceptTasks;
    private volatile bool _listening;

    // Rate limiting for connection flood protection
    private readonly ConcurrentDictionary<string, ConnectionTracker> _connectionTrackers;
    /// <summary>
    /// Prunes idle per-address trackers so the dictionary does not grow with every address ever
    /// seen.
    /// </summary>
    private readonly Timer _cleanupTimer;

    /// <summary>Channel för nya uppkopplingar.</summary>
    private readonly Channel<Socket> _socketMailbox = ChannelConfig.CreateConnectionAcceptChannel(10000);
    /// <summary>
    /// Accepted sockets are published here only when _incoming is not set.
    /// </summary>
    public ChannelReader<Socket> NewSockets => _socketMailbox.Reader;

    /// <summary>
    /// Holds accept times in ascending order, oldest first; always touched under a lock on the
    /// tracker itself.
    /// </summary>
    private sealed class ConnectionTracker
    {
        /// <summary>
        /// Accept times are in Environment.TickCount64 milliseconds, matching LastSeen.
        /// </summary>
        public List<long> ConnectionTimes { get; } = new();
        public long LastSeen { get; set; }
    }

    /// <summary>Om satt, anropas denna i stället för mailbox-skrivning (så Agent kan hantera accept).</summary>
    public IncomingSessions _incoming;  // Invoke(Socket)

    private long _totalAccepts;
    private long _totalRejects;
    /// <summary>
    /// Counts sockets whose handling task is still running, not sessions that are open.
    /// </summary>
    private long _activeConnections;

    public bool Listening => _listening;
    public long TotalAccepts => _totalAccepts;
    public long TotalRejects => _totalRejects;
    public long ActiveConnections => _activeConnections;
    public IPEndPoint? EndPoint => _endPoint;


    public SocketListener(int maxConcurrentAccepts = 0, int listenBacklog = 1000, int maxConnectionsPerSecond = 50, int connectionRateWindowMs = 1000)
    {
        // Zero or less selects four accept loops per processor.
        _maxConcurrentAccepts = maxConcurrentAccepts > 0 ? maxConcurrentAccepts : Environment.ProcessorCount * 4;
        _listenBacklog = listenBacklog;
        _maxConnectionsPerSecond = maxConnectionsPerSecond;
        _connectionRateWindowMs = connectionRateWindowMs;
        _acceptTasks = new List<Task>();
        _connectionTrackers = new ConcurrentDictionary<string, ConnectionTracker>();

        // Cleanup expired trackers every 30 seconds to prevent memory leaks
        _cleanupTimer = new Timer(CleanupExpiredTrackers, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Starts the hyper-concurrent listener with multiple parallel accept loops.
    /// </summary>
    /// <param name="endPoint">Local endpoint to bind to</param>
    /// <returns>True if started successfully</returns>
    public bool Start(IPEndPoint endPoint)
    {
        try
        {
            if (_listening)
            {
                Logger.Warning($"Listener is already running on {_endPoint}");
                // A second Start while running reports success and keeps the original endpoint.
                return true;
            }

            _endPoint = endPoint;
            _cleanupTimer.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            _cancellationTokenSource = new CancellationTokenSource();
            // The semaphore is sized to the loop count, so each loop can always take a slot.
            _acceptSemaphore = new SemaphoreSlim(_maxConcurrentAccepts, _maxConcurrentAccepts);

            // Create and configure the main socket
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            ConfigureSocket(_listener);

            _listener.Bind(_endPoint);
            _listener.Listen(_listenBacklog);

            // Set before the loops start, because each loop exits at once while this is false.
            _listening = true;

            // Start multiple concurrent accept loops for true parallelism
            StartAcceptTasks();

            Logger.Info($"Listener started on {_endPoint} with {_maxConcurrentAccepts} concurrent accept tasks.");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error($"Listener start on {_endPoint} failed: {ex.Message}");
            _listening = false;
            _listener?.Dispose();
            _acceptSemaphore?.Dispose();
            _cancellationTokenSource?.Dispose();
        }

        return false;
    }

    public async Task StopAsync()
    {
        try
        {
            if (!_listening)
                return;

            Logger.Info($"Stopping listener on {_endPoint}...");
            // Cleared first so accept errors raised by closing the socket are not logged as
            // failures.
            _listening = false;

            _cancellationTokenSource?.Cancel();

            // Close the listening socket to interrupt accept operations
            try
            {
                // Closing the socket makes a pending AcceptAsync fail, which ends each loop.
                _listener?.Close();
                _listener?.Dispose();
            }
            catch { /* Ignore disposal errors */ }

            // Wait for all accept tasks to complete
            if (_acceptTasks.Count > 0)
            {
                await Task.WhenAll(_acceptTasks).ConfigureAwait(false);
            }

            // Cleanup resources
            _acceptSemaphore?.Dispose();
            _cancellationTokenSource?.Dispose();
            // The cleanup timer is created once in the constructor; it pauses here and Start runs it
            // again.
            _cleanupTimer.Change(Timeout.Infinite, Timeout.Infinite);

            Logger.Info($"Listener on {_endPoint} stopped. Stats - Accepts: {_totalAccepts}, Rejects: {_totalRejects}");
        }
        catch (Exception ex)
        {
            Logger.Error($"Listener stop on {_endPoint} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Configures socket for maximum performance with Windows IOCP optimizations.
    /// </summary>
    private void ConfigureSocket(Socket socket)
    {
        try
        {
            // Performance optimizations for high-concurrent scenarios
            socket.NoDelay = true; // Disable Nagle's algorithm
            // Non-blocking mode is required for the async accept used here.
            socket.Blocking = false; // Use non-blocking mode for async operations

            // Enable socket reuse for faster restart
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            // Increase receive buffer for better throughput
            socket.ReceiveBufferSize = 65536;
            // Buffer sizes set on the listening socket become the defaults of accepted sockets on
            // common platforms.
            socket.SendBufferSize = 65536;

            // Enable keep-alive
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

            // Set linger to prevent issues during rapid connect/disconnect cycles
            socket.LingerState = new LingerOption(true, 0);
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to configure socket: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts multiple concurrent accept loops for true parallel connection acceptance.
    /// </summary>
    private void StartAcceptTasks()
    {
        for (int i = 0; i < _maxConcurrentAccepts; i++)
        {
            // No token here: a loop that starts after Stop sees the cancelled token and ends, so
            // Stop's WhenAll never meets a cancelled task.
            var acceptTask = Task.Run(AcceptLoopAsync);
            _acceptTasks.Add(acceptTask);
        }
    }

    /// <summary>
    /// Async accept loop that runs continuously to handle incoming connections.
    /// </summary>
    private async Task AcceptLoopAsync()
    {
        while (_listening && !_cancellationTokenSource!.Token.IsCancellationRequested)
        {
            try
            {
                // Each loop holds a slot only while accepting, and releases it before the
                // connection is handled.
                await _acceptSemaphore!.WaitAsync(_cancellationTokenSource.Token).ConfigureAwait(false);

                try
                {
                    // AcceptAsync has no token; the loop is stopped by closing the listening
                    // socket.
                    var clientSocket = await _listener!.AcceptAsync().ConfigureAwait(false);

                    Interlocked.Increment(ref _totalAccepts);
                    Interlocked.Increment(ref _activeConnections);

                    // Handle connection in background, don't block accept loop
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await HandleIncomingConnection(clientSocket).ConfigureAwait(false);
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _activeConnections);
                        }
                    });
                }
                finally
                {
                    _acceptSemaphore.Release();
                }
            }
            catch (ObjectDisposedException)
            {
                // Expected during shutdown
                break;
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
                break;
            }
            catch (Exception ex)
            {
                if (_listening)
                {
                    Logger.Error($"Accept socket on {_endPoint} failed: {ex.Message}");

                    // Brief delay before retrying to prevent tight loop on persistent errors
                    try
                    {
                        // Short pause so a persistent accept error does not spin the loop.
                        await Task.Delay(100, _cancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles incoming connection with rate limiting and delegation to mailbox.
    /// </summary>
    private async Task HandleIncomingConnection(Socket clientSocket)
    {
        try
        {
            // Rate limiting check
            var clientIp = NetworkHelper.GetSocketRemoteIP(clientSocket);
            // Sockets with no usable remote address are rejected without a tracker.
            if (clientIp == IPAddress.None)
            {
                DisposeSocket(clientSocket);
                Interlocked.Increment(ref _totalRejects);
                return;
            }

            if (!IsConnectionAllowed(clientIp))
            {
                DisposeSocket(clientSocket);
                Interlocked.Increment(ref _totalRejects);
                Logger.Warning($"Handling incoming connection on {_endPoint} rejected: Rate limit exceeded from {clientIp}");
                return;
            }

            // Let client socket handler process the client connection
            if (_incoming != null)
            {
                // The handler owns the socket from here; only a thrown exception leads to disposal
                // below.
                await _incoming.Invoke(clientSocket).ConfigureAwait(false);
            }
            else
            {
                // Fallback: still publish so it doesn't go unnoticed
                await _socketMailbox.Writer.WriteAsync(clientSocket);
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Error handling incoming connection on {_endPoint}: {ex.Message}");
            DisposeSocket(clientSocket);
        }
    }

    /// <summary>
    /// Rate limiting to prevent connection floods and DoS attacks.
    /// </summary>
    private bool IsConnectionAllowed(IPAddress clientIp)
    {
        // Keyed by the address string, so all ports from one address share a limit.
        var tracker = _connectionTrackers.GetOrAdd(clientIp.ToString(), _ => new ConnectionTracker());
        var currentTime = Environment.TickCount64;

        lock (tracker)
        {
            // Remove expired entries
            while (tracker.ConnectionTimes.Count > 0 &&
                   (currentTime - tracker.ConnectionTimes[0]) > _connectionRateWindowMs)
            {
                tracker.ConnectionTimes.RemoveAt(0);
            }

            // Check rate limit
            if (tracker.ConnectionTimes.Count >= _maxConnectionsPerSecond)
            {
                return false;
            }

            tracker.ConnectionTimes.Add(currentTime);
            // LastSeen moves only on accepted connections; a tracker for an address that is only
            // rejected can expire after 5 minutes.
            tracker.LastSeen = currentTime;
            return true;
        }
    }

    /// <summary>
    /// Cleanup timer callback to remove expired connection trackers.
    /// </summary>
    private void CleanupExpiredTrackers(object? state)
    {
        try
        {
            var currentTime = Environment.TickCount64;
            var expiredKeys = new List<string>();

            foreach (var kvp in _connectionTrackers)
            {
                // Remove trackers that haven't been used in the last 5 minutes
                if ((currentTime - kvp.Value.LastSeen) > 300000)
                {
                    expiredKeys.Add(kvp.Key);
                }
            }

            foreach (var key in expiredKeys)
            {
                _connectionTrackers.TryRemove(key, out _);
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Cleanup of expired connection trackers failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Safely disposes a socket.
    /// </summary>
    private static void DisposeSocket(Socket socket)
    {
        try
        {
            // Accepts null, so callers need no check.
            socket?.Close();
            socket?.Dispose();
        }
        catch { /* Ignore disposal errors */ }
    }
}
