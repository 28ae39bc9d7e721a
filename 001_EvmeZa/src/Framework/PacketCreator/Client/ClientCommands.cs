/*
 * Builds small fixed-opcode packets and sends them to the game client through the given session.
 * Each method catches and logs any exception from building or sending, so callers never see a
 * failure.
 */
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketCreator.Client
{
    public static class ClientCommands
    {
        public static async Task StartScripting(Session session)
        {
            try
            {
                // The packet carries only its opcode, with no payload written.
                Packet scriptingPacket = new Packet(0xAABA);
                await session.SendToClient(scriptingPacket);
            }
            catch (Exception ex)
            {
                Logger.Error(ResourceStrings.GetString(2160), ex);
            }
        }

        public static async Task ToggleVHide(Session session, bool hide)
        {
            try
            {
                Packet vhidePacket = new Packet(0xAAB5);
                // The flag is the packet's only payload.
                vhidePacket.WriteBool(hide);
                await session.SendToClient(vhidePacket);
            }
            catch (Exception ex)
            {
                Logger.Error(ResourceStrings.GetString(2280), ex);
            }
        }
    }
}
