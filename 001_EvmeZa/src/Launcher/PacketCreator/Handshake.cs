/*
 * Builds and sends the 0x6100 packet that identifies this side as a client module. Send errors are
 * logged, not rethrown.
 */
using EvmeZa.Launcher.PacketParser;
using EvmeZa.Utilities;
using System;
using System.Threading.Tasks;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Launcher.PacketCreator
{
    public static class Handshake
    {
        public static async Task IdentifyConnectionType()
        {
            try
            {
                var packet = new Packet(0x6100, true);
                // The write order fixes the byte layout: process type byte, module name, then
                // client version.
                packet.WriteUInt8((byte)PacketData.Handshake.ProcessType.Client);
                packet.WriteAscii(PacketData.Handshake.ModuleType);
                packet.WriteUInt32(Globals.ClientVersion);
                await Session.SendAsync(packet);
            }
            catch(Exception x)
            {
                Logger.Error("Exception|", x);
            }
        }
    }
}
