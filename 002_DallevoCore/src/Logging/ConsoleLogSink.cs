/*
 * Writes each log event as one console line: a bracketed local timestamp, then the message, with
 * the exception's message added after " :: " when an exception is attached. The foreground color
 * is set from the level before the write and set to cyan after it.
 */
namespace Dallevo.Core.Logging;

/// <summary>
/// A very small sink that just writes everything to Console.WriteLine,
/// with a console color per log level.
/// </summary>
public sealed class ConsoleLogSink : ILogSink
{
    public void Write(LogEvent e)
    {
        // Simple example: [8/12/2025 12:34:56 PM] message

        var message = e.Exception == null
            ? e.Message
            : $"{e.Message} :: {e.Exception.Message}";

        // The format gives month/day/year with a 12-hour clock; the AM/PM marker comes from the
        // current culture.
        string headerline = "[" + e.Timestamp.ToLocalTime().ToString("M/d/yyyy h:mm:ss tt") + "] ";

        SetConsoleColorOnLevel(e.Level);

        Console.WriteLine(headerline + message);

        ReleaseConsoleColorToDefault();
    }

    private void SetConsoleColorOnLevel(LogLevel level)
    {
        // Cyan is the fallback for any level not matched below. It is also Info's color and the
        // color restored after each write.
        ConsoleColor cc = ConsoleColor.Cyan;
        switch (level)
        {
            case LogLevel.Trace:
                cc = ConsoleColor.DarkGray;
                break;
            case LogLevel.Debug:
                cc = ConsoleColor.Gray;
                break;
            case LogLevel.Info:
                cc = ConsoleColor.Cyan;
                break;
            case LogLevel.Warning:
                cc = ConsoleColor.Yellow;
                break;
            case LogLevel.Error:
                cc = ConsoleColor.Red;
                break;
            case LogLevel.Critical:
                cc = ConsoleColor.Magenta;
                break;
        }
        Console.ForegroundColor = cc;
    }

    private void ReleaseConsoleColorToDefault()
    {
        // Sets cyan, not whatever color the console had before the first write.
        Console.ForegroundColor = ConsoleColor.Cyan;
    }
}
