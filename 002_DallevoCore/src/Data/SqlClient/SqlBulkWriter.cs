/*
 * Copies rows into a SQL Server table with SqlBulkCopy, either from an in-memory DataTable or
 * streamed from a data reader. Each call opens its own read-write connection from the factory and
 * disposes it when the copy finishes. When no timeout is passed, it uses the configured default
 * command timeout.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using Dallevo.Core.Data.Abstractions;

namespace Dallevo.Core.Data.SqlClient;

public sealed class SqlBulkWriter : IBulkWriter
{
    private readonly SqlConnectionFactory _factory;
    private readonly SqlOptions _opt;

    public SqlBulkWriter(SqlConnectionFactory factory, SqlOptions opt)
        => (_factory, _opt) = (factory, opt);

    public async Task WriteAsync(DbTarget target, string destinationTable, DataTable table, int? timeoutSeconds = null, CancellationToken ct = default)
    {
        await using var conn = _factory.Create(target, DbRole.ReadWrite);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        using var bulk = new SqlBulkCopy(conn)
        {
            DestinationTableName = destinationTable,
            BulkCopyTimeout = timeoutSeconds ?? _opt.DefaultCommandTimeoutSeconds
        };
        // Columns are mapped by name, so the DataTable's column order need not match the
        // destination table's order.
        foreach (DataColumn col in table.Columns)
            bulk.ColumnMappings.Add(col.ColumnName, col.ColumnName);
        await bulk.WriteToServerAsync(table, ct).ConfigureAwait(false);
    }

    public async Task WriteAsync(DbTarget target, string destinationTable, IDataReader reader, int? timeoutSeconds = null, CancellationToken ct = default)
    {
        await using var conn = _factory.Create(target, DbRole.ReadWrite);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        using var bulk = new SqlBulkCopy(conn)
        {
            DestinationTableName = destinationTable,
            BulkCopyTimeout = timeoutSeconds ?? _opt.DefaultCommandTimeoutSeconds
        };
        // No mappings are added here, so SqlBulkCopy matches reader columns to destination columns
        // by ordinal position.
        await bulk.WriteToServerAsync(reader, ct).ConfigureAwait(false);
    }
}
