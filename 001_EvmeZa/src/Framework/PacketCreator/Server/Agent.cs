/*
 * Builds outgoing packets from a session's login data and sends them to the server, with one
 * static method per packet. Each method logs any exception instead of throwing it, so awaiting
 * callers never see a failure.
 */
using System;
using System.Threading.Tasks;
using EvmeZa.Framework;
using Dallevo.Core.Logging;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace EvmeZa.Framework.PacketCreator.Server  {
	public static class Agent {
		public static async Task Login(Session session) {
			try {
				var loginPacket = new Packet(0x6103);

				// The username is lowercased before writing, while the password at the end goes
				// out unchanged.
				loginPacket.WriteAscii(session.LoginData.Username.ToLower());
				loginPacket.WriteUInt8(Globals.GameLocale);
				// These two zero values are written as constants between the locale byte and the
				// login id.
				loginPacket.WriteUInt16(0);
				loginPacket.WriteUInt32(0);
				loginPacket.WriteUInt32(session.LoginData.LoginId);
				loginPacket.WriteAscii(session.LoginData.Password);

				await session.SendToServer(loginPacket);
			} catch (Exception ex) {
				Logger.Error("PacketCreator.Server.Agent.Login: ", ex);
			}
		}

		public static async Task SelectCharacter(Session session, string name) {
			try {
				var selectCharacter = new Packet(0x7001);
				selectCharacter.WriteAscii(name);
				await session.SendToServer(selectCharacter);
			} catch (Exception ex) {
				Logger.Error("PacketCreator.Server.Agent.SelectCharacter: ", ex);
			}
		}


		public static async Task PinCode(Session session) {
			try
			{
				var pinCodePacket = new Packet(0xF02F);
				// A zero byte precedes the PIN string.
				pinCodePacket.WriteUInt8(0);
				pinCodePacket.WriteAscii(session.LoginData.PinCode);
				await session.SendToServer(pinCodePacket);
			}
			catch (Exception ex)
			{
				Logger.Error("Curious.Framework.PacketCreator.Server.Agent.PinCode: ", ex);
			}
		}
	
		public static async Task PinCodeDelayed(Session session) {
			try
			{
				//  Wait 1 second before PIN code input
				//  As well as resolving the PIN + Invalid Character selection from sending at the same time, this makes the launcher look more like the official game.
				await Task.Delay(1000);

				// PinCode logs its own errors, so this catch only sees failures outside it, such
				// as in the delay.
				await Agent.PinCode(session);
			}
			catch (Exception ex)
			{
				Logger.Error("Curious.Framework.PacketCreator.Server.Agent.PinCodeDelayed: ", ex);
			}
		}
	}
}
