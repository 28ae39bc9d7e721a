namespace Dallevo.Core.Networking.Listeners;

/// <summary>
/// Configuration values for different SocketListener use cases.
/// Optimized hyper-concurrent settings for maximum performance.
/// </summary>
public static class SocketListenerConfig
{
    /// <summary>
    /// Configuration for Gateway listener (main entry point) - Optimized for hyper-concurrency.
    /// </summary>
    public static class Gateway
    {
        /// <summary>
        /// Each value here is a property, so processor-based counts are read when a listener is
        /// created.
        /// </summary>
        public static int MaxConcurrentAccepts => Environment.ProcessorCount * 2;
        public static int ListenBacklog => 2000;  // More backlog for hyper-concurrency  
        /// <summary>
        /// Ten accepts per address within the window below; the 11th inside one second is refused.
        /// </summary>
        public static int MaxConnectionsPerSecond => 10;  // Aggressive login burst - 10 per second per IP
        public static int ConnectionRateWindowMs => 1000; // 1 second window
    }

    /// <summary>
    /// Configuration for Agent listener (single connection per socket) - Optimized for sustained throughput.
    /// </summary>
    public static class Agent
    {
        /// <summary>
        /// One accept loop per processor.
        /// </summary>
        public static int MaxConcurrentAccepts => Environment.ProcessorCount; // IOCP optimal
        public static int ListenBacklog => 800;  // High backlog for agent connections
        public static int MaxConnectionsPerSecond => 8; // Reasonable for agent reconnects - 8 per second per IP
        public static int ConnectionRateWindowMs => 1000; // 1 second window
    }

    /// <summary>
    /// Configuration for file download server.
    /// </summary>
    public static class Download
    {
        public static int MaxConcurrentAccepts => Environment.ProcessorCount;
        public static int ListenBacklog => 500;
        /// <summary>
        /// One accept per address per second; a second connection within that second is refused.
        /// </summary>
        public static int MaxConnectionsPerSecond => 1; // Download is long-lived and rare per IP - 1 per second per IP
        public static int ConnectionRateWindowMs => 1000; // 1 second window
    }

    /// <summary>
    /// Configuration for single connection per socket listeners.
    /// </summary>
    public static class SingleConnection
    {
        /// <summary>
        /// A single accept loop, so connections are accepted one at a time.
        /// </summary>
        public static int MaxConcurrentAccepts => 1;
        public static int ListenBacklog => 10;
        public static int MaxConnectionsPerSecond => 1; // Typically single connections
        public static int ConnectionRateWindowMs => 1000; // 1 second window
    }

    /// <summary>
    /// Configuration for high-load scenarios.
    /// </summary>
    public static class HighLoad
    {
        public static int MaxConcurrentAccepts => Environment.ProcessorCount * 8;
        public static int ListenBacklog => 5000;
        /// <summary>
        /// Two hundred per address per second, far above the other profiles.
        /// </summary>
        public static int MaxConnectionsPerSecond => 200; // Higher throughput for stress testing
        public static int ConnectionRateWindowMs => 1000; // 1 second window
    }

    /// <summary>
    /// Creates a properly configured listener for Gateway use case.
    /// </summary>
    public static SocketListener CreateGatewayListener()
    {
        // Each factory builds a new, unstarted listener; Start must be called with an endpoint.
        return new SocketListener(
            maxConcurrentAccepts: Gateway.MaxConcurrentAccepts,
            listenBacklog: Gateway.ListenBacklog,
            maxConnectionsPerSecond: Gateway.MaxConnectionsPerSecond,
            connectionRateWindowMs: Gateway.ConnectionRateWindowMs);
    }

    /// <summary>
    /// Creates a properly configured listener for Agent use case.
    /// </summary>
    public static SocketListener CreateAgentListener()
    {
        return new SocketListener(
            maxConcurrentAccepts: Agent.MaxConcurrentAccepts,
            listenBacklog: Agent.ListenBacklog,
            maxConnectionsPerSecond: Agent.MaxConnectionsPerSecond,
            connectionRateWindowMs: Agent.ConnectionRateWindowMs);
    }

    /// <summary>
    /// Creates a properly configured listener for Download use case.
    /// </summary>
    public static SocketListener CreateDownloadListener()
    {
        return new SocketListener(
            maxConcurrentAccepts: Download.MaxConcurrentAccepts,
            listenBacklog: Download.ListenBacklog,
            maxConnectionsPerSecond: Download.MaxConnectionsPerSecond,
            connectionRateWindowMs: Download.ConnectionRateWindowMs);
    }

    /// <summary>
    /// Creates a listener optimized for single connection per socket.
    /// </summary>
    public static SocketListener CreateSingleConnectionListener()
    {
        return new SocketListener(
            maxConcurrentAccepts: SingleConnection.MaxConcurrentAccepts,
            listenBacklog: SingleConnection.ListenBacklog,
            maxConnectionsPerSecond: SingleConnection.MaxConnectionsPerSecond,
            connectionRateWindowMs: SingleConnection.ConnectionRateWindowMs);
    }

    /// <summary>
    /// Creates a listener configured for high-load scenarios.
    /// </summary>
    public static SocketListener CreateHighLoadListener()
    {
        return new SocketListener(
            maxConcurrentAccepts: HighLoad.MaxConcurrentAccepts,
            listenBacklog: HighLoad.ListenBacklog,
            maxConnectionsPerSecond: HighLoad.MaxConnectionsPerSecond,
            connectionRateWindowMs: HighLoad.ConnectionRateWindowMs);
    }
}
