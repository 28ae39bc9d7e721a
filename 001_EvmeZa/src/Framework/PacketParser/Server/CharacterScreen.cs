/*
 * Handles two server packets on the character screen: a pin code request and a pin code reply. On
 * a request, if auto-relog is on and a pin code is stored, it sends that pin through a delayed
 * agent packet. On a reply, it reads a status byte and an error code and warns the user when both
 * are 0x02. Each handler logs any exception and returns true.
 */
using System;
using System.Threading.Tasks;
using EvmeZa.Framework.PacketCreator.Server;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Server
{
    public static class CharacterScreen
    {
        /// <summary>
        /// Force Pin Code.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="current">The current packet.</param>
        public static async Task<bool> PinCodeRequest(Session session, Packet current)
        {
            try
            {
                // A null or empty stored pin skips sending, so pin entry is left to the user.
                if (GameConfig.AutoRelog && !string.IsNullOrEmpty(session.LoginData.PinCode))
                {
                    // Forcing pin code for relog > char selection
                    PacketCreator.Server.Agent.PinCodeDelayed(session);
                }

            }
            catch (Exception ex)
            {
                Logger.Error(LanguageManager.GetLang("PinCodeRequestError"), ex);
            }
            return true;
        }

        public static async Task<bool> PinCodeError(Session session, Packet current)
        {
            try
            {
                byte isError = current.ReadUInt8();
                // The error code byte is read only when the first byte is 0x02.
                if (isError == 0x02)
                {
                    // Pin Code Manager
                    byte errorCode = current.ReadUInt8();
                    if (errorCode == 0x02)
                    {
                        UI.ShowMessageBox(LanguageManager.GetLang("PinCodeWrong"), LanguageManager.GetLang("PinCodeErrorTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LanguageManager.GetLang("PinCodeErrorError"), ex);
            }
            // True is returned even after a logged exception.
            return true;
        }
    }
}
