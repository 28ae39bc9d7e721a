using Microsoft.Data.SqlClient;
using System.Data;

namespace Dallevo.Core.Data.Abstractions;

/// <summary>
/// Provides methods for executing SQL commands, queries, and related operations against a database.
/// </summary>
/// <remarks>This interface supports asynchronous execution of SQL commands and queries,
/// allowing for command execution, scalar retrieval, and data streaming. All methods accept
/// parameters for customizing command execution, such as command type, timeout, and transaction usage.</remarks>
public interface ISqlExecutor
{
    /// <summary>
    /// Returns the affected-row count; pass tx to enlist the command in an open transaction.
    /// </summary>
    ValueTask<int> ExecuteAsync(
        DbTarget target, DbRole role,
        string text, IEnumerable<SqlParameter>? parameters = null,
        int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text,
        CancellationToken ct = default);

    /// <summary>
    /// Yields default when the query returns no row or a null first column.
    /// </summary>
    ValueTask<T?> ScalarAsync<T>(
        DbTarget target, DbRole role,
        string text, IEnumerable<SqlParameter>? parameters = null,
        int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text,
        CancellationToken ct = default);

    /// <summary>
    /// Defaults to SequentialAccess, so map must read columns in ordinal order and read each only
    /// once.
    /// </summary>
    IAsyncEnumerable<T> QueryAsync<T>(
        DbTarget target, DbRole role,
        string text, Func<SqlDataReader, T> map,
        IEnumerable<SqlParameter>? parameters = null,
        CommandBehavior behavior = CommandBehavior.SequentialAccess,
        int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text,
        CancellationToken ct = default);

    /// <summary>
    /// Yields default when no row is returned.
    /// </summary>
    ValueTask<T?> QuerySingleOrDefaultAsync<T>(
        DbTarget target, DbRole role,
        string text, Func<SqlDataReader, T> map,
        IEnumerable<SqlParameter>? parameters = null,
        int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text,
        CancellationToken ct = default);
}
