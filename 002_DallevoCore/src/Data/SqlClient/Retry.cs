/*
 * Runs a database operation again and again under a retry policy, with a caller-supplied predicate
 * deciding which failures are transient. Between attempts it waits a delay that grows
 * exponentially and has random jitter added. The non-generic overload wraps a Task-returning
 * action into a bool-returning one, so both overloads share one loop. IsTransientSql is a
 * ready-made predicate for SQL errors.
 */
using Microsoft.Data.SqlClient;
using Dallevo.Core.Data.Abstractions;

namespace Dallevo.Core.Data.SqlClient;

internal static class Retry
{
    public static async Task<T> ExecuteAsync<T>(
        Func<Task<T>> action, SqlRetryPolicy policy,
        Func<Exception, bool> isTransient, CancellationToken ct)
    {
        // At least one attempt runs even when the policy asks for zero or fewer tries.
        int tries = Math.Max(1, policy.NumberOfTries);
        int attempt = 0;
        Exception? last = null;

        while (++attempt <= tries)
        {
            ct.ThrowIfCancellationRequested();
            // A failure is caught only when it is transient and more attempts remain; on the last
            // attempt the filter fails and the original exception propagates unchanged.
            try { return await action().ConfigureAwait(false); }
            catch (Exception ex) when (isTransient(ex) && attempt < tries)
            {
                last = ex;
                var delay = NextDelay(policy, attempt);
                if (delay > 0) await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
        throw last ?? new InvalidOperationException("Retry failed with unknown error.");
    }

    public static async Task ExecuteAsync(
        Func<Task> action, SqlRetryPolicy policy,
        Func<Exception, bool> isTransient, CancellationToken ct)
        => await ExecuteAsync(async () => { await action().ConfigureAwait(false); return true; },
                              policy, isTransient, ct).ConfigureAwait(false);

    private static int NextDelay(SqlRetryPolicy p, int attempt)
    {
        // For example, with Min 100, Max 5000 and Delta 200, attempt 1 gives 100+200=300 and
        // attempt 3 gives 100+800=900. The growth is capped at Max−Min before jitter is added.
        int baseDelay = p.MinMilliseconds + (int)Math.Min(p.MaxMilliseconds - p.MinMilliseconds,
                                   p.DeltaMilliseconds * Math.Pow(2, attempt - 1));
        // jitter
        var jitter = Random.Shared.Next(0, p.DeltaMilliseconds + 1);
        var v = baseDelay + jitter;
        return Math.Clamp(v, p.MinMilliseconds, p.MaxMilliseconds);
    }

    public static bool IsTransientSql(Exception ex, int[] knownTransientNumbers)
    {
        if (ex is OperationCanceledException) return false;
        if (ex is SqlException se)
        {
            foreach (SqlError e in se.Errors)
                if (Array.IndexOf(knownTransientNumbers, e.Number) >= 0) return true;
            // 或者 Class >= 20 常见严重错误
            return se.Class >= 20;
        }
        if (ex is TimeoutException) return true;
        // 嵌套网络错误
        if (ex.InnerException != null) return IsTransientSql(ex.InnerException, knownTransientNumbers);
        return false;
    }
}
