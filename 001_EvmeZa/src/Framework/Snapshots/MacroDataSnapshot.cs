/*
 * Captures the session's macro statistics in an immutable record by copying each value from
 * session.MacroStats when CreateFromSession runs, so later changes to the session leave the
 * snapshot unchanged.
 */
namespace EvmeZa.Framework.Snapshots;

public sealed record MacroDataSnapshot(double XPGainedPercent, double XPGainedPerHour, ulong SPGained, uint DeathCount, uint MobsKilled, uint ItemDrops, long TotalHuntTick, long GoldGained)
{
    /// <summary>TotalHuntTick in whole seconds, for the stats panel.</summary>
    public TimeSpan HuntTime => TimeSpan.FromSeconds(TotalHuntTick / 1000);

    public static MacroDataSnapshot CreateFromSession(Session session)
    {
        // Arguments follow the record's positional order; swapping same-typed ones such as
        // DeathCount, MobsKilled and ItemDrops would still compile.
        return new MacroDataSnapshot(
            session.MacroStats.XPGainedPercent,
            session.MacroStats.XPGainedPerHour,
            session.MacroStats.SPGained,
            session.MacroStats.DeathCount,
            session.MacroStats.MobsKilled,
            session.MacroStats.ItemDrops,
            session.MacroStats.TotalHuntTick,
            session.MacroStats.GoldGained);
    }
}
