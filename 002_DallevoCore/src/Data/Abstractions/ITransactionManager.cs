using System.Data;
using Dallevo.Core.Data.SqlClient;

namespace Dallevo.Core.Data.Abstractions;

/// <summary>
/// Defines a contract for starting database transactions asynchronously for a specified target and role within an
/// application.
/// </summary>
public interface ITransactionManager
{
    /// <summary>
    /// Defaults to ReadCommitted isolation; the returned scope owns the transaction and should be
    /// disposed.
    /// </summary>
    Task<DbTransactionScope> BeginAsync(
        DbTarget target, DbRole role,
        IsolationLevel isolation = IsolationLevel.ReadCommitted,
        CancellationToken ct = default);
}
