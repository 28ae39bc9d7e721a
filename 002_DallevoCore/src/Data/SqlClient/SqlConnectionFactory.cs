/*
 * Builds new, unopened SQL connections by picking a connection string from the options by database
 * target and role. ReadOnly selects the read string and any other role selects the write string.
 * Any other target value falls back to the shard strings.
 */
using Microsoft.Data.SqlClient;
using Dallevo.Core.Data.Abstractions;

namespace Dallevo.Core.Data.SqlClient;

public sealed class SqlConnectionFactory
{
    private readonly SqlOptions _opt;
    public SqlConnectionFactory(SqlOptions opt) => _opt = opt;

    public SqlConnection Create(DbTarget target, DbRole role)
    {
        var cs = role == DbRole.ReadOnly ? GetReadCs(target) : GetWriteCs(target);
        return new SqlConnection(cs);
    }

    private string GetReadCs(DbTarget t) => t switch
    {
        DbTarget.Vplus => _opt.VplusRead,
        DbTarget.Account => _opt.AccountRead,
        DbTarget.Shard => _opt.ShardRead,
        DbTarget.ShardLog => _opt.ShardLogRead,
        _ => _opt.ShardRead
    };
    private string GetWriteCs(DbTarget t) => t switch
    {
        DbTarget.Vplus => _opt.VplusWrite,
        DbTarget.Account => _opt.AccountWrite,
        DbTarget.Shard => _opt.ShardWrite,
        DbTarget.ShardLog => _opt.ShardLogWrite,
        _ => _opt.ShardWrite
    };
}
