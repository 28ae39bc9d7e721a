using System.Data;

namespace Dallevo.Core.Data.Abstractions;

/// <summary>
/// Bulk-copies rows into a table of the given database.
/// </summary>
public interface IBulkWriter
{
    Task WriteAsync(DbTarget target, string destinationTable, DataTable table, int? timeoutSeconds = null, CancellationToken ct = default);

    Task WriteAsync(DbTarget target, string destinationTable, IDataReader reader, int? timeoutSeconds = null, CancellationToken ct = default);
}
