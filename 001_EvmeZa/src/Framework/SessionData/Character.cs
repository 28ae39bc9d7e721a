/*
 * Holds one character's session state (identity, level, skill points, current and maximum HP and
 * MP, experience and gold) as settable properties with no checks.
 */
namespace EvmeZa.Framework.SessionData;

public sealed class Character
{
    public uint UniqueId { get; set; }
    public string Name { get; set; } = string.Empty;
    public uint RefObjID { get; set; }

    public byte CurLevel { get; set; }
    public byte MaxLevel { get; set; }

    public uint SkillPoints { get; set; }

    public uint CurrentHP { get; set; }
    public uint CurrentMP { get; set; }
    public uint MaximumHP { get; set; }
    public uint MaximumMP { get; set; }

    public long Exp { get; set; }
    public long Gold { get; set; }
}
