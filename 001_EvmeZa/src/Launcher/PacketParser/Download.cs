/*
 * Handles two download packets: each file-chunk packet's bytes are copied out and appended to the
 * file being updated, and the end-of-stream packet, on result code 1, requests the next file. Both
 * handlers log exceptions instead of rethrowing.
 */
using System;
using System.Threading.Tasks;
using EvmeZa.Launcher.PacketCreator;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Launcher.PacketParser
{
    public static class Download
    {
        public static async Task FileStream(Packet _current)
        {
            try
            {
                // Reads one byte per unit of Length, so a packet of Length 4096 yields a 4096-byte
                // buffer that is appended unchanged.
                byte[] data = new byte[_current.Length];
                for (int x = 0; x < _current.Length; x++)
                {
                    data[x] = _current.ReadUInt8();
                }

                await UpdateManager.AppendBufferToFile(data);
            }
            catch (Exception e)
            {
                Logger.Error("Exception was accorded while recieving File stream eg: ", e);
            }
        }

        public static async Task FileStreamEnded(Packet _current)
        {
            try
            {
                byte response = _current.ReadUInt8();

                // Any code other than 1 ends the request chain and is only logged.
                if (response == 1)
                {
                    await PacketCreator.Download.RequestFile();
                }
                else
                {
                    Logger.Error($"We recieved Result code {response}", null);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception was accorded while recieving File stream End eg: ", e);
            }
        }
    }
}
