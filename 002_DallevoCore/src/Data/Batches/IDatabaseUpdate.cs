using Microsoft.Data.SqlClient;

namespace Dallevo.Core.Data.Batches;

/// <summary>
/// Defines a contract for encapsulating a database update operation, whether it is an insert or an update, including
/// SQL generation and parameter handling.
/// </summary>
/// <remarks>Implementations of this interface are used to abstract the details of constructing and parameterizing
/// SQL statements for bulk or batch database operations. This allows for flexible handling of different entity types
/// and update strategies, including merging duplicate updates.</remarks>
public interface IDatabaseUpdate
{
    /// <summary>
    /// Updates sharing a merge key are combined through MergeWith rather than written twice.
    /// </summary>
    object GetMergeKey();
    string TableName { get; }
    bool IsInsert { get; }
    DateTime UpdateTime { get; }

    /// <summary>
    /// paramIndex keeps parameter names unique when several updates share one batched command.
    /// </summary>
    SqlParameter[] GetSqlParameters(int paramIndex);
    string GetSqlQuery(int paramIndex);
    string GetInsertValuesClause(int paramIndex);
    /// <summary>
    /// Used alongside GetInsertValuesClause so one column list can head many value rows.
    /// </summary>
    string GetInsertColumnNames();

    /// <summary>
    /// Returns the combined update that replaces existingUpdate in the batch.
    /// </summary>
    IDatabaseUpdate MergeWith(IDatabaseUpdate existingUpdate);
}
