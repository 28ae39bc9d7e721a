using System.Collections.Concurrent;
using System.Threading.Channels;
using Dallevo.Core.Networking.SilkroadSecurityAPI;

namespace Dallevo.Core.Networking.Routing
{
    /// <summary>
    /// Router som:
    /// - Låter sessionsrelaterade paket gå serialiserat per sessionId.
    /// - Låter global/inloggning gå till "globala" mailboxen.
    /// 
    /// OBS: Inga DB-queries i denna klass. De finns kvar i ditt produktionsflöde
    /// genom porten som du injicerar i 'executeWithSwitch'.
    /// </summary>
    public sealed class BasicPacketRouter : IAsyncDisposable
    {
        /// <summary>
        /// Packets that are not session-scoped, or carry no session id, all share this single
        /// ordered queue.
        /// </summary>
        private readonly SerialMailbox<Packet> _globalMailbox;
        /// <summary>
        /// One mailbox per session id; packets for a session run in order while different sessions
        /// run in parallel.
        /// </summary>
        private readonly ConcurrentDictionary<long, SerialMailbox<Packet>> _sessionMailboxes = new();
        private readonly Func<Packet, Task> _executeWithSwitch;
        private readonly Func<Packet, bool> _isSessionScoped;
        /// <summary>
        /// Must read the id without moving the packet's read position, since the same packet is
        /// handled again later.
        /// </summary>
        private readonly Func<Packet, long?> _tryGetSessionIdNonDestructive;
        private readonly int _sessionMailboxCapacity;
        private readonly BoundedChannelFullMode _sessionFullMode;

        /// <param name="executeWithSwitch">Din port till produktions-executorn</param>
        /// <param name="isSessionScoped">Pekar ut om paketet ska serialiseras per session (t.ex. in-game actions)</param>
        /// <param name="tryGetSessionIdNonDestructive">Hämtar sessionId utan att "konsumera" buffert (ex. Packet.PeekUInt32(0))</param>
        public BasicPacketRouter(
            Func<Packet, Task> executeWithSwitch,
            Func<Packet, bool> isSessionScoped,
            Func<Packet, long?> tryGetSessionIdNonDestructive,
            int globalCapacity = 512,
            int sessionCapacity = 256,
            BoundedChannelFullMode sessionFullMode = BoundedChannelFullMode.Wait)
        {
            _executeWithSwitch = executeWithSwitch ?? throw new ArgumentNullException(nameof(executeWithSwitch));
            _isSessionScoped = isSessionScoped ?? throw new ArgumentNullException(nameof(isSessionScoped));
            _tryGetSessionIdNonDestructive = tryGetSessionIdNonDestructive ?? throw new ArgumentNullException(nameof(tryGetSessionIdNonDestructive));

            _sessionMailboxCapacity = sessionCapacity;
            _sessionFullMode = sessionFullMode;
            // The global mailbox always uses the default full mode, Wait; only session mailboxes
            // take the configured mode.
            _globalMailbox = new SerialMailbox<Packet>(_executeWithSwitch, capacity: globalCapacity);
        }

        /// <summary>
        /// Routa ett paket: om det är session-scoped och har sessionId → egen mailbox per session.
        /// Annars → global mailbox.
        /// </summary>
        public async ValueTask Route(Packet p)
        {
            // A null packet is dropped silently.
            if (p == null)
                return;

            if (_isSessionScoped(p))
            {
                var sidOpt = _tryGetSessionIdNonDestructive(p);
                if (sidOpt.HasValue)
                {
                    // GetOrAdd may run the factory more than once under contention, and a
                    // discarded SerialMailbox would still have started its pump task.
                    var mb = _sessionMailboxes.GetOrAdd(sidOpt.Value, _ => new SerialMailbox<Packet>(_executeWithSwitch, _sessionMailboxCapacity, _sessionFullMode));
                    // With the Wait mode this await blocks the caller while that session's queue
                    // is full, which pushes backpressure back to the receive side.
                    await mb.Enqueue(p).ConfigureAwait(false);
                    return;
                }
            }

            await _globalMailbox.Enqueue(p).ConfigureAwait(false);
        }

        /// <summary>
        /// Releases an ended session's mailbox, its pump and token source; packets still queued for
        /// it are dropped. A later packet for the same id starts a new mailbox.
        /// </summary>
        public async ValueTask RemoveSession(long sessionId)
        {
            if (_sessionMailboxes.TryRemove(sessionId, out var mb))
                await mb.DisposeAsync().ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            // Mailboxes of sessions not removed through RemoveSession are released here.
            foreach (var kv in _sessionMailboxes)
                await kv.Value.DisposeAsync().ConfigureAwait(false);

            await _globalMailbox.DisposeAsync().ConfigureAwait(false);
        }
    }
}
