using EvmeZa.Framework.PacketCreator.Client;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Server
{
    public static class Gateway
    {
        /// <summary>
        /// Handles the Gateway:ServerList packet.
        /// Input:
        ///   byte flag
        ///   if flag == 1: string, byte, byte
        ///   bool
        ///   ushort shardId
        /// </summary>
        public static async Task<bool> ServerList(Session session, Packet current)
        {
            try
            {
                if (current.ReadInt8() == 1)
                {
                    // The optional block is read only to move past it. Dropping these reads would
                    // make ShardId come from the wrong bytes.
                    current.ReadAscii();
                    current.ReadInt8();
                    current.ReadInt8();
                }

                // Read and discarded so that the next read lands on shardId.
                current.ReadBool();
                session.LoginData.ShardId = current.ReadUInt16();
            }
            catch (Exception ex)
            {
                // A failed read is logged and swallowed, and ShardId keeps its earlier value.
                Logger.Error(LanguageManager.GetLang("suppressed_exception"), ex);
            }

            return true;
        }

        /// <summary>
        /// Handles the Gateway:LoginReply (login result) packet.
        /// Input:
        ///   byte success (1)
        ///   if success:
        ///     uint loginId
        ///     string agentIP
        ///     ushort agentPort
        /// Returns false once the login has been handed over to the agent server.
        /// </summary>
        public static async Task<bool> LoginReply(Session session, Packet current)
        {
            try
            {
                byte type = current.ReadUInt8();

                if (type == 1)  // Handshake
                {
                    // Set before the handover so the gateway disconnect that follows counts as
                    // expected.
                    session.AutoReloginHandler.MarkGatewayDisconnectAsExpected();

                    session.LoginData.LoginId = current.ReadUInt32();

                    session.LoginData.AgentIP = current.ReadAscii();
                    session.LoginData.AgentPort = current.ReadUInt16(); 

                    await EvmeZa.Framework.PacketCreator.Client.Gateway.LoginReply(session);
                    // This is the only false result. Any other type, or a failed read, returns
                    // true.
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LanguageManager.GetLang("suppressed_exception"), ex);
            }

            return true;
        }


        /// <summary>
        /// Handles the Gateway settings packet.
        /// Invokes a delayed auto-login task if auto-login is enabled and valid.
        /// </summary>
        public static async Task<bool> Settings(Session session, Packet current)
        {
            try
            {
                // The task is not awaited, so a fault inside it after its first await is not
                // caught by this try. A null or empty Username never starts it.
                if (GameConfig.AutoRelog && !string.IsNullOrEmpty(session.LoginData.Username))
                {
                    // Fire and forget the delayed login
                    _ = PacketCreator.Server.Gateway.DelayedAutoLoginAsync(session);
                }
            }
            catch(Exception ex)
            {
                Logger.Error(LanguageManager.GetLang("suppressed_exception"), ex);
            }
            return true;
        }
    }
}
