/*
 * Stores JSON state in two places: a separate object per client, and one shared persistent object
 * that can be loaded from and saved to a file. Every read and write runs under one lock. Client
 * reads can fall back to the persistent store, and client writes can update both stores. Each
 * successful write raises its change event on a thread-pool task, so handlers run apart from the
 * caller's thread with no guaranteed order between events.
 */
namespace FENVINIX.Foundation;

using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

public class ConfigurationManager
{
  #region events
  public event Action<string, string, JsonNode?>? ChangedClient;
  public event Action<string, JsonNode?>? ChangedPersistent;
  #endregion

  #region private propertes

  private readonly ILogger? _logger;

  private readonly object _syncLock = new ();

  /// <summary>
  /// Client state exists only in memory, because Load and Save touch only the persistent object.
  /// </summary>
  private Dictionary<string, JsonObject> _stateClient = new ();

  private JsonObject _statePersistent = new JsonObject();
  #endregion

  #region constructor

  public ConfigurationManager(ILoggerFactory? loggerFactory)
  {
    _logger = loggerFactory?.CreateLogger<ConfigurationManager>();
    _logger.Debug()?.Invoke("");
  }
  #endregion

  #region methods

  public void Load(string file)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");
      // A result that is not a JSON object, null included, becomes an empty object. The previous
      // persistent state is discarded either way.
      _statePersistent = JsonExtensions.LoadNodeFromFile(file, _logger) as JsonObject ?? new JsonObject();
    }
  }

  public void Save(string file)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");
      JsonExtensions.SaveToFile(file, _statePersistent, _logger);
    }
  }

  public JsonNode? GetClient(string client, string state, bool persistent)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke($"client = {client} state = {state} persistent = {persistent}");
      if (_stateClient.TryGetValue(client, out JsonObject? clientObject))
      {
        // A client value found at the path wins. Otherwise, with persistent set, the shared value
        // is returned, so a client that never set the state still reads the shared one.
        if (clientObject.GetPath(state, out JsonNode? jsonNode) == JsonExtensions.GetSetPathResult.Success)
        {
          return jsonNode;
        }
      }
      if (persistent)
      {
        return this.GetPersistent(state);
      }
      return null;
    }
  }

  public void SetClient(string client, string state, JsonNode? value, bool persistent)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke($"client = {client} state = {state} value = {value?.ToJsonString()} persistent = {persistent}");
      if (!_stateClient.TryGetValue(client, out JsonObject? clientObject))
      {
        // The first write for a client creates its object.
        _stateClient[client] = clientObject = new JsonObject();
      }
      // only call changed if no error and there is a non-null event handler
      if (clientObject.UpsertPath(state, value) == JsonExtensions.GetSetPathResult.Success && this.ChangedClient != null)
      {
        // The handler receives the same value instance that was stored under the client.
        Task.Run(() => { this.ChangedClient?.Invoke(client, state, value); });
      }
      // With persistent set, a copy of the value is also written to the shared store, which raises
      // ChangedPersistent as well as ChangedClient.
      if (persistent)
      {
        // A JsonNode can belong to only one parent, so the client tree and the persistent tree
        // each need their own instance.
        this.SetPersistent(state, value?.DeepClone());
      }
    }
  }

  public JsonNode? GetPersistent(string state)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke($"state = " + state);
      if (_statePersistent.GetPath(state, out JsonNode? jsonNode) == JsonExtensions.GetSetPathResult.Success)
      {
        return jsonNode;
      }
      return null;
    }
  }

  public void SetPersistent(string state, JsonNode? value)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke($"state = " + state + " value = " + value?.ToJsonString());
      // only call changed if no error and there is a non-null event handler
      if (_statePersistent.UpsertPath(state, value) == JsonExtensions.GetSetPathResult.Success && this.ChangedPersistent != null)
      {
        // Raised only when the upsert succeeds, so a failed path write changes nothing and
        // notifies no one.
        Task.Run(() => { this.ChangedPersistent?.Invoke(state, value); });
      }
    }
  }
  #endregion
}
