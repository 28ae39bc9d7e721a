/*
 * Opens a connection for a database target and role, begins a transaction on it, and hands both to
 * the caller as a DbTransactionScope.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Dallevo.Core.Data.Abstractions;

namespace Dallevo.Core.Data.SqlClient;

public sealed class TransactionManager : ITransactionManager
{
    private readonly SqlConnectionFactory _factory;
    public TransactionManager(SqlConnectionFactory factory) => _factory = factory;

    public async Task<DbTransactionScope> BeginAsync(DbTarget target, DbRole role, IsolationLevel isolation = IsolationLevel.ReadCommitted, CancellationToken ct = default)
    {
        var conn = _factory.Create(target, role);
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            var tx = (SqlTransaction)await conn.BeginTransactionAsync(isolation, ct).ConfigureAwait(false);
            return new DbTransactionScope(conn, tx);
        }
        catch
        {
            // No scope owns the connection yet, so a failure to open it or to begin the
            // transaction disposes it here. The exception then propagates unchanged.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
