/*
 * Captures a session character's current and maximum HP and MP in an immutable record.
 */
namespace EvmeZa.Framework.Snapshots;
public sealed record HPDataSnapshot(uint CurrentHP, uint CurrentMP, uint MaximumHP, uint MaximumMP)
{
    public static HPDataSnapshot CreateFromSession(Session session)
    {
        var character = session.Character;
        // The uint values are copied at call time, so later changes to the character leave this
        // snapshot unchanged.
        return new HPDataSnapshot(
            CurrentHP: character.CurrentHP,
            CurrentMP: character.CurrentMP,
            MaximumHP: character.MaximumHP,
            MaximumMP: character.MaximumMP
        );
    }
}
