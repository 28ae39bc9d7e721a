namespace Dallevo.Core.Data.Abstractions;

/// <summary>
/// ReadOnly picks a database's read connection string; ReadWrite its write one.
/// </summary>
public enum DbRole { ReadOnly, ReadWrite }
