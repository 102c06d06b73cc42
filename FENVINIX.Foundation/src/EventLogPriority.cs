/*
 * Event log priorities, from Debug at zero up to Audit at four.
 */
namespace FENVINIX.Foundation;

public enum EventLogPriority
{
    Debug,
    Information,
    Warning,
    Error,
    Audit
}
