/*
 * Marks whether a notified change adds or removes an item.
 */
namespace FENVINIX.Foundation;

public enum NotifyChange
{
    Add,
    Remove
}
