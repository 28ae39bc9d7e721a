/*
 * Immutable value record for one log entry; Exception may be null.
 */
#nullable enable
using System;

namespace Dallevo.Core.Logging
{
    public readonly record struct LogEvent(
        DateTimeOffset Timestamp,
        LogLevel Level,
        int ThreadId,
        string Message,
        Exception? Exception);
}
