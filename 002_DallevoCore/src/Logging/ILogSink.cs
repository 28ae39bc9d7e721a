namespace Dallevo.Core.Logging;

/// <summary>
/// Defines a contract for components that process and record log events, providing support for flexible logging
/// destinations such as files, databases, or external services.
/// </summary>
/// <remarks>Implementations of this interface enable applications to route log events to various storage or
/// monitoring systems.</remarks>
public interface ILogSink
{
    /// <summary>
    /// Called once per event; each sink decides where the event is recorded.
    /// </summary>
    void Write(LogEvent e);
}
