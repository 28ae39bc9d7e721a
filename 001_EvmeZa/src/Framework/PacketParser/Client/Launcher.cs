using System.Windows;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Client;

/// <summary>Packets the game client addresses to the launcher itself.</summary>
public static class Launcher
{
    /// <summary>0xF068: an alert text for the launcher to show; it is never forwarded.</summary>
    public static async Task<bool> GameAlerts(Packet current)
    {
        try
        {
            UI.ShowMessageBox(current.ReadAscii(), "EvmeZa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Logger.Error("Error parsing GameAlerts", ex);
        }
        return false;
    }
}
