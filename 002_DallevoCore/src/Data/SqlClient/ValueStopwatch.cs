/*
 * Struct timer that keeps a start timestamp and turns the elapsed timestamp units into TimeSpan
 * ticks.
 */
using System.Diagnostics;

namespace Dallevo.Core.Data.SqlClient;

internal readonly struct ValueStopwatch
{
    private readonly long _start;

    private ValueStopwatch(long start) => _start = start;

    public static ValueStopwatch StartNew() => new(Stopwatch.GetTimestamp());

    public TimeSpan GetElapsedTime()
        => new((long)(TimestampToTicks * (Stopwatch.GetTimestamp() - _start)));

    /// <summary>
    /// At a frequency of 1,000,000,000 Hz this is 0.01 ticks per unit.
    /// </summary>
    private static readonly double TimestampToTicks = 1e7 / Stopwatch.Frequency;
}
