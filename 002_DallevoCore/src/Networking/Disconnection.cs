/*
 * Asynchronous callback type that takes no arguments and returns an awaitable Task.
 */
using System.Threading.Tasks;

namespace Dallevo.Core.Networking;

public delegate Task Disconnection();
