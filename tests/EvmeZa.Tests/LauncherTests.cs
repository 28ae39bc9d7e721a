/*
 * Plays the update server for the launcher: the test listens on a local port, the launcher
 * connects, and the server sends a status packet carrying PatchEC_Success. The launcher must reply
 * with an encrypted identify packet holding the client process type, the module type and
 * Globals.ClientVersion, 188 here. The finally block disconnects the static launcher session and
 * stops the listener even when an assert fails.
 */
using EvmeZa.Launcher;
using Xunit;
using LauncherSession = EvmeZa.Launcher.Session;

namespace EvmeZa.Tests;

public sealed class LauncherTests
{
    [Fact]
    public async Task Launcher_answers_the_update_servers_PatchEC_Success_with_its_module_and_version()
    {
        var (port, acceptAsync, listener) = TestSupport.Server();
        Globals.ClientVersion = 188;
        try
        {
            Assert.True(await LauncherSession.ConnectAsync("127.0.0.1", port));
            var server = await acceptAsync();
            var status = new Dallevo.Core.Networking.SilkroadSecurityAPI.Packet(0x2001);
            status.WriteAscii("PatchEC_Success");
            await server.SendAsync(status);

            var identify = await TestSupport.NextAsync(server);

            Assert.Equal(0x6100, identify.Opcode);
            Assert.True(identify.Encrypted);
            Assert.Equal((byte)PacketData.Handshake.ProcessType.Client, identify.ReadUInt8());
            Assert.Equal(PacketData.Handshake.ModuleType, identify.ReadAscii());
            Assert.Equal(188u, identify.ReadUInt32());
        }
        finally
        {
            await LauncherSession.DisconnectAsync();
            listener.Stop();
        }
    }
}
