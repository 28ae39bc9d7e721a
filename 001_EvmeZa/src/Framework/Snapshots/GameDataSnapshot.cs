namespace EvmeZa.Framework.Snapshots
{
    public sealed record GameDataSnapshot (string CharacterName, uint RefObjID, byte CurLevel, byte MaxLevel, uint SkillPoints, long Exp, long Gold)
    {
        public static GameDataSnapshot CreateFromSession (Session session)
        {
            // Every value is read once here, so later session changes never alter the snapshot.
            return new GameDataSnapshot (session.Character.Name, session.Character.RefObjID, session.Character.CurLevel, session.Character.MaxLevel, session.Character.SkillPoints, session.Character.Exp, session.Character.Gold);
        }
    }
}
