using System.Windows;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Client;

/// <summary>Packets the game client addresses to the launcher itself.</summary>
public static class Launcher
{
    /// <summary>
    /// 0xF068: an alert text for the launcher to show; it is never forwarded. The box is shown
    /// apart from the packet queue, so the relay goes on while it is open.
    /// </summary>
    public static async Task<bool> GameAlerts(Packet current)
    {
        try
        {
            var text = current.ReadAscii();
            _ = Task.Run(() => UI.ShowMessageBox(text, "EvmeZa", MessageBoxButton.OK, MessageBoxImage.Information));
        }
        catch (Exception ex)
        {
            Logger.Error("Error parsing GameAlerts", ex);
        }
        return false;
    }
}
