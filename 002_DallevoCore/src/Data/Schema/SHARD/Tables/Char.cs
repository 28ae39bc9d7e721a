/*
 * Row shape for a SHARD character: ID, RefObjID, CharName16 and NickName16, with strings
 * defaulting to empty.
 */
using System;

namespace Dallevo.Core.Data.Schema.SHARD.Tables;

public sealed class Char
{
    public int ID { get; set; }
    public int RefObjID { get; set; }
    public string CharName16 { get; set; } = string.Empty;
    public string NickName16 { get; set; } = string.Empty;
}
