namespace EvmeZa.Framework.Enums;

/// <summary>Which proxy listener a client connection came in on.</summary>
public enum SessionType
{
    Gateway,
    Agent
}
