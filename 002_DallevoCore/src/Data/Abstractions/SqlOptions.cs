/*
 * Settings for the SQL layer: a write and a read connection string for each of four databases,
 * plus a command timeout, a per-database concurrency cap and retry settings. The eight strings are
 * required, so an object initializer must set every one of them.
 */
namespace Dallevo.Core.Data.Abstractions;

public sealed class SqlOptions
{
    public required string VplusWrite { get; init; }
    public required string VplusRead { get; init; }
    public required string AccountWrite { get; init; }
    public required string AccountRead { get; init; }
    public required string ShardWrite { get; init; }
    public required string ShardRead { get; init; }
    public required string ShardLogWrite { get; init; }
    public required string ShardLogRead { get; init; }

    /// <summary>
    /// Measured in seconds, as the name says; 30 by default.
    /// </summary>
    public int DefaultCommandTimeoutSeconds { get; init; } = 30;
    public int MaxConcurrentCommandsPerDb { get; init; } = 256;

    public bool ConfigureGlobalRetryProvider { get; init; } = true;
    /// <summary>
    /// Each options instance gets its own policy with the defaults below unless an initializer
    /// supplies one.
    /// </summary>
    public SqlRetryPolicy RetryPolicy { get; init; } = new();
}

public sealed class SqlRetryPolicy
{
    // SqlConfigurableRetryLogicManager 스타일
    public int NumberOfTries { get; init; } = 5;
    /// <summary>
    /// Delay settings in milliseconds, defaulting to a 200 ms step inside a 100 to 2000 ms range.
    /// </summary>
    public int DeltaMilliseconds { get; init; } = 200;
    public int MinMilliseconds { get; init; } = 100;
    public int MaxMilliseconds { get; init; } = 2000;

    // 기본 transient 목록
    public int[] TransientErrorNumbers { get; init; } = new[]
    {
        1205, // deadlock
        4060, // cannot open database
        40613, // DB unavailable (Azure)
        40197, // service error
        40501, // service busy
        10928, 10929, 49918, 49919, 49920
    };
}
