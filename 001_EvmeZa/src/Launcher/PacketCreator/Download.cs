/*
 * Asks the update manager for the next file id and either requests that file from the server with
 * a 0x6004 packet or, when none remains, disconnects and calls PatchAllFiles. Any exception is
 * written to the log as a connection error rather than rethrown.
 */
using EvmeZa.Utilities;
using System;
using System.Threading.Tasks;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Launcher.PacketCreator
{
    public static class Download
    {
        public static async Task RequestFile()
        {
            try
            {
                var file = await UpdateManager.GetNextUpdateFileId();
                // An id of zero means no file is left to download, so the session is closed before
                // patching starts.
                if (file == 0)
                {
                    await Session.DisconnectAsync();
                    await UpdateManager.PatchAllFiles();
                }
                else
                {
                    var builder = new Packet(0x6004);
                    builder.WriteUInt64(file);
                    await Session.SendAsync(builder);
                }
            }
            catch (Exception x)
            {
                await Log.WriteAsync(Log.LogLevel.Error, Log.LogType.Connection, "Patcher", x.Message);
            }
        }
    }
}
