/*
 * Sends the client a login reply made of a resource string, the session's login id, the agent port
 * and a constant byte, in that order; any exception is logged rather than thrown.
 */
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using Dallevo.Core.Logging;
using EvmeZa.Utilities;

namespace EvmeZa.Framework.PacketCreator.Client
{
    public static class Gateway
    {
        public static async Task LoginReply(Session session)
        {
            try
            {
                Packet loginReply = new Packet(0xA102, true);
                loginReply.WriteAscii(ResourceStrings.GetString(2219));
                loginReply.WriteUInt32(session.LoginData.LoginId);
                // The port goes out as a 16-bit field, so it has to fit in 0–65535.
                loginReply.WriteUInt16((ushort)SessionManager.AgentPort);
                loginReply.WriteUInt8(1);
                await session.SendToClient(loginReply);
            }
            catch (Exception ex)
            {
                Logger.Error(ResourceStrings.GetString(2245), ex);
            }
        }
    }
}
