namespace EvmeZa.Framework.Enums;

/// <summary>How far the game client has got: gateway, agent, then in game (Online).</summary>
public enum ConnectionState
{
    Disconnected,
    GatewayOnline,
    AgentOnline,
    Online
}
