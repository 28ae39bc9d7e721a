/*
 * Applies a server macro-state packet: type 2 sets auto-hunt and type 1 sets auto-skill in both
 * GameConfig and the session stats, then a new macro snapshot is published.
 */
using System;
using System.Threading.Tasks;
using EvmeZa.Framework.Snapshots;
using EvmeZa.Utilities;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Server;

public static class Macro
{
	public static async Task<bool> State(Session session, Packet current)
	{
		try
		{
			byte type = current.ReadUInt8();
			byte state = current.ReadUInt8();
			// Read before the update so the start ticks reset only when neither mode was on and
			// one now is, such as going from both off to hunt on.
			bool wasRunning = GameConfig.AutoHuntOn || GameConfig.AutoSkillOn;
			if (type == 2)
			{
				GameConfig.AutoHuntOn = (session.MacroStats.AutoHuntEnabled = state == 1);
			}
			else if (type == 1)
			{
				GameConfig.AutoSkillOn = (session.MacroStats.AutoSkillEnabled = state == 1);
			}
			if (!wasRunning && (GameConfig.AutoHuntOn || GameConfig.AutoSkillOn))
			{
				session.MacroStats.AutoHuntStartTick = Environment.TickCount64;
				session.MacroStats.LastUpdateTick = Environment.TickCount64;
			}
			GameState.SetMacroDataSnapshot(MacroDataSnapshot.CreateFromSession(session));
		}
		catch (Exception ex)
		{
			Logger.Error(ResourceStrings.GetString(3540), ex);
		}
		return true;
	}
}
