/*
 * Runs SQL commands against a connection chosen by target and role, or against the connection of a
 * caller's transaction, for four result shapes: an affected-row count, a scalar, a streamed
 * sequence of mapped rows and a single mapped row. Each method follows the same path: get a
 * connection, open it if needed, build a command with a timeout and parameters, then run the
 * execute call through Retry.ExecuteAsync with the policy and transient-error numbers from the
 * options. A connection created here is disposed here, while a transaction's connection is left to
 * its owner.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Dallevo.Core.Data.Abstractions;
using System.Runtime.CompilerServices;

namespace Dallevo.Core.Data.SqlClient;

public sealed class SqlExecutor : ISqlExecutor
{
    /// <summary>
    /// Only QueryAsync starts activities from this source; StartActivity returns null when nothing
    /// listens, hence the null-conditional tag calls.
    /// </summary>
    private static readonly ActivitySource TraceSource = new("Dallevo.Core.Data.SqlExecutor");

    private readonly SqlConnectionFactory _factory;
    private readonly SqlOptions _opt;
    public SqlExecutor(SqlConnectionFactory factory, SqlOptions opt) { _factory = factory; _opt = opt; }

    public async ValueTask<int> ExecuteAsync(
        DbTarget target, DbRole role, string text,
        IEnumerable<SqlParameter>? parameters = null, int? timeoutSeconds = null,
        SqlTransaction? tx = null, CommandType commandType = CommandType.Text, CancellationToken ct = default)
    {
        // With a transaction, its connection is reused so the command joins that transaction;
        // otherwise a new connection comes from the factory and this method owns it.
        var conn = tx?.Connection ?? _factory.Create(target, role);
        var ownsConnection = tx is null;

        try
        {
            // A transaction's connection is normally already open; a freshly created one is not,
            // so opening is skipped only when the state is Open.
            if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct).ConfigureAwait(false);

            using var cmd = new SqlCommand(text, conn, tx) { CommandType = commandType };
            // A per-call value wins over the configured default, e.g. null with a default of 30
            // gives 30, while 0 under SqlCommand rules means no time limit.
            cmd.CommandTimeout = timeoutSeconds ?? _opt.DefaultCommandTimeoutSeconds;
            if (parameters is not null) cmd.Parameters.AddRange(parameters.ToArray());

            // The lambda reuses the same command object, so every attempt sends the same text,
            // parameters and transaction.
            return await Retry.ExecuteAsync(
                () => cmd.ExecuteNonQueryAsync(ct),
                _opt.RetryPolicy,
                ex => Retry.IsTransientSql(ex, _opt.RetryPolicy.TransientErrorNumbers),
                ct).ConfigureAwait(false);
        }
        finally
        {
            // Disposal happens only for a connection created above, so a caller's transaction
            // stays usable after the call.
            if (ownsConnection) await conn.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask<T?> ScalarAsync<T>(
        DbTarget target, DbRole role, string text,
        IEnumerable<SqlParameter>? parameters = null, int? timeoutSeconds = null,
        SqlTransaction? tx = null, CommandType commandType = CommandType.Text, CancellationToken ct = default)
    {
        var conn = tx?.Connection ?? _factory.Create(target, role);
        try
        {
            if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct).ConfigureAwait(false);

            await using var cmd = new SqlCommand(text, conn, tx) { CommandType = commandType };
            cmd.CommandTimeout = timeoutSeconds ?? _opt.DefaultCommandTimeoutSeconds;
            if (parameters is not null) cmd.Parameters.AddRange(parameters.ToArray());

            var val = await Retry.ExecuteAsync(
                () => cmd.ExecuteScalarAsync(ct),
                _opt.RetryPolicy,
                ex => Retry.IsTransientSql(ex, _opt.RetryPolicy.TransientErrorNumbers),
                ct).ConfigureAwait(false);

            // A missing row or SQL NULL yields default(T), e.g. 0 for int and null for int? or
            // string.
            if (val is null || val is DBNull) return default;
            // Convert.ChangeType needs an IConvertible value and a non-nullable target, so for T of
            // int? the value is converted to int.
            return (T?)Convert.ChangeType(val, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
        finally { if (tx is null) await conn.DisposeAsync().ConfigureAwait(false); }
    }

    public async IAsyncEnumerable<T> QueryAsync<T>(
        DbTarget target, DbRole role, string text, Func<SqlDataReader, T> map,
        IEnumerable<SqlParameter>? parameters = null,
        CommandBehavior behavior = CommandBehavior.SequentialAccess,
        int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The activity lives until the iterator finishes or is disposed, so its duration covers
        // the whole enumeration, not just the execute call.
        using var act = TraceSource.StartActivity("sql.query", ActivityKind.Client);
        act?.SetTag("db.system","mssql"); act?.SetTag("db.operation","ExecuteReader");
        act?.SetTag("db.role", role.ToString()); act?.SetTag("db.target", target.ToString());

        // As in the other methods, ownership hinges on whether a transaction was passed.
        var conn = tx?.Connection ?? _factory.Create(target, role);
        var ownsConn = tx is null;

        try
        {
            if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct).ConfigureAwait(false);

            await using var cmd = new SqlCommand(text, conn, tx) { CommandType = commandType };
            cmd.CommandTimeout = timeoutSeconds ?? _opt.DefaultCommandTimeoutSeconds;
            if (parameters is not null) cmd.Parameters.AddRange(parameters.ToArray());

            // Retry wraps the execute call; the enumeration that follows is not internally retried.
            var reader = await Retry.ExecuteAsync(
                () => cmd.ExecuteReaderAsync(behavior, ct),
                _opt.RetryPolicy,
                ex => Retry.IsTransientSql(ex, _opt.RetryPolicy.TransientErrorNumbers),
                ct).ConfigureAwait(false);

            // The reader is closed before the finally block disposes the connection, since a
            // connection cannot be released while its reader is still open.
            await using (reader)
            {
                // Rows are produced lazily, so the connection stays open until the caller finishes
                // or abandons the enumeration. With the default SequentialAccess, map must read
                // columns in ordinal order.
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    yield return map(reader);
            }
        }
        finally { if (ownsConn) await conn.DisposeAsync().ConfigureAwait(false); }
    }

    public async ValueTask<T?> QuerySingleOrDefaultAsync<T>(
        DbTarget target, DbRole role, string text, Func<SqlDataReader, T> map,
        IEnumerable<SqlParameter>? parameters = null, int? timeoutSeconds = null,
        SqlTransaction? tx = null, CommandType commandType = CommandType.Text, CancellationToken ct = default)
    {
        var conn = tx?.Connection ?? _factory.Create(target, role);
        try
        {
            if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct).ConfigureAwait(false);

            await using var cmd = new SqlCommand(text, conn, tx) { CommandType = commandType };
            cmd.CommandTimeout = timeoutSeconds ?? _opt.DefaultCommandTimeoutSeconds;
            if (parameters is not null) cmd.Parameters.AddRange(parameters.ToArray());

            // SingleRow asks the provider for at most one row, which suits a lookup that expects
            // zero or one result.
            var reader = await Retry.ExecuteAsync(
                () => cmd.ExecuteReaderAsync(CommandBehavior.SingleRow, ct),
                _opt.RetryPolicy,
                ex => Retry.IsTransientSql(ex, _opt.RetryPolicy.TransientErrorNumbers),
                ct).ConfigureAwait(false);

            await using (reader)
            {
                // Only the first row is mapped; any further rows are not checked, and an empty
                // result gives default(T).
                if (await reader.ReadAsync(ct).ConfigureAwait(false)) return map(reader);
                return default;
            }
        }
        finally { if (tx is null) await conn.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Strings up to max characters are returned as they are; longer ones keep the first max
    /// characters plus "...", e.g. 300 characters become 259.
    /// </summary>
    private static string Truncate(string s, int max = 256)
        => s.Length <= max ? s : s[..max] + "...";
}
