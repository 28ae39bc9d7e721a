using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Client;

/// <summary>
/// Packets the game client sends to the agent server. Each keeps what auto re-login replays and
/// lets the packet be forwarded.
/// </summary>
public static class Agent
{
    /// <summary>0x6103: user name, locale, two unused fields, login id, password.</summary>
    public static async Task<bool> Login(Session session, Packet current)
    {
        try
        {
            session.LoginData.Username = current.ReadAscii();
            current.ReadUInt8();
            current.ReadUInt16();
            current.ReadUInt32();
            session.LoginData.LoginId = current.ReadUInt32();
            session.LoginData.Password = current.ReadAscii();
        }
        catch (Exception ex)
        {
            Logger.Error("Error parsing client agent Login", ex);
        }
        return true;
    }

    /// <summary>0xF02F: a zero byte, then the PIN.</summary>
    public static async Task<bool> PINCode(Session session, Packet current)
    {
        try
        {
            current.ReadUInt8();
            session.LoginData.PinCode = current.ReadAscii();
        }
        catch (Exception ex)
        {
            Logger.Error("Error parsing client PINCode", ex);
        }
        return true;
    }

    /// <summary>0x7001: the chosen character's name.</summary>
    public static async Task<bool> SelectCharacter(Session session, Packet current)
    {
        try
        {
            var name = current.ReadAscii();
            session.LoginData.CharacterName = name;
            session.Character.Name = name;
        }
        catch (Exception ex)
        {
            Logger.Error("Error parsing client SelectCharacter", ex);
        }
        return true;
    }
}
