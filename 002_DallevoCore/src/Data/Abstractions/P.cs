/*
 * Short factories for SqlParameter. V builds a parameter from a name, a SqlDbType and a value, and
 * sets size, scale and precision only when they are given. The typed helpers call V with the
 * matching SqlDbType, so a null argument becomes SQL NULL in every case.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace Dallevo.Core.Data.Abstractions;

// 파라미터 작성 시간 단축용 작은 도우미
public static class P
{
    public static SqlParameter V(string name, SqlDbType type, object value, int? size = null, byte? scale = null, byte? precision = null)
    {
        // A parameter whose Value is plain null counts as not supplied, so null is replaced with
        // DBNull.Value to send an explicit NULL.
        var p = new SqlParameter(name, type) { Value = value ?? DBNull.Value };
        // Options left null keep SqlParameter's own defaults instead of being forced to zero.
        if (size.HasValue) p.Size = size.Value;
        if (scale.HasValue) p.Scale = scale.Value;
        if (precision.HasValue) p.Precision = precision.Value;
        return p;
    }
    /// <summary>
    /// size is the declared column length, so callers must pass it for both string types.
    /// </summary>
    public static SqlParameter NVarchar(string name, string? value, int size) => V(name, SqlDbType.NVarChar, value, size);
    public static SqlParameter VarChar(string name, string? value, int size) => V(name, SqlDbType.VarChar, value, size);

    public static SqlParameter TinyInt(string name, byte? value) => V(name, SqlDbType.TinyInt, value);
    public static SqlParameter SmallInt(string name, short? value) => V(name, SqlDbType.SmallInt, value);
    public static SqlParameter Int(string name, int? value) => V(name, SqlDbType.Int, value);
    public static SqlParameter BigInt(string name, long? value) => V(name, SqlDbType.BigInt, value);
    public static SqlParameter Bit(string name, bool? value) => V(name, SqlDbType.Bit, value);
    public static SqlParameter DateTime2(string name, DateTime? value) => V(name, SqlDbType.DateTime2, value);
}
