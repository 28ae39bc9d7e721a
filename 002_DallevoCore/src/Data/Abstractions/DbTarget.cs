namespace Dallevo.Core.Data.Abstractions;

/// <summary>
/// The databases SqlOptions holds connection strings for.
/// </summary>
public enum DbTarget { Vplus, Account, Shard, ShardLog }
