/*
 * A verbosity scale from Silent (0) to Debug (7), separate from
 * Microsoft.Extensions.Logging.LogLevel.
 */
namespace FENVINIX.Foundation;

public enum LogLevel
{
    Silent,
    Error,
    Warning,
    Info,
    Summary,
    Detail,
    Trace,
    Debug
}
