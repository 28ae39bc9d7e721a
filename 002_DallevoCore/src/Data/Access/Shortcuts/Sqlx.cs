/*
 * Extension methods on ISqlExecutor that let callers describe parameters with a ParamBuilder
 * lambda instead of building a SqlParameter array. The four generic methods turn the lambda into
 * an array through ParamBuilder.Build, which gives an empty array for a null lambda, and pass
 * every other argument through unchanged. The named shortcuts fix the target and role. The RO ones
 * read a scalar with ReadOnly role, plain text and no transaction. The Exec ones use ReadWrite and
 * still accept a transaction and command type. Every shortcut goes through a generic method here,
 * so parameters are built in one place.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Dallevo.Core.Data.Abstractions;

namespace Dallevo.Core.Data.Access.Shortcuts;

public static class Sqlx
{
    // generic 단축
    public static ValueTask<int> ExecAsync(
        this ISqlExecutor sql, DbTarget target, DbRole role, string text,
        Action<ParamBuilder>? p = null, int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text, CancellationToken ct = default)
        => sql.ExecuteAsync(target, role, text, ParamBuilder.Build(p), timeoutSeconds, tx, commandType, ct);

    /// <summary>
    /// Returns whatever the executor's scalar call yields for T; no conversion is done here.
    /// </summary>
    public static ValueTask<T> ScalarAsync<T>(
        this ISqlExecutor sql, DbTarget target, DbRole role, string text,
        Action<ParamBuilder>? p = null, int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text, CancellationToken ct = default)
        => sql.ScalarAsync<T>(target, role, text, ParamBuilder.Build(p), timeoutSeconds, tx, commandType, ct);

    /// <summary>
    /// Defaults to CommandBehavior.SequentialAccess, so map must read columns in ascending ordinal
    /// order.
    /// </summary>
    public static IAsyncEnumerable<T> QueryAsync<T>(
        this ISqlExecutor sql, DbTarget target, DbRole role, string text,
        Func<SqlDataReader, T> map, Action<ParamBuilder>? p = null,
        CommandBehavior behavior = CommandBehavior.SequentialAccess,
        int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text, CancellationToken ct = default)
        => sql.QueryAsync(target, role, text, map, ParamBuilder.Build(p), behavior, timeoutSeconds, tx, commandType, ct);

    /// <summary>
    /// Named QuerySingleAsync but forwards to QuerySingleOrDefaultAsync, hence the nullable T?
    /// result.
    /// </summary>
    public static ValueTask<T?> QuerySingleAsync<T>(
        this ISqlExecutor sql, DbTarget target, DbRole role, string text,
        Func<SqlDataReader, T> map, Action<ParamBuilder>? p = null,
        int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text, CancellationToken ct = default)
        => sql.QuerySingleOrDefaultAsync<T>(target, role, text, map, ParamBuilder.Build(p), timeoutSeconds, tx, commandType, ct);

    // alias: 자주 쓰는 조합을 명시적 메서드로 (IDE 자동완성 편의)
    public static ValueTask<T> ScalarVplusROAsync<T>(
        this ISqlExecutor sql, string text, Action<ParamBuilder>? p = null, int? timeoutSeconds = null, CancellationToken ct = default)
        => sql.ScalarAsync<T>(DbTarget.Vplus, DbRole.ReadOnly, text, p, timeoutSeconds, null, CommandType.Text, ct);

    /// <summary>
    /// Write shortcut for Vplus; pass tx to run the command inside an open transaction on that
    /// database.
    /// </summary>
    public static ValueTask<int> ExecVplusAsync(
        this ISqlExecutor sql, string text, Action<ParamBuilder>? p = null, int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text, CancellationToken ct = default)
        => sql.ExecAsync(DbTarget.Vplus, DbRole.ReadWrite, text, p, timeoutSeconds, tx, commandType, ct);

    /// <summary>
    /// Reads a single value over the Shard read-only connection; there is no tx parameter, so it
    /// cannot join a write transaction.
    /// </summary>
    public static ValueTask<T> ScalarShardROAsync<T>(
        this ISqlExecutor sql, string text, Action<ParamBuilder>? p = null, int? timeoutSeconds = null, CancellationToken ct = default)
        => sql.ScalarAsync<T>(DbTarget.Shard, DbRole.ReadOnly, text, p, timeoutSeconds, null, CommandType.Text, ct);

    /// <summary>
    /// Same as ExecVplusAsync, but against the Shard database.
    /// </summary>
    public static ValueTask<int> ExecShardAsync(
        this ISqlExecutor sql, string text, Action<ParamBuilder>? p = null, int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text, CancellationToken ct = default)
        => sql.ExecAsync(DbTarget.Shard, DbRole.ReadWrite, text, p, timeoutSeconds, tx, commandType, ct);

    /// <summary>
    /// Account counterpart of ScalarShardROAsync.
    /// </summary>
    public static ValueTask<T> ScalarAccountROAsync<T>(
        this ISqlExecutor sql, string text, Action<ParamBuilder>? p = null, int? timeoutSeconds = null, CancellationToken ct = default)
        => sql.ScalarAsync<T>(DbTarget.Account, DbRole.ReadOnly, text, p, timeoutSeconds, null, CommandType.Text, ct);

    /// <summary>
    /// Account counterpart of ExecShardAsync.
    /// </summary>
    public static ValueTask<int> ExecAccountAsync(
        this ISqlExecutor sql, string text, Action<ParamBuilder>? p = null, int? timeoutSeconds = null, SqlTransaction? tx = null,
        CommandType commandType = CommandType.Text, CancellationToken ct = default)
        => sql.ExecAsync(DbTarget.Account, DbRole.ReadWrite, text, p, timeoutSeconds, tx, commandType, ct);
}
