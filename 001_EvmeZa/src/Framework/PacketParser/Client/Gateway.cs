using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Client;

/// <summary>Packets the game client sends to the gateway server.</summary>
public static class Gateway
{
    /// <summary>
    /// 0x6102, as PacketCreator.Server.Gateway.Login writes it: shard id, user name, password,
    /// locale. The login is kept for auto re-login and the packet is forwarded.
    /// </summary>
    public static async Task<bool> Login(Session session, Packet current)
    {
        try
        {
            session.LoginData.ShardId = current.ReadUInt16();
            session.LoginData.Username = current.ReadAscii();
            session.LoginData.Password = current.ReadAscii();
        }
        catch (Exception ex)
        {
            Logger.Error("Error parsing client gateway Login", ex);
        }
        return true;
    }
}
