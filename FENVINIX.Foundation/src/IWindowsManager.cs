/*
 * Manages windows by view name: create, close and activate them. Each change raises an event, and
 * Current may hold null entries.
 */
using System;

namespace FENVINIX.Foundation;

public interface IWindowsManager
{
    event Action<string>?       Created;
    event Action<string>?       Closed;
    event Action<string>?       Activated;
    event Action<string>?       Deactivated;

    int                         Count { get; }
    string?[]                   Current { get; }
    
    void                        Create(string view);
    void                        Close(string view);
    void                        Activate(string view);
}
