/*
 * Two loopback socket listeners, one for gateway clients and one for agent clients, pass every
 * accepted socket to one shared Session. The static constructor creates both listeners and the
 * session, and InitializeAsync must then run to initialize the session, choose free ports in the
 * range 1700 to 65535 and start listening. Each accepted socket is tagged with its SessionType.
 * Setup, accept, close and shutdown errors are logged and not rethrown.
 */
using EvmeZa.Framework.Enums;
using EvmeZa.Utilities;
using System.Net;
using System.Net.Sockets;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking;
using Dallevo.Core.Networking.Listeners;

namespace EvmeZa.Framework
{
    public static class SessionManager
    {
        private static SocketListener? _gatewayListener;
        private static SocketListener? _agentListener;
        private static Session? _session;

        /// <summary>
        /// Reads 0 until the listener has been started with an endpoint, so read it after
        /// InitializeAsync.
        /// </summary>
        public static int GatewayPort => _gatewayListener?.EndPoint?.Port ?? 0;
        public static int AgentPort => _agentListener?.EndPoint?.Port ?? 0;

        static SessionManager()
        {
            _gatewayListener = new(1, 1_000, 50, 1_000);
            _session = new();

            _agentListener = new(1, 1_000, 50, 1_000);
        }

        public async static Task InitializeAsync()
        {
            try
            {
                // The session is initialized before either listener starts.
                await _session!.InitializeAsync();

                IPAddress localAddress = IPAddress.Parse("127.0.0.1");
                // The gateway listener is started before the agent port is searched.
                int gatewayPort = NetworkHelper.FindFreePort(localAddress, 1700, 65535);
                // The accept callback is assigned before Start is called.
                _gatewayListener!._incoming = new IncomingSessions(OnGatewayClientAcceptedAsync);
                _gatewayListener.Start(new IPEndPoint(localAddress, gatewayPort));

                int agentPort = NetworkHelper.FindFreePort(localAddress, 1700, 65535);
                _agentListener!._incoming = new IncomingSessions(OnAgentClientAcceptedAsync);
                _agentListener!.Start(new IPEndPoint(localAddress, agentPort));
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and a listener that never started reports port 0.
                Logger.Error("[SessionManager] Failed to initialize pfSense sessions.", ex);
            }
        }

        private async static Task OnGatewayClientAcceptedAsync(Socket clientSocket)
        {
            try
            {
                // Both accept handlers feed the same Session, and the SessionType tells it which
                // side the socket came from.
                await _session!.StartAsync(SessionType.Gateway, clientSocket);
            }
            catch (Exception ex)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.SessionManager, "[Gateway] Error: {0}", ex.Message);
            }
        }

        private async static Task OnAgentClientAcceptedAsync(Socket clientSocket)
        {
            try
            {
                await _session!.StartAsync(SessionType.Agent, clientSocket);
            }
            catch (Exception ex)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.SessionManager, "[Agent] Error: {0}", ex.Message);
            }
        }

        public static Session GetSession()
        {
            // Returns the instance the static constructor created, which both listeners also use.
            return _session!;
        }

        public async static Task CloseConnectionsAsync()
        {
            try
            {
                // Only the session is notified here, and the listeners keep running.
                await _session!.ClientTerminatedAsync();
            }
            catch (Exception ex)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.SessionManager, "CloseConnections() Error: ", ex.Message);
            }
        }

        public async static Task ShutdownAsync()
        {
            try
            {
                await _session!.ShutdownAsync();
            }
            catch (Exception ex)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.SessionManager, "Shutdown() Error: ", ex.Message);
            }
        }
    }
}
