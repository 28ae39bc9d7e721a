/*
 * Asynchronous callback type that receives one Packet and returns an awaitable Task.
 */
using System.Threading.Tasks;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace Dallevo.Core.Networking;

public delegate Task IncomingPacket(Packet _packet);
