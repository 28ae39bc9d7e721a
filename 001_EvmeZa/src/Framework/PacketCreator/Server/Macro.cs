using System;
using System.Threading.Tasks;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using Dallevo.Core.Logging;

namespace EvmeZa.Framework.PacketCreator.Server
{
    /// <summary>
    /// Packets telling the game server's wrapper about automation features.
    /// </summary>
    public static class Macro
    {
        /// <summary>
        /// Update wrapper with the state of a macro.
        /// </summary>
        /// <param name="type">Macro type.</param>
        /// <param name="state">Macro state.</param>
        public static async Task UpdateState(Session session, byte type, byte state)
        {
            try
            {
                Packet update = new(0xF010);
                // One byte each, type first; send failures are logged, not rethrown.
                update.WriteUInt8(type);
                update.WriteUInt8(state);
                await session.SendToServer(update);
            }
            catch (Exception e)
            {
                Logger.Error("Packet: Macro Notice", e);
            }
        }
    }
}
