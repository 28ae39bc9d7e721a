/*
 * Asynchronous callback type that receives one Socket and returns an awaitable Task.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Dallevo.Core.Networking;

public delegate Task IncomingSessions(Socket _socket);
