/*
 * Manages projects keyed by string id: create, delete, duplicate, import and export. Created and
 * Deleted events carry the id, and Current may hold null entries.
 */
using System;

namespace FENVINIX.Foundation;

public interface IProjectsManager
{
    event Action<string>?       Created;
    event Action<string>?       Deleted;
    
    int                         Count { get; }
    string?[]                   Current { get; }
    
    void                        Create();
    void                        Delete(string id);
    void                        Duplicate(string id);
    void                        Import();
    void                        Export(string id);
}
