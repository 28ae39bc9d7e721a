/*
 * Reads the status string that opens a module handshake reply and picks the next step.
 * "PatchEC_Success" leads to sending the client identification packet, "CloseSession" leads to
 * requesting the next update file, and any other status is logged as a warning. Exceptions are
 * logged and not rethrown.
 */
using EvmeZa.Framework;
using EvmeZa.Launcher.PacketCreator;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;
using EvmeZa.Utilities;
using System;
using System.Threading.Tasks;

namespace EvmeZa.Launcher.PacketParser
{
    public static class Handshake
    {
        public static async Task ModuleType(Packet _current)
        {
            try
            {
                var status = _current.ReadAscii();
                if (status == "PatchEC_Success")
                {
                    await PacketCreator.Handshake.IdentifyConnectionType();
                }
                else if (status == "CloseSession")
                {
                    await PacketCreator.Download.RequestFile();
                }
                else
                {
                    // Nothing is sent for an unknown status, so the handshake stops here.
                    Logger.Warning("PatchBlocked::" + status);
                }
            }
            catch (Exception x)
            {
                Logger.Error("Exception::" + x.Message);
            }
        }
    }
}
