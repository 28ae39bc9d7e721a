/*
 * Bundles a SQL connection with its transaction so callers commit or roll back through one object,
 * and disposing it releases both.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace Dallevo.Core.Data.SqlClient;

public sealed class DbTransactionScope : IAsyncDisposable
{
    public SqlConnection Connection { get; }
    public SqlTransaction Transaction { get; }
    internal DbTransactionScope(SqlConnection conn, SqlTransaction tx)
    { Connection = conn; Transaction = tx; }
    public Task CommitAsync(CancellationToken ct = default) => Transaction.CommitAsync(ct);
    public Task RollbackAsync(CancellationToken ct = default) => Transaction.RollbackAsync(ct);
    public async ValueTask DisposeAsync()
    {
        // The transaction is disposed before the connection it runs on.
        await Transaction.DisposeAsync().ConfigureAwait(false);
        await Connection.DisposeAsync().ConfigureAwait(false);
    }
}
