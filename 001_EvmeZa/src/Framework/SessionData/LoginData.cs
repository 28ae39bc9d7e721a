namespace EvmeZa.Framework.SessionData;

/// <summary>
///     Holds login state and game server connection details including credentials and IP information.
/// </summary>
public sealed class LoginData
{
    /// <summary>
    ///     Gets or sets the shard ID reference.
    /// </summary>
    public ushort ShardId { get; set; } = 64;

    /// <summary>
    ///     Gets or sets the login ID for authentication.
    /// </summary>
    public uint LoginId { get; set; }

    /// <summary>
    ///     Gets or sets the IP address of the Agent server.
    /// </summary>
    public string AgentIP { get; set; } = string.Empty;

    /// <summary>
    ///     Gets or sets the port number of the Agent server.
    /// </summary>
    public int AgentPort { get; set; }

    /// <summary>
    ///     Gets or sets the username for login.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    ///     Gets or sets the password for login.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    ///     Gets or sets the PIN code for login.
    /// </summary>
    public string PinCode { get; set; } = string.Empty;

    /// <summary>
    ///     Gets or sets the character name for login.
    /// </summary>
    public string CharacterName { get; set; } = string.Empty;
}
