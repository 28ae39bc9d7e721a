/*
 * Sets up a proxy session between a game client and a gateway, with the test playing both ends
 * over loopback. The first test sends a login through the proxy and checks the session keeps it.
 * Packet creators then send the stored login data, and client parsers read it back into a fresh
 * session. After a gateway-to-agent handover, it checks that the gateway run's close leaves the
 * agent run online, and that a deliberate shutdown is not recorded as a disconnect. The second
 * test drives the auto-relogin handler directly through an expected and an unexpected disconnect.
 * Both tests set static Globals, GameConfig and GameState values shared with other tests.
 */
using System.Net;
using System.Reflection;
using Dallevo.Core.Networking;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using EvmeZa.Framework;
using EvmeZa.Framework.Enums;
using Xunit;
using ClientParser = EvmeZa.Framework.PacketParser.Client;
using ServerCreator = EvmeZa.Framework.PacketCreator.Server;

namespace EvmeZa.Tests;

/// <summary>
/// The proxy between a game client and a gateway server, both played by the test. The proxy's own
/// connect-out (EstablishClientConnection) shows a WPF message box on failure and so cannot run
/// without WPF; the test connects the session's own server connection instead.
/// </summary>
public sealed class ProxyTests
{
    [Fact]
    public async Task Proxy_relays_the_login_keeps_it_and_replays_what_the_parsers_read_back()
    {
        var (gatewayPort, acceptGateway, gatewayListener) = TestSupport.Server();
        // Proxy sockets are accepted directly with AcceptSocketAsync, so the listener's accept
        // helper is not used.
        var (proxyPort, _, proxyListener) = TestSupport.Server();
        Globals.ServerIP = "127.0.0.1";
        Globals.ServerPort = gatewayPort;
        // Locale 22 matches the last byte of the login packet sent below.
        Globals.GameLocale = 22;
        var session = new Session();
        try
        {
            var gameClient = new Connection();
            // The accept is started before the client connects, then awaited with a timeout once
            // the connection exists.
            var clientSocket = proxyListener.AcceptSocketAsync();
            Assert.True(await gameClient.Connect(new IPEndPoint(IPAddress.Loopback, proxyPort), null, false));
            Assert.True(await session.StartAsync(SessionType.Gateway, await clientSocket.WaitAsync(TestSupport.Timeout)));
            Assert.Equal(ConnectionState.GatewayOnline, GameState.ViewModel.ConnectionState);

            var toGateway = (Connection)typeof(Session).GetField("_clientConnection", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(session)!;
            Assert.True(await toGateway.Connect(new IPEndPoint(IPAddress.Loopback, gatewayPort), null, true));
            var gateway = await acceptGateway();

            var login = new Packet(0x6102);
            // Login body: shard id, username, password, then the locale byte.
            login.WriteUInt16(3);
            login.WriteAscii("Hero");
            login.WriteAscii("pass word");
            login.WriteUInt8(22);
            await gameClient.SendAsync(login);

            var relayed = await TestSupport.NextAsync(gateway);
            Assert.Equal(0x6102, relayed.Opcode);
            Assert.Equal(((ushort)3, "Hero", "pass word"), (relayed.ReadUInt16(), relayed.ReadAscii(), relayed.ReadAscii()));
            // The proxy relays the packet unchanged and also stores shard, username and password
            // on the session.
            Assert.Equal((3, "Hero", "pass word"), (session.LoginData.ShardId, session.LoginData.Username, session.LoginData.Password));

            session.LoginData.LoginId = 4711;
            session.LoginData.PinCode = "2468";
            // Each creator below sends from the session's stored login data, and the matching
            // client parser reads it into this fresh session.
            var replayed = new Session();

            await ServerCreator.Gateway.Login(session);
            await ClientParser.Gateway.Login(replayed, await TestSupport.NextAsync(gateway));
            await ServerCreator.Agent.Login(session);
            await ClientParser.Agent.Login(replayed, await TestSupport.NextAsync(gateway));
            await ServerCreator.Agent.PinCode(session);
            await ClientParser.Agent.PINCode(replayed, await TestSupport.NextAsync(gateway));
            await ServerCreator.Agent.SelectCharacter(session, "Knight");
            await ClientParser.Agent.SelectCharacter(replayed, await TestSupport.NextAsync(gateway));

            // The username comes back as hero from Hero, so the round trip lowercases it; the
            // character name is set both on the login data and on the character.
            Assert.Equal((3, "hero", "pass word", 4711u, "2468", "Knight", "Knight"),
                (replayed.LoginData.ShardId, replayed.LoginData.Username, replayed.LoginData.Password, replayed.LoginData.LoginId,
                 replayed.LoginData.PinCode, replayed.LoginData.CharacterName, replayed.Character.Name));

            // The gateway hands the login over to the agent; the client leaves the gateway and
            // connects to the agent listener at once. The gateway run's close must not stop the agent
            // run.
            var handover = new Packet(0xA102);
            handover.WriteUInt8(1);
            handover.WriteUInt32(4711);
            handover.WriteAscii("127.0.0.1");
            handover.WriteUInt16(15884);
            await gateway.SendAsync(handover);
            // The handover is relayed to the game client unchanged.
            Assert.Equal(0xA102, (await TestSupport.NextAsync(gameClient)).Opcode);
            var agentSocket = proxyListener.AcceptSocketAsync();
            Assert.True(await new Connection().Connect(new IPEndPoint(IPAddress.Loopback, proxyPort), null, false));
            var accepted = await agentSocket.WaitAsync(TestSupport.Timeout);
            // Dropping the gateway-side client ends the gateway run while the agent run is being
            // started.
            await gameClient.Disconnect();
            Assert.True(await session.StartAsync(SessionType.Agent, accepted));
            // The delay gives the gateway run's close handling time to run before the agent state
            // is checked.
            await Task.Delay(300);
            Assert.Equal((true, ConnectionState.AgentOnline), (session.Alive, GameState.ViewModel.ConnectionState));

            // A shutdown on purpose is not reported as a lost connection by the run's close watcher.
            await session.ShutdownAsync();
            await Task.Delay(300);
            // A DisconnectTimestamp of 0 shows the shutdown was not recorded as a lost connection.
            Assert.Equal(0L, session.AutoReloginHandler.DisconnectTimestamp);
        }
        finally
        {
            // Also runs when an assert fails, so the session and listeners do not outlive the
            // test.
            await session.ShutdownAsync();
            gatewayListener.Stop();
            proxyListener.Stop();
        }
    }

    [Fact]
    public async Task AutoRelogin_ignores_a_disconnect_it_caused_and_schedules_one_otherwise()
    {
        var session = new Session();
        GameConfig.AutoRelog = true;
        session.LoginData.Username = "hero";
        var handler = session.AutoReloginHandler;
        // The spawn notice sets the LoginTimestamp that the unexpected disconnect later clears.
        handler.NotifyCharacterSpawned();
        long loggedIn = handler.LoginTimestamp;

        // After this mark the disconnect leaves the state Online, keeps the login time and sets no
        // disconnect time.
        handler.MarkClientTerminationAsExpected();
        await handler.NotifyDisconnectionAsync();
        Assert.Equal((ConnectionState.Online, loggedIn, 0L), (GameState.ViewModel.ConnectionState, handler.LoginTimestamp, handler.DisconnectTimestamp));

        handler.NotifyGatewayConnected();
        await handler.NotifyDisconnectionAsync();
        // An unmarked disconnect sets Disconnected, clears the login time, sets ReconnectionState
        // to −1 and stamps the disconnect time.
        Assert.Equal((ConnectionState.Disconnected, 0L, -1), (GameState.ViewModel.ConnectionState, handler.LoginTimestamp, GameState.ViewModel.ReconnectionState));
        Assert.True(handler.DisconnectTimestamp > 0);

        handler.MarkGatewayDisconnectAsExpected();
        // The mark is used up on its first check, so the second check returns false.
        Assert.True(handler.IsGatewayDisconnectExpected());
        Assert.False(handler.IsGatewayDisconnectExpected());
        // AutoRelog is static, so it is turned off again for other tests.
        GameConfig.AutoRelog = false;
    }
}
