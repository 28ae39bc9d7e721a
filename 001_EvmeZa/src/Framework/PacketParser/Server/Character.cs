/*
 * Reads server packets into the session's character and macro statistics, then publishes fresh
 * game and macro snapshots through GameState. Character data arrives in pieces and must be handled
 * in order: DataStart creates an empty buffer, Data appends each fragment's bytes, and DataEnd
 * locks the buffer and parses it field by field. Spawn stores the character's unique id, which
 * StateUpdate compares against to recognise events about the player's own character. Every handler
 * catches and logs its own exceptions and returns true, even when parsing fails.
 */
using System;
using System.Threading.Tasks;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using Dallevo.Core.Logging;
using EvmeZa.Framework.Data;
using EvmeZa.Framework.Snapshots;

namespace EvmeZa.Framework.PacketParser.Server
{
    /// <summary>
    /// Handles character-related packets: spawn, stats update, EXP gained, state update.
    /// </summary>
    public static class Character
    {
        /// <summary>
        /// Stores the id that StateUpdate later matches against, then signals the auto-relogin
        /// handler.
        /// </summary>
        public static async Task<bool> Spawn(Session session, Packet current)
        {
            try
            {
                session.Character.UniqueId = current.ReadUInt32();
                
                // Notify auto-relogin handler that character has spawned (login completed)
                session.AutoReloginHandler.NotifyCharacterSpawned();
            }
            catch (Exception ex)
            {
                Logger.Error("Error parsing character Spawn", ex);
            }
            
            return true;
        }
        
        public static async Task<bool> DataStart(Session session, Packet current)
        {
            try
            {
                // Replaces any earlier buffer, so fragments from a previous sequence are dropped;
                // Data appends to this buffer and DataEnd reads from it, so this must run first.
                session.DataPacket = new Packet(0);
            }
            catch (Exception ex)
            {
                Logger.Error("Error parsing DataStart", ex);
            }
            
            return true;
        }
        
        public static async Task<bool> Data(Session session, Packet current)
        {
            try
            {
                // Appends the fragment's whole payload in arrival order; a missing or extra
                // fragment shifts every offset DataEnd reads.
                session.DataPacket.WriteBytes(current.GetBytes());
            }
            catch (Exception ex)
            {
                Logger.Error("Error parsing Data", ex);
            }
            
            return true;
        }
        
        public static async Task<bool> DataEnd(Session session, Packet current)
        {
            try
            {
                // The buffer is locked before any read so the assembled bytes can be read from the
                // start.
                session.DataPacket.Lock();

                // Unused fields are still read in order so the cursor reaches the level bytes; the
                // second field is the character's model id.
                session.DataPacket.ReadUInt32();
                session.Character.RefObjID = session.DataPacket.ReadUInt32();
                session.DataPacket.ReadUInt8();

                // Both levels are single bytes, so they range from 0 to 255.
                session.Character.CurLevel = session.DataPacket.ReadUInt8();
                session.Character.MaxLevel = session.DataPacket.ReadUInt8();

                // Experience is a 64-bit field, followed by two 16-bit fields that are skipped.
                session.Character.Exp = session.DataPacket.ReadInt64();
                session.DataPacket.ReadUInt16();
                session.DataPacket.ReadUInt16();

                session.Character.Gold = session.DataPacket.ReadInt64();
                session.Character.SkillPoints = session.DataPacket.ReadUInt32();

                // A 16-bit, an 8-bit and a 32-bit field sit between skill points and the HP and MP
                // values and are skipped.
                session.DataPacket.ReadUInt16();
                session.DataPacket.ReadUInt8();
                session.DataPacket.ReadUInt32();

                session.Character.CurrentHP = session.DataPacket.ReadUInt32();
                session.Character.CurrentMP = session.DataPacket.ReadUInt32();

                // The snapshot is published only after every read succeeds; if a read throws
                // partway, Character keeps the fields already set and no snapshot goes out.
                GameState.SetGameDataSnapshot(GameDataSnapshot.CreateFromSession(session));
            }
            catch (Exception ex)
            {
                Logger.Error("Error parsing DataEnd", ex);
            }
            
            return true;
        }
        
        /// <summary>
        /// The first byte selects which value follows; an unlisted type reads nothing more, but
        /// both snapshots are still published.
        /// </summary>
        public static async Task<bool> StatsUpdate(Session session, Packet current)
        {
            try
            {
                byte type = current.ReadUInt8();
                switch (type)
                {
                    case 1:
                        {
                            long newGold = current.ReadInt64();
                            // With stored gold 1000 and new gold 1500 the gain is 500; spending
                            // gives a negative difference, which is not counted.
                            long goldGained = newGold - session.Character.Gold;
                            session.Character.Gold = newGold;

                            if (goldGained > 0)
                            {
                                if (session.MacroStats.AutoHuntEnabled || session.MacroStats.AutoSkillEnabled)
                                {
                                    session.MacroStats.GoldGained += goldGained;
                                }
                            }
                            break;
                        }
                    case 2:
                        {
                            session.Character.SkillPoints = current.ReadUInt32();
                            break;
                        }
                    case 3:
                        {
                            // Type 3 carries one byte that is read and discarded.
                            current.ReadUInt8();
                            break;
                        }
                }

                GameState.SetGameDataSnapshot(GameDataSnapshot.CreateFromSession(session));
                GameState.SetMacroDataSnapshot(MacroDataSnapshot.CreateFromSession(session));
            }
            catch (Exception ex)
            {
                Logger.Error("Error parsing StatsUpdate", ex);
            }
            
            return true;
        }
        
        public static async Task<bool> ExpGained(Session session, Packet current)
        {
            try
            {
                // The layout is a skipped 32-bit field, the experience gain, the skill experience
                // gain and a skipped byte.
                current.ReadUInt32();
                long expGained = current.ReadInt64();
                long skillExpGained = current.ReadInt64();
                current.ReadUInt8();

                // The gain may be negative, which is handled by the branch below that drops
                // levels.
                session.Character.Exp += expGained;

                if (session.Character.Exp > 0)
                {
                    LevelData curLevel = LevelData.GetLevelData(session.Character.CurLevel);
                    // Carries surplus experience into the next level. With Exp_C 1000, Exp 900 and
                    // a gain of 250, Exp becomes 1150, then 150 at the next level. Reaching Exp_C
                    // exactly completes the level too.
                    while (session.Character.Exp >= curLevel.Exp_C)
                    {
                        session.Character.Exp -= curLevel.Exp_C;
                        session.Character.CurLevel++;
                        curLevel = LevelData.GetLevelData(session.Character.CurLevel);
                    }
                }
                else if (session.Character.Exp < 0)
                {
                    // Each pass drops a level and adds that lower level's Exp_C. At level 10 with
                    // Exp -200 and a level 9 Exp_C of 1000, the character goes to level 9 with Exp
                    // 800.
                    LevelData curLevel = LevelData.GetLevelData(session.Character.CurLevel);
                    while (session.Character.Exp < 0)
                    {
                        session.Character.CurLevel--;
                        curLevel = LevelData.GetLevelData(session.Character.CurLevel);
                        session.Character.Exp += curLevel.Exp_C;
                    }
                }

                // MaxLevel follows the highest level reached.
                if (session.Character.CurLevel > session.Character.MaxLevel)
                {
                    session.Character.MaxLevel = session.Character.CurLevel;
                }

                // Macro counters change only while auto-hunt or auto-skill is on; returning here
                // also skips publishing snapshots for the level and experience changes above.
                if (!session.MacroStats.AutoHuntEnabled && !session.MacroStats.AutoSkillEnabled)
                {
                    return true;
                }

                // Each experience packet counts as one mob killed.
                session.MacroStats.MobsKilled++;
                // A loss (a negative gain) adds nothing to the gained counters.
                session.MacroStats.XPGained += (ulong)Math.Max(0, expGained);
                session.MacroStats.SXPGained += (ulong)Math.Max(0, skillExpGained);

                // Every full 400 skill experience counts as one skill point, and the remainder is
                // kept. 950 gives 2 points and leaves 150; exactly 400 gives 1 and leaves 0.
                if (session.MacroStats.SXPGained >= 400)
                {
                    session.MacroStats.SPGained += (session.MacroStats.SXPGained / 400);
                    session.MacroStats.SXPGained %= 400;
                }

                if (expGained > 0 && session.MacroStats.XPGained > 0)
                {
                    LevelData curLevel = LevelData.GetLevelData(session.Character.CurLevel);

                    // The conversion to a percentage is skipped when there is no level data for
                    // the current level.
                    if (curLevel != null)
                    {
                        // The accumulated experience becomes a percentage of the current level's
                        // Exp_C: 250 against an Exp_C of 1000 gives 25.
                        double xpPercent = (double)session.MacroStats.XPGained / curLevel.Exp_C * 100;

                        // Tiny fractions stay in XPGained until enough accumulates. With an Exp_C
                        // of 1,000,000, a gain of 50 is 0.005 percent, so it is kept.
                        if (xpPercent > 0.01)
                        {
                            // Removes the experience just converted, which is about all of it: 25
                            // percent of 1000 is 250, leaving XPGained near 0. The cast truncates,
                            // so rounding may leave a small remainder.
                            session.MacroStats.XPGained -= (ulong)(xpPercent * (curLevel.Exp_C / 100d));
                            session.MacroStats.XPGainedPercent += xpPercent;
                        }
                    }
                }

                GameState.SetMacroDataSnapshot(MacroDataSnapshot.CreateFromSession(session));
                GameState.SetGameDataSnapshot(GameDataSnapshot.CreateFromSession(session));
            }
            catch (Exception ex)
            {
                Logger.Error("Error parsing ExpGained", ex);
            }
            
            return true;
        }
        
        public static async Task<bool> StateUpdate(Session session, Packet current)
        {
            try
            {
                // The layout is the object's unique id, a status type and a status level.
                uint serverId = current.ReadUInt32();
                byte statusType = current.ReadUInt8();
                byte statusLevel = current.ReadUInt8();
                
                if (session.MacroStats.AutoHuntEnabled || session.MacroStats.AutoSkillEnabled)
                {
                    // The id is the one stored by Spawn, so only the player's own character is
                    // counted.
                    if (serverId == session.Character.UniqueId) // Your ID
                    {
                        // Status type 0 with level 2 is counted as one death.
                        if (statusType == 0 && statusLevel == 2)
                        {
                            session.MacroStats.DeathCount++;
                            GameState.SetMacroDataSnapshot(MacroDataSnapshot.CreateFromSession(session));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error parsing StateUpdate", ex);
            }
            
            return true;
        }
    }
}
