/*
 * Runs a handler over queued items one at a time, in the order they were written, on a single
 * background pump started by the constructor. Any number of callers can use Enqueue to write into
 * a bounded channel. When the channel is full, the full mode decides whether the writer waits or
 * an item is dropped. Disposal cancels the token, completes the writer and waits for the pump to
 * end, so items still queued can go unhandled.
 */
using System.Threading.Channels;
using Dallevo.Core.Logging;

namespace Dallevo.Core.Networking.Routing
{
    /// <summary>
    /// Serialiserar arbete (processeringshandler) per nyckel/session:
    /// Exakt en pump-tråd per mailbox, FIFO garanterat, backpressure styrt via Channel.
    /// </summary>
    public sealed class SerialMailbox<T> : IAsyncDisposable
    {
        private readonly Channel<T> _ch;
        private readonly Func<T, Task> _handler;
        private readonly Task _pump;
        private readonly CancellationTokenSource _cts = new();

        public SerialMailbox(
            Func<T, Task> handler,
            int capacity = 256,
            BoundedChannelFullMode fullMode = BoundedChannelFullMode.Wait)
        {
            // SingleReader holds because only Run reads. SingleWriter is false because Enqueue may
            // be called concurrently.
            _ch = Channel.CreateBounded<T>(new BoundedChannelOptions(capacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = fullMode
            });

            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            // The handler is assigned before the pump starts, so Run never sees it unset.
            _pump = Task.Run(Run);
        }

        /// <summary>
        /// In Wait mode a caller blocked on a full channel is released with cancellation once
        /// DisposeAsync cancels the token.
        /// </summary>
        public ValueTask Enqueue(T item) => _ch.Writer.WriteAsync(item, _cts.Token);

        private async Task Run()
        {
            var reader = _ch.Reader;
            try
            {
                while (true)
                {
                    // Drains everything already buffered before waiting again, so a burst of items
                    // costs only one wait.
                    while (reader.TryRead(out var item))
                    {
                        // A failing handler is logged, and the pump goes on with the next item.
                        try { await _handler(item).ConfigureAwait(false); }
                        catch (Exception ex) { Logger.Error("SerialMailbox", ex); }
                    }

                    // Vänta till nästa item utan busy-loop
                    if (!await reader.WaitToReadAsync(_cts.Token)) break;
                }
            }
            catch (OperationCanceledException) { /* normal shutdown */ }
            catch (Exception ex)
            {
                // Any other failure ends the pump, and later items are no longer handled.
                Logger.Error("SerialMailbox", ex);
            }
        }

        public async ValueTask DisposeAsync()
        {
            _cts.Cancel();
            _ch.Writer.TryComplete();
            // Pump exceptions are ignored so disposal always reaches the token source.
            try { await _pump.ConfigureAwait(false); } catch { /* swallow */ }
            _cts.Dispose();
        }
    }
}
