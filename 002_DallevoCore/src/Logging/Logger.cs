/*
 * Gives the program one static logging entry point backed by a single shared composite logger.
 * Configure hands that instance to a setup callback, and a null callback does nothing. Each level
 * method forwards the message and optional exception with its fixed level.
 */
namespace Dallevo.Core.Logging;

public static class Logger
{
    private static readonly CompositeLogger _inner = new();

    public static void Configure(Action<CompositeLogger> cfg)
    {
        cfg?.Invoke(_inner);
    }

    public static LogLevel MinimumLogLevel
    {
        get => _inner.MinimumLevel;
        set => _inner.MinimumLevel = value;
    }

    public static void Debug(string m, Exception? ex = null) => _inner.Log(LogLevel.Debug, m, ex);
    public static void Info(string m, Exception? ex = null) => _inner.Log(LogLevel.Info, m, ex);
    public static void Warning(string m, Exception? ex = null) => _inner.Log(LogLevel.Warning, m, ex);
    public static void Error(string m, Exception? ex = null) => _inner.Log(LogLevel.Error, m, ex);
    public static void Critical(string m, Exception? ex = null) => _inner.Log(LogLevel.Critical, m, ex);
}
