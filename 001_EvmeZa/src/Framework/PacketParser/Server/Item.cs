/*
 * Counts item drops from a server move packet and republishes the session's macro snapshot after
 * each counted drop.
 */
using System;
using System.Threading.Tasks;
using EvmeZa.Framework.Snapshots;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketParser.Server;

public static class Item
{
	public static async Task<bool> Move(Session session, Packet current)
	{
		try
		{
			if (current.ReadBool())
			{
				byte type = current.ReadUInt8();
				// Type 6 counts only while auto-hunt or auto-skill is enabled, type 17 always
				// counts, and any other type returns without counting.
				switch (type)
				{
					case 6:
					{
						if (!session.MacroStats.AutoHuntEnabled && !session.MacroStats.AutoSkillEnabled)
						{
							return true;
						}
						break;
					}
					case 17:
						break;
					default:
						return true;
				}
				session.MacroStats.ItemDrops++;
				GameState.SetMacroDataSnapshot(MacroDataSnapshot.CreateFromSession(session));
			}
		}
		catch (Exception ex)
		{
			Logger.Error(ResourceStrings.GetString(3476), ex);
		}
		return true;
	}
}
