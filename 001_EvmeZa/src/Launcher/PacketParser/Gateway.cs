/*
 * Reads the gateway's version reply and turns it into launcher state. Either the launcher is
 * marked ready and the session is dropped, or the update manager receives a download server, a new
 * version number and a file list, then starts updating. Fields are read strictly in sequence, so
 * each read relies on every earlier read having consumed exactly its bytes. Window changes go
 * through the main-window dispatcher at render priority. Any exception is caught and only logged
 * with the opcode prefix.
 */
using EvmeZa.Framework.Snapshots;
using EvmeZa.Launcher.Objects;
using System;
using System.Threading.Tasks;
using Dallevo.Core.Constants;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Launcher.PacketParser
{
    /// <summary>
    /// Gateway Network Connection Packet Parser
    /// </summary>
    public static class Gateway
    {
        // 0x2001 Server identification.
        /// <summary>
        /// Version Respond
        /// 0x2001:
        /// 1 - client is up to date
        /// 2 - update result, then on success:
        /// DownloadServerPort + IP
        /// New Version
        /// n files to download (subpacket)
        /// </summary>
        /// <param name="_current"></param>
        public static async Task VersionRespond(Packet _current)
        {
            try
            {
                // Set before any byte is read, so the version counts as verified even when the
                // reply turns out to be an error or fails to parse.
                UpdateManager.VersionVerified = true;

                var result = _current.ReadUInt8();
                if (result == 1)
                {
                    await UI.InvokeMainWindowAsync(async x => await x.LauncherReady(), System.Windows.Threading.DispatcherPriority.Render);
                    // Nothing more is read from the packet once the up-to-date path disconnects.
                    await Session.DisconnectAsync();
                    return;
                }
                else if (result == 2)
                {
                    await UI.InvokeMainWindowAsync(async x => await x.LauncherUpdating(), System.Windows.Threading.DispatcherPriority.Render);
                }
                else
                {
                    // Any first byte other than 1 or 2 logs the raw value and leaves every update
                    // field untouched.
                    Logger.Error(Language.Error002 + result.ToString());
                    return;
                }

                // Read only on the updating path; only a value of 2 continues to the download
                // data.
                var updateResult = _current.ReadUInt8();
                switch (updateResult)
                {
                    case 1:
                        Logger.Error(Language.Error065);
                        UI.ShowMessageBox(Language.Error065, Language.Error066, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                        return;
                    case 2:
                        break;
                    case 4:
                        Logger.Error(Language.Error003);
                        return;
                    case 5:
                        UI.ShowMessageBox(Language.Start08, Language.Start09, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                        return;
                    // An update result of 3, for example, lands here and is logged as Error001
                    // followed by 3.
                    default:
                        Logger.Error($"{Language.Error001}{updateResult}");
                        return;
                }
                UpdateManager.UpdateRequired = true;
                UpdateManager.DownloadServerPort = _current.ReadUInt16();
                UpdateManager.DownloadServerIP = _current.ReadAscii();
                UpdateManager.NewVersion = _current.ReadUInt32();
                // Each flag of 1 is followed by one file entry, and the first other value ends the
                // list, so an update with no files is a single non-1 flag.
                byte anotherFileFlag = _current.ReadUInt8();
                while (anotherFileFlag == 1)
                {
                    uint fileId = _current.ReadUInt32();
                    string fileName = _current.ReadAscii();
                    string filePath = _current.ReadAscii();
                    uint fileLength = _current.ReadUInt32();
                    byte doPack = _current.ReadUInt8();
                    await UpdateManager.AddUpdateFile(
                        new DownloadFile(fileId, fileName, filePath, fileLength, doPack)
                    );
                    anotherFileFlag = _current.ReadUInt8();
                }
                // Runs only after the whole list has been read, so the manager has every file
                // before starting.
                await UpdateManager.StartUpdateProcess();
            }
            catch (Exception ex)
            {
                Logger.Error("[0x2001] " + ex.Message);
            }
        }
    }
}
