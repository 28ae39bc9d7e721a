/*
 * Collects SqlParameters in call order through chained typed methods that delegate to P. Build
 * runs a caller's lambda on a fresh builder and returns the resulting array.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Dallevo.Core.Data.Abstractions;

namespace Dallevo.Core.Data.Access.Shortcuts;

public sealed class ParamBuilder
{
    private readonly List<SqlParameter> _list = new();
    /// <summary>
    /// Copies the list, so later Add calls do not change an array that was already returned.
    /// </summary>
    public SqlParameter[] ToArray() => _list.ToArray();

    public ParamBuilder Add(SqlParameter p) { _list.Add(p); return this; }

    public ParamBuilder TinyInt(string name, byte? v) => Add(P.TinyInt(name, v));
    public ParamBuilder SmallInt(string name, short? v) => Add(P.SmallInt(name, v));
    public ParamBuilder Int(string name, int? v) => Add(P.Int(name, v));
    public ParamBuilder BigInt(string name, long? v) => Add(P.BigInt(name, v));
    public ParamBuilder Bit(string name, bool? v) => Add(P.Bit(name, v));
    /// <summary>
    /// P has no Float helper, so this calls V directly with SqlDbType.Float.
    /// </summary>
    public ParamBuilder Float(string name, double? v) => Add(P.V(name, System.Data.SqlDbType.Float, v));
    public ParamBuilder NVarchar(string name, string? v, int size) => Add(P.NVarchar(name, v, size));
    public ParamBuilder VarChar(string name, string? v, int size) => Add(P.VarChar(name, v, size));
    public ParamBuilder DateTime2(string name, DateTime v) => Add(P.DateTime2(name, v));

    public static SqlParameter[] Build(Action<ParamBuilder>? fill)
    {
        // A null lambda yields an empty array, which lets callers leave parameters out entirely.
        if (fill == null) return System.Array.Empty<SqlParameter>();
        var b = new ParamBuilder();
        fill(b);
        return b.ToArray();
    }
}
