namespace EvmeZa.Framework;

/// <summary>The launcher's switches for automation, kept for the running process.</summary>
public static class GameConfig
{
    public static bool AutoRelog { get; set; }
    public static bool AutoScript { get; set; }
    public static bool AutoHuntOn { get; set; }
    public static bool AutoSkillOn { get; set; }
    public static bool AutoHideClient { get; set; }
}
