/*
 * Severity levels for log messages, ordered from Trace (0) up to Critical (5).
 */
namespace Dallevo.Core.Logging;

public enum LogLevel { Trace, Debug, Info, Warning, Error, Critical }
