/*
 * Handles a character-list packet: if its action byte is 2, its bool reads true and auto-relog is
 * on, it schedules a delayed selection of the stored character.
 */
using System;
using System.Threading.Tasks;
using EvmeZa.Framework.PacketCreator.Server;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Server;

public static class Agent
{
    public static async Task<bool> CharacterList(Session session, Packet current)
    {
        try
        {
            var action = current.ReadUInt8();
            // Negated, so the branch below runs only when the read bool is true.
            var unk1 = !current.ReadBool();

            if (unk1 == false)
                if (action == 2)
                {
                    if (!GameConfig.AutoRelog) return true;

                    if (string.IsNullOrEmpty(session.LoginData.CharacterName.ToLower())) return true;

                    // Not awaited, so the handler returns before the delay ends.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(4200);
                        await EvmeZa.Framework.PacketCreator.Server.Agent.SelectCharacter(session, session.LoginData.CharacterName);
                    }).ConfigureAwait(false);
                }
        }
        catch (Exception e)
        {
            Logger.Error("Failed parsing packet", e);
        }

        // Returns true on every path, even after a logged exception.
        return true;
    }
}
