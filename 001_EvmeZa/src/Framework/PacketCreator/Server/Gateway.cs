/*
 * Builds a login request from the session's stored shard, credentials and the global locale, and
 * sends it to the server, optionally after a one-second wait. Both methods log any exception
 * rather than rethrowing it, so awaiting callers never see a failure.
 */
using EvmeZa.Utilities;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using Dallevo.Core.Logging;
using System;
using System.Threading.Tasks;

namespace EvmeZa.Framework.PacketCreator.Server
{
    /// <summary>
    /// Login Server Packets
    /// </summary>
    public static class Gateway
    {
        /// <summary>
        /// Create and send packet for login process.
        /// </summary>
        public static async Task Login(Session session)
        {
            try
            {
                // Fields are written in this order: shard id, username, password, locale.
                Packet packet = new(0x6102);
                packet.WriteUInt16(session.LoginData.ShardId);
                // Only the username is lowercased; the password is sent exactly as stored.
                packet.WriteAscii(session.LoginData.Username.ToLower());
                packet.WriteAscii(session.LoginData.Password);
                packet.WriteUInt8(Globals.GameLocale);
                await session.SendToServer(packet);
            }
            catch(Exception e)
            {
                Logger.Error("Packet: Login Notice", e);
            }
        }

        /// <summary>
        /// Autologin to game once session has been re-established.
        /// </summary>
        public static async Task DelayedAutoLoginAsync(Session session)
        {
            try
            {
                // Waits one second, then sends the same packet as Login.
                await Task.Delay(1000);
                await Login(session);
            }
            catch(Exception e)
            {
                Logger.Error("Gateway.DelayedAutoLoginAsync", e);
            }
        }
    }
}
