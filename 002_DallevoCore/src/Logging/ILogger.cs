using System;

namespace Dallevo.Core.Logging;

/// <summary>
/// Defines a contract for logging messages with specified severity levels and optional exception details.
/// </summary>
/// <remarks>Implementations of this interface enable consistent logging across application components, supporting
/// various severity levels and optional exception capture for detailed diagnostics.</remarks>
public interface ILogger
{
    /// <summary>
    /// ex is optional, so message-only entries pass null.
    /// </summary>
    void Log(LogLevel level, string message, Exception? ex = null);
}
