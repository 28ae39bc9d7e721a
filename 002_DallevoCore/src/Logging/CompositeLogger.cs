using System.Collections.Generic;

namespace Dallevo.Core.Logging;

/// <summary>
/// Central logger with a simple sink-based design.
/// You can select sinks at the start and the logger will send every log
/// into each sink (ex: console and/or file, DB, VS out, etc).
/// </summary>

public sealed class CompositeLogger
{
    /// <summary>
    /// Guards only the sink list; sinks are called outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<ILogSink> _sinks = new();

    /// <summary>Minimum level för att något ska loggas (t.ex. Debug i dev, Info i prod).</summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    /// <summary>Register a sink (Console, File, etc.).</summary>
    public void AddSink(ILogSink sink)
    {
        if (sink == null) throw new ArgumentNullException(nameof(sink));
        lock (_gate)
        {
            _sinks.Add(sink);
        }
    }

    /// <summary>Main entry – logs a message with level and optional exception.</summary>
    public void Log(LogLevel level, string message, Exception? ex = null)
    {
        // Below the minimum, no event is built at all.
        if (level < MinimumLevel) return;

        // Timestamp and thread id are taken on the calling thread before any sink runs.
        var e = new LogEvent(DateTimeOffset.Now, level, Environment.CurrentManagedThreadId, message, ex);

        // Take a snapshot under the lock and write to the sinks outside of it
        ILogSink[] sinksSnapshot;
        lock (_gate)
        {
            // A snapshot lets sinks be added while others are being written, and a slow sink never
            // holds the lock.
            sinksSnapshot = _sinks.ToArray();
        }

        foreach (var s in sinksSnapshot)
            SafeWrite(s, e);
    }
    private static void SafeWrite(ILogSink sink, LogEvent e)
    {
        // A failing sink is ignored so it cannot stop other sinks or break the caller.
        try { sink.Write(e); }
        catch
        {
        }
    }
}
