/*
 * Reads server packets about a character's vitals and writes the parsed values onto the session's
 * character. Main reads a 32-bit action value and stores the next 32-bit field as maximum HP or MP
 * for two of those values. Update reads current HP and MP for the session's own character, chosen
 * by a flag byte, and then publishes a new snapshot to GameState. Both methods read fields in
 * packet order from the one Packet, so each read moves past the field before it.
 */
using System;
using System.Threading.Tasks;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using Dallevo.Core.Logging;

namespace EvmeZa.Framework.PacketParser.Server
{
    public sealed class Vitals
    {
        public static async Task<bool> Main(Session session, Packet current)
        {
            try
            {
                // The action value comes first, and the case it matches decides how many more
                // bytes are read.
                var action = current.ReadUInt32();
                
                switch (action)
                {
                    case 0xA191:
                        // For example, action 0xA191 followed by the value 5000 sets MaximumHP to
                        // 5000.
                        session.Character.MaximumHP = current.ReadUInt32();
                        break;
                    case 0xA192:
                        // This field is read and discarded, which moves the packet position past
                        // it.
                        current.ReadUInt32();
                        break;
                    case 0xA194:
                        break;
                    case 0xA197:
                        break;
                    case 0xA198:
                        break;
                    case 0xA199:
                        break;
                    case 0xA19A:
                        break;
                    case 0xA1A1:
                        break;
                    case 0xA1A2:
                        session.Character.MaximumMP = current.ReadUInt32();
                        break;
                    case 0xA1A4:
                        break;
                    case 0xA1A7:
                        break;
                    case 0xA1A8:
                        break;
                    case 0xA1A9:
                        break;
                    case 0xA1AA:
                        break;
                    case 0xB027:
                        // These cases consume a 16-bit field without keeping it, while the empty
                        // cases read nothing more.
                        current.ReadUInt16();
                        break;
                    case 0xB028:
                        current.ReadUInt16();
                        break;
                    case 0xB029:
                        current.ReadUInt16();
                        break;
                    case 0xB02B:
                        current.ReadUInt32();
                        break;
                    case 0xB110:
                        break;
                    case 0xB111:
                        break;
                    case 0xB130:
                        break;
                    case 0xB131:
                        break;
                    case 0xB140:
                        break;
                    case 0xB141:
                        break;
                    case 0xB150:
                        break;
                    case 0xB151:
                        break;
                    case 0xB170:
                        break;
                    case 0xB171:
                        break;
                    case 0xB18F:
                        break;
                    case 0xB191:
                        break;
                    case 0xB1A0:
                        break;
                    case 0xB1A2:
                        break;
                    case 0xB1AF:
                        break;
                    case 0xB1B1:
                        break;
                    case 0xB1C2:
                        break;
                    case 0xB1C0:
                        break;
                    // Unlisted action values read nothing beyond the action itself.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed read, such as one past the end of a short packet, lands here; the
                // method still returns true.
                Logger.Error("AgentITimePacket Error:", ex);
            }

            return true;
        }

        public static async Task<bool> Update(Session session, Packet current)
        {
            try
            {
                // Packets about any other unique id are ignored after this read.
                var uniqueId = current.ReadUInt32();
                if (uniqueId == session.Character.UniqueId)
                {
                    // This 16-bit field must be consumed so that the next read lands on the flag
                    // byte.
                    current.ReadUInt16();

                    //get flags to see.
                    var flag = current.ReadUInt8();

                    //get first 04 bytes as the hp, also check flag, this should only send if there is a change in the hp/sp
                    if ((flag & 0x1) == 0x1)
                        session.Character.CurrentHP = current.ReadUInt32();

                    // HP is read before MP, so with flag 0x3 the first uint is HP and the second
                    // is MP, while flag 0x2 reads only MP.
                    if ((flag & 0x2) == 0x2)
                        session.Character.CurrentMP = current.ReadUInt32();

                    // The snapshot is set even when neither flag bit is set, and it then holds the
                    // unchanged values.
                    GameState.SetHPDataSnapshot(Snapshots.HPDataSnapshot.CreateFromSession(session));
                }
            }
            catch (Exception ex)
            {
                // Read errors are logged here, and any fields already assigned keep their new
                // values.
                Logger.Error("AgentVitalPacket Error:", ex);
            }

            return true;
        }
    }
}
