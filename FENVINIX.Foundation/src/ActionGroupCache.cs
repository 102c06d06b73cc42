/*
 * Keeps every loaded action group in a dictionary keyed by its path and dispatches parameter
 * writes and subscription requests to the matching group. Setup follows a fixed order.
 * InitializeDependencies stores the service provider, then InitializeData loads each JSON file,
 * and each new group receives that provider before its own data. Writes and subscriptions require
 * the asset "$" and an exact path key. Removing a subscriber visits every group and joins their
 * results, and UninitializeData tears down all groups and empties the dictionary.
 */
namespace FENVINIX.Foundation;

using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;

public class ActionGroupCache : ISupportSetParameters, ISupportSubscribeParameters
{
  #region properties

  private readonly ILoggerFactory? _loggerFactory;
  private readonly ILogger<ActionGroupCache>? _logger;

  private IServiceProvider? _serviceProvider;

  private readonly object _syncLock = new ();

  /// <summary>
  /// Keyed by ActionGroup.Path using the default case-sensitive ordinal comparer. There is one
  /// entry per path, and the last group loaded for a path wins.
  /// </summary>
  private readonly Dictionary<string, ActionGroup> _actionGroups = new ();
  #endregion

  #region constructor

  public ActionGroupCache(ILoggerFactory? loggerFactory)
  {
    _loggerFactory = loggerFactory;
    _logger = _loggerFactory?.CreateLogger<ActionGroupCache>();
    _logger.Debug()?.Invoke("");
  }
  #endregion

  #region methods

  public void InitializeDependencies(IServiceProvider serviceProvider)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");

      // Must be set before InitializeData or Load, because each group copies this value when it is
      // created.
      _serviceProvider = serviceProvider;
    }
  }

  public void UninitializeDependencies()
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");
      _serviceProvider = null;
    }
  }

  public void InitializeData(IEnumerable<string> files)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");

      // Files load in sequence, so a group in a later file replaces an earlier group with the same
      // path.
      foreach (string file in files)
      {
        this.Load(file);
      }
    }
  }

  public void UninitializeData()
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");

      foreach (ActionGroup actionGroup in _actionGroups.Values)
      {
        actionGroup.UninitializeData();
        actionGroup.UninitializeDependencies();
      }

      // Clearing after the loop leaves no torn-down group reachable through lookups.
      _actionGroups.Clear();
    }
  }

  public void Load(string file)
  {
    // The lock can be taken again by the same thread, so the call to Load(JsonElement), which
    // locks again, does not block here.
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");
      try
      {
        JsonElement json = JsonExtensions.LoadElementFromFile(file, _logger);
        // An Undefined result loads nothing and returns without logging an error.
        if (json.ValueKind == JsonValueKind.Undefined)
        {
          return;
        }
        this.Load(json);
      }
      catch (Exception exception)
      {
        // Any exception from reading the file, or from Load(JsonElement) outside its per-group
        // handling, is logged here and not rethrown, so groups loaded earlier remain.
        _logger.Error()?.Invoke("exception = " + exception.Message);
      }
    }
  }

  public void Load(JsonElement json)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");

      JsonElement jsonActionGroups = json.GetMandatoryProperty("actionGroups");
      // Each element becomes one group. Its own try block means a failure in one element does not
      // stop the rest from loading.
      foreach (JsonElement jsonActionGroup in jsonActionGroups.EnumerateArray())
      {
        try
        {
          ActionGroup actionGroup = new (_loggerFactory);
          // Dependencies are set before data so the group's rules receive the provider during
          // InitializeData.
          actionGroup.InitializeDependencies(_serviceProvider);
          actionGroup.InitializeData(jsonActionGroup);
          // A replaced group with the same path is uninitialised before it is dropped.
          if (_actionGroups.TryGetValue(actionGroup.Path, out ActionGroup? replaced))
          {
            replaced.UninitializeData();
            replaced.UninitializeDependencies();
          }
          // An element that throws during setup never reaches this line, so an existing group with
          // the same path stays in place.
          _actionGroups[actionGroup.Path] = actionGroup;
        }
        catch (Exception exception)
        {
          _logger.Error()?.Invoke("exception = " + exception.Message);
        }
      }
    }
  }

  public bool SetParameter(string asset, ParameterInfo parameter)
  {
    _logger.Debug()?.Invoke($"{asset} | {parameter}");
    // A non-"$" asset returns false before any lookup, matching the check inside ActionGroup.
    if (!string.Equals(asset, "$", StringComparison.Ordinal))
    {
      return false;
    }
    // The dictionary lookup is case-sensitive, so a path that differs from the stored key only in
    // case returns false before the group's case-insensitive check.
    if (!_actionGroups.TryGetValue(parameter.Path, out ActionGroup? actionGroup))
    {
      return false;
    }
    return actionGroup.SetParameter(asset, parameter);
  }

  public List<SubscriptionCacheTypes.SubscriptionResult> RemoveSubscriberNonPoll(string subscriber)
  {
    _logger.Debug()?.Invoke(subscriber ?? "");
    List<SubscriptionCacheTypes.SubscriptionResult> results = new ();
    // Every group is asked and the results are concatenated. Groups that forward nothing
    // contribute empty lists.
    foreach (ActionGroup actionGroup in _actionGroups.Values)
    {
      results.AddRange(actionGroup.RemoveSubscriberNonPoll(subscriber));
    }
    _logger.Debug()?.Invoke($"{subscriber} result = {results.Count}");
    return results;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll> RemoveSubscriberPoll(string subscriber)
  {
    _logger.Debug()?.Invoke(subscriber ?? "");
    List<SubscriptionCacheTypes.SubscriptionResultPoll> results = new ();
    foreach (ActionGroup actionGroup in _actionGroups.Values)
    {
      results.AddRange(actionGroup.RemoveSubscriberPoll(subscriber));
    }
    _logger.Debug()?.Invoke($"{subscriber} result = {results.Count}");
    return results;
  }

  public List<SubscriptionCacheTypes.SubscriptionResult>? SubscribeParameterNonPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    // Returns null, not an empty list, when the asset is not "$" or no group is stored under this
    // exact path.
    if (!string.Equals(asset, "$", StringComparison.Ordinal))
    {
      return null;
    }
    if (!_actionGroups.TryGetValue(path, out ActionGroup? actionGroup))
    {
      return null;
    }
    // The group receives the same path that was used for the lookup and applies its own
    // single-rule dispatch.
    List<SubscriptionCacheTypes.SubscriptionResult>? result = actionGroup.SubscribeParameterNonPoll(subscriber, asset, path, format, publishNotify, attributeNotify);
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format} result = {result?.Count}");
    return result;
  }

  public List<SubscriptionCacheTypes.SubscriptionResult>? UnsubscribeParameterNonPoll(string subscriber, string asset, string path, string format)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    if (!string.Equals(asset, "$", StringComparison.Ordinal))
    {
      return null;
    }
    if (!_actionGroups.TryGetValue(path, out ActionGroup? actionGroup))
    {
      return null;
    }
    List<SubscriptionCacheTypes.SubscriptionResult>? result = actionGroup.UnsubscribeParameterNonPoll(subscriber, asset, path, format);
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format} result = {result?.Count}");
    return result;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? SubscribeParameterPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    if (!string.Equals(asset, "$", StringComparison.Ordinal))
    {
      return null;
    }
    if (!_actionGroups.TryGetValue(path, out ActionGroup? actionGroup))
    {
      return null;
    }
    List<SubscriptionCacheTypes.SubscriptionResultPoll>? result = actionGroup.SubscribeParameterPoll(subscriber, asset, path, format, publishNotify, attributeNotify);
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format} result = {result?.Count}");
    return result;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? UnsubscribeParameterPoll(string subscriber, string asset, string path, string format)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    if (!string.Equals(asset, "$", StringComparison.Ordinal))
    {
      return null;
    }
    if (!_actionGroups.TryGetValue(path, out ActionGroup? actionGroup))
    {
      return null;
    }
    List<SubscriptionCacheTypes.SubscriptionResultPoll>? result = actionGroup.UnsubscribeParameterPoll(subscriber, asset, path, format);
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format} result = {result?.Count}");
    return result;
  }
  #endregion
}
