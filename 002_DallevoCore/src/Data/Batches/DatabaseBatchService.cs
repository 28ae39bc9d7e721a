/*
 * Coalesces writes of one update type in memory and writes them to the Vplus database in batches.
 * QueueUpdate stores updates by merge key, so a newer update for a key merges into the pending one
 * instead of adding another row. The timer loop, FlushAsync and the shutdown drain each take a
 * one-slot semaphore before removing up to MaxBatchSize keys. A batch is split by table and by
 * insert-or-update, and each group becomes one multi-row INSERT or one command of joined UPDATEs.
 * A failed group and those after it go back to the queue. DisposeAsync flushes, marks disposal,
 * cancels the loop and waits for it with a timeout.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Data.SqlClient;
using Dallevo.Core.Data.Abstractions;
using Dallevo.Core.Logging;

namespace Dallevo.Core.Data.Batches
{
    public class DatabaseBatchConfig
    {
        /// <summary>
        /// Period of the background timer. Each tick writes at most one batch, so at the defaults
        /// of 50 per 2 seconds the timer loop alone drains up to 25 updates per second.
        /// </summary>
        public int BatchIntervalMs { get; set; } = 2000; // 2 seconds
        public int MaxBatchSize { get; set; } = 50;
        /// <summary>
        /// How long DisposeAsync waits for the background loop, including its final drain, before
        /// it logs and moves on.
        /// </summary>
        public int ShutdownTimeoutSeconds { get; set; } = 5;
        /// <summary>
        /// Prefix for every log message the service writes, so that several instances can be told
        /// apart.
        /// </summary>
        public string ServiceName { get; set; } = "DatabaseBatch";
        public bool EnableDebugLogging { get; set; } = false;
    }

    /// <summary>
    /// T supplies its own merge key, table, SQL text and parameters; the service only groups them,
    /// numbers them and executes them.
    /// </summary>
    public sealed class DatabaseBatchService<T> : IAsyncDisposable where T : IDatabaseUpdate
    {
        /// <summary>
        /// Holds at most one entry per merge key, so PendingCount counts distinct keys waiting, not
        /// QueueUpdate calls.
        /// </summary>
        private readonly ConcurrentDictionary<object, T> _pendingUpdates = new();
        private readonly DatabaseBatchConfig _config;
        private readonly ISqlExecutor _sqlExecutor;

        /// <summary>
        /// Started in the constructor; DisposeAsync awaits it so that the drain in its finally
        /// block can finish.
        /// </summary>
        private readonly Task _batchTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Held around every ProcessPendingUpdatesLocked call, whether it comes from the timer
        /// loop, FlushAsync or the final drain.
        /// </summary>
        private readonly SemaphoreSlim _batchSemaphore = new(1, 1); // To serialize batch operations
        /// <summary>
        /// Set only by DisposeAsync, after its flush. Once true, QueueUpdate drops new updates and
        /// FlushAsync returns at once.
        /// </summary>
        private bool _disposed = false;

        public DatabaseBatchService(
            ISqlExecutor sqlExecutor,
            DatabaseBatchConfig? config = null)
        {
            // A null config falls back to defaults. A null executor throws before the background
            // loop starts.
            _sqlExecutor = sqlExecutor ?? throw new ArgumentNullException(nameof(sqlExecutor));
            _config = config ?? new DatabaseBatchConfig();

            // Start background batch processor
            _batchTask = Task.Run(BackgroundBatchProcessor, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Only merges or adds an in-memory entry; the database is not touched here. The disposal
        /// check comes first, so after disposal even a null update is dropped without an exception.
        /// </summary>
        public void QueueUpdate(T update)
        {
            if (_disposed)
                return;

            if (update == null)
                throw new ArgumentNullException(nameof(update));
            
            // Use the update's merge key to avoid duplicates
            _pendingUpdates.AddOrUpdate(
                update.GetMergeKey(),
                update,
                (key, existingUpdate) => (T)update.MergeWith(existingUpdate));
        }

        /// <summary>
        /// Writes everything pending now instead of waiting for the timer, and holds the semaphore
        /// across all passes so the timer loop cannot interleave with them.
        /// </summary>
        public async Task FlushAsync()
        {
            // When the queue is empty or the service is disposed, it returns without taking the
            // semaphore.
            if (_disposed || _pendingUpdates.IsEmpty)
                return;

            bool lockTaken = false;
            try
            {
                // Uses the service's own token, so once shutdown has cancelled it this throws and
                // the catch below ends the flush silently.
                await _batchSemaphore.WaitAsync(_cancellationTokenSource.Token);
                lockTaken = true;

                // Loops until empty because each pass takes at most MaxBatchSize keys; 120 pending
                // with the default 50 takes three passes. A failed pass ends the loop; its updates
                // stay pending.
                while (!_pendingUpdates.IsEmpty)
                {
                    if (!await ProcessPendingUpdatesLocked()) break;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Only errors outside a batch reach this point. Batch errors are logged in
                // ExecuteBatchedUpdates and just end the loop.
                Logger.Error($"{_config.ServiceName}:DatabaseBatchService:FlushAsync", ex);
            }
            finally
            {
                // lockTaken stops a release when WaitAsync threw before the semaphore was
                // acquired.
                if (lockTaken)
                    _batchSemaphore.Release();
            }
        }

        public int PendingCount => _pendingUpdates.Count;

        private async Task BackgroundBatchProcessor()
        {
            // The interval is read once, so changing BatchIntervalMs on the config later does not
            // affect this timer.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_config.BatchIntervalMs));

            try
            {
                // Cancellation makes WaitForNextTickAsync throw OperationCanceledException, which
                // leaves the loop through the catch and goes on to the final drain.
                while (await timer.WaitForNextTickAsync(_cancellationTokenSource.Token))
                {
                    // Idle ticks skip the semaphore entirely.
                    if (_pendingUpdates.IsEmpty)
                        continue;

                    bool lockTaken = false;
                    try
                    {
                        // Wait for semaphore to avoid concurrent batch processing
                        await _batchSemaphore.WaitAsync(_cancellationTokenSource.Token);
                        lockTaken = true;

                        // Writes one batch per tick and ignores the result, so the re-queued
                        // updates of a failed batch wait for the next tick.
                        await ProcessPendingUpdatesLocked();
                    }
                    finally
                    {
                        if (lockTaken)
                            _batchSemaphore.Release();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when shutting down
            }
            catch (Exception ex)
            {
                Logger.Error($"{_config.ServiceName}:DatabaseBatchService:BackgroundBatchProcessor", ex);
            }
            finally
            {
                // Process any remaining updates before shutting down. DisposeAsync has set _disposed
                // and cancelled the token by now, so this drains them here rather than through
                // FlushAsync, which returns at once after disposal.
                if (!_pendingUpdates.IsEmpty)
                {
                    try
                    {
                        // Waits without a token because the service token is already cancelled;
                        // passing it would throw and skip the drain.
                        await _batchSemaphore.WaitAsync();
                        // Stops at the first failed batch, so updates that keep failing stay
                        // pending instead of being retried without end.
                        try { while (!_pendingUpdates.IsEmpty && await ProcessPendingUpdatesLocked()) { } }
                        finally { _batchSemaphore.Release(); }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"{_config.ServiceName}:DatabaseBatchService:BackgroundBatchProcessor:FinalFlush", ex);
                    }
                }
            }
        }

        /// <summary>False when the batch failed and its updates were queued again.</summary>
        private async Task<bool> ProcessPendingUpdatesLocked()
        {
            // Returning true on empty lets the callers' loops end normally.
            if (_pendingUpdates.IsEmpty)
                return true;

            // Take a snapshot of keys to process
            var keysToProcess = _pendingUpdates.Keys.Take(_config.MaxBatchSize).ToArray();
            if (keysToProcess.Length == 0)
                return true;

            var updates = new List<T>(keysToProcess.Length);
            foreach (var key in keysToProcess)
            {
                // TryRemove takes the latest merged value for each key. Anything queued for that
                // key afterwards starts a new entry for a later batch.
                if (_pendingUpdates.TryRemove(key, out var update))
                {
                    updates.Add(update);
                }
            }

            // When no updates were removed, this counts as success, which keeps FlushAsync's loop
            // going.
            return updates.Count == 0 || await ExecuteBatchedUpdates(updates);
        }

        private async Task<bool> ExecuteBatchedUpdates(List<T> updates)
        {
            if (updates.Count == 0)
                return true;

            // Starts as the whole batch and shrinks as each group is written, so the catch
            // re-queues only the groups that never completed.
            var unwritten = new List<T>(updates);
            try
            {
                // Group updates by table and operation type
                var groupedUpdates = updates
                    .GroupBy(u => new { u.TableName, u.IsInsert })
                    .ToList();

                // Each group is a separate ExecuteAsync call with no transaction passed, so groups
                // written before a failure stay written.
                foreach (var group in groupedUpdates)
                {
                    var groupUpdates = group.ToList();
                    
                    // Inserts and updates for the same table fall into different groups because
                    // the grouping key includes IsInsert.
                    if (group.Key.IsInsert)
                    {
                        await ExecuteBatchedInserts(groupUpdates);
                    }
                    else
                    {
                        await ExecuteBatchedUpdateQueries(groupUpdates);
                    }
                    // A group's updates leave unwritten only after its command has returned.
                    unwritten.RemoveAll(groupUpdates.Contains);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"{_config.ServiceName}:DatabaseBatchService:ExecuteBatchedUpdates", ex);
                // The groups not written go back to the queue, under any newer update for the
                // same key, so a later batch writes them.
                foreach (var update in unwritten)
                    _pendingUpdates.AddOrUpdate(update.GetMergeKey(), update, (key, newer) => (T)newer.MergeWith(update));
                return false;
            }
        }

        private async Task ExecuteBatchedInserts(List<T> inserts)
        {
            if (inserts.Count == 0)
                return;

            // The grouping guarantees one table per call, so the first update's table and column
            // list serve the whole group.
            var tableName = inserts[0].TableName;
            var columnNames = inserts[0].GetInsertColumnNames();
            var parameters = new List<SqlParameter>();
            var valuesClauses = new List<string>();

            for (int i = 0; i < inserts.Count; i++)
            {
                // Index i gives each row its own parameter suffix. For two
                // AchievementProgressUpdate rows this builds VALUES (@CharID0, @QuestID0, @Data0,
                // @IsDone0), (@CharID1, @QuestID1, @Data1, @IsDone1), with eight parameters.
                valuesClauses.Add(inserts[i].GetInsertValuesClause(i));
                parameters.AddRange(inserts[i].GetSqlParameters(i));
            }

            var sql = $"INSERT INTO {tableName} {columnNames} VALUES {string.Join(", ", valuesClauses)}";
            
            // Always uses the Vplus write connection with a 5 second timeout, whatever table T
            // names.
            await _sqlExecutor.ExecuteAsync(
                DbTarget.Vplus,
                DbRole.ReadWrite,
                sql,
                parameters,
                timeoutSeconds: 5);
        }

        private async Task ExecuteBatchedUpdateQueries(List<T> updates)
        {
            if (updates.Count == 0)
                return;

            var sqlQueries = new List<string>();
            var parameters = new List<SqlParameter>();

            for (int i = 0; i < updates.Count; i++)
            {
                sqlQueries.Add(updates[i].GetSqlQuery(i));
                parameters.AddRange(updates[i].GetSqlParameters(i));
            }

            // Every UPDATE goes into one command text; the indexed names keep @Data0 and @Data1
            // apart.
            var sql = string.Join("; ", sqlQueries);
            
            await _sqlExecutor.ExecuteAsync(
                DbTarget.Vplus,
                DbRole.ReadWrite,
                sql,
                parameters,
                timeoutSeconds: 5);
        }

        /// <summary>
        /// A second call returns at once. Because _disposed is set only after the flush, updates
        /// queued during the flush are still accepted and left for the loop's final drain.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed)
                return;

            try
            {
                // Process all remaining updates
                await FlushAsync();

                _disposed = true;
                // Cancelling wakes the timer loop, which then runs its final drain.
                _cancellationTokenSource.Cancel();

                // Wait for background task to complete with timeout
                try
                {
                    // On timeout only this wait ends; the background task itself keeps running.
                    await _batchTask.WaitAsync(TimeSpan.FromSeconds(_config.ShutdownTimeoutSeconds));
                }
                catch (TimeoutException)
                {
                    Logger.Debug($"{_config.ServiceName}:DatabaseBatchService:DisposeAsync Background task didn't complete within timeout", null);
                }

                _batchSemaphore?.Dispose();
                _cancellationTokenSource?.Dispose();
            }
            catch (Exception ex)
            {
                // Failures during disposal are logged and not thrown, so DisposeAsync itself
                // completes.
                Logger.Error($"{_config.ServiceName}:DatabaseBatchService:DisposeAsync", ex);
            }
        }
    }
}
