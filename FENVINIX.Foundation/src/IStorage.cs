/*
 * Path-addressed JSON storage. It covers existence checks and removal, whole JSON nodes per path
 * and name, single parameters read or written in a named format with a Result code, and batches
 * passed as container JSON strings. Removal, SetJson and parameter changes each raise a two-string
 * event, and events can be stored and then retrieved from a mark by priority.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public interface IStorage
{
    bool Exists(string path);
    void Remove(string path, string name);

    // storage removed notification
    event Action<string, string>? RemoveCallback;
    
    JsonNode GetJson(string path);
    void SetJson(string path, string name, JsonNode json);
    
    // storage set json notification
    event Action<string, string>? SetJsonCallback;
    
    string ListParameters(string path, bool immediate);
    StorageDefinitions.Result GetParameter(string path, string format, out JsonElement value);
    StorageDefinitions.Result SetParameter(string path, string format, JsonElement value, bool check = false);

    string GetParameters(string containerJsonIn, bool recurse);
    string SetParameters(string containerJsonIn);
    
    // parameter changed notification
    event Action<string, string>? ParameterChangedCallback;
    
    // event support
    bool StoreEvent(EventLogInfo info);
    EventLogInfo[] RetrieveEvents(long mark, EventLogPriority priority);
}
