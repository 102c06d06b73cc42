/*
 * Acts as an action group for one path: a numeric or boolean write runs one stored command on
 * every listed asset, and subscribers to the group path on asset "$" get a combined Disconnected
 * attribute built from the assets' own Disconnected attributes. InitializeDependencies and
 * InitializeData must run first, since later calls dereference the resolved services, Path and
 * Assets without null checks. The first subscriber of a format makes the rule watch "/version" on
 * each asset. Those attribute callbacks update a per-asset flag map in PublishAttribute, which
 * republishes the group attribute only when the combined value flips.
 */
using System.Collections.Concurrent;

namespace FENVINIX.Foundation;

/// <summary>
/// The fact that the class implements <see cref="ISupportSubscribeParameters"/> implies that this class
/// keeps track of subscriber's subscription. That means this class has to keep subscription cache, and handle attribute publish (if any).
/// </summary>
public class ActionGroupRuleExec : IActionGroupRule, ISupportSetParameters, ISupportSubscribeParameters {
  private readonly ILogger? _logger;
  private readonly object _syncLock = new();
  /// <summary>
  /// Starts with "^." so every id this rule forwards (this prefix, "|", then the caller's id) also
  /// begins with "^.". The subscribe, unsubscribe and remove-subscriber entry points turn such ids
  /// away, so a forwarded call that comes back to this or another rule instance is not handled a
  /// second time.
  /// </summary>
  private readonly string _id = "^." + Guid.NewGuid().ToString();
  private ISupportSubscribeParameters? _supportSubscribeParameters;
  private ISupportExecuteCommand? _supportExecuteCommand;
  private SubscriptionCache? _subscriptionCache;
  /// <summary>
  /// Last Disconnected value reported per asset, where true means disconnected. It is shared by all
  /// formats and reset to true whenever per-asset feeds are set up or dropped.
  /// </summary>
  private Dictionary<string, bool> _assetDisconnectedValue = new();
  /// <summary>
  /// The subscriber id each format's per-asset subscriptions were made under, so the last
  /// subscriber of that format removes them under the same id.
  /// </summary>
  private Dictionary<string, string> _formatSubscriber = new();

  public ActionGroupRuleExec(ILoggerFactory loggerFactory) {
    _logger = loggerFactory?.CreateLogger<ActionGroupRuleExec>();
    _logger?.Debug()?.Invoke("");
  }

  public string? Path { get; private set; }

  public string[]? Assets { get; private set; }

  public string? Command { get; private set; }

  /// <summary>
  /// GetService yields null for an unregistered type, and the later ! dereferences of these fields
  /// would then throw.
  /// </summary>
  public void InitializeDependencies(IServiceProvider serviceProvider) {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke(_id);
      _supportSubscribeParameters = serviceProvider.GetService<ISupportSubscribeParameters>();
      _supportExecuteCommand = serviceProvider.GetService<ISupportExecuteCommand>();
      _subscriptionCache = serviceProvider.GetService<SubscriptionCache>();
    }
  }

  public void UninitializeDependencies() {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke(_id);
      _supportSubscribeParameters = null;
      _supportExecuteCommand = null;
      _subscriptionCache = null;
    }
  }

  public void InitializeData(JsonElement jsonActionGroup) {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke(_id + " jsonActionGroup = " + jsonActionGroup.ToSingleLine());
      Path = jsonActionGroup.GetMandatoryPropertyStringNonEmpty("path").Trim();
      // data1 is a "|"-separated asset list with empty pieces dropped and each piece trimmed. For
      // example, " a | b || c " yields ["a", "b", "c"], and a value of only "|" yields an empty
      // array.
      Assets = jsonActionGroup.GetMandatoryPropertyStringNonEmpty("data1").Trim().Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
      Command = jsonActionGroup.GetMandatoryPropertyStringNonEmpty("data2").Trim();
      _logger?.Debug()?.Invoke($"{_id} | {Path} | {string.Join(",", Assets)} | {Command}");
    }
  }

  public void UninitializeData() {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke($"{_id} | {Path} | {string.Join(",", Assets??[])} | {Command}");
      Path = null;
      Assets = null;
      Command = null;
    }
  }

  /// <summary>
  /// Only number and boolean values count as a trigger, and the written value itself is not
  /// forwarded. Any other kind returns false. A trigger returns true even when Command does not
  /// parse, and then nothing runs.
  /// </summary>
  public bool SetParameter(string asset, ParameterInfo parameter) {
    _logger?.Debug()?.Invoke($"{_id} | {Path} parameter = {parameter}");
    bool isTrigger = false;
    if (parameter.Value.ValueKind == JsonValueKind.Number) {
      isTrigger = true;
    } else if (parameter.Value.ValueKind == JsonValueKind.True || parameter.Value.ValueKind == JsonValueKind.False) {
      isTrigger = true;
    }

    if (!isTrigger)
      return false;

    if (Command.IsValidRawCommand(out string path, out string command, out JsonNode? arguments)) {
      // Execute command in each asset one.
      foreach (string assetCommand in Assets!) {
        _supportExecuteCommand!.ExecuteCommand(assetCommand, new CommandInfo() { Path = path, Command = command, Arguments = arguments });
      }
    }
    return true;
  }

  /// <summary>
  /// Removes the caller under its prefixed id through the router. If any returned result is
  /// SubscriberAndAsset for asset "$" and this Path (compared ignoring case), every asset flag goes
  /// back to true; the scan stops at the first such match.
  /// </summary>
  public List<SubscriptionCacheTypes.SubscriptionResult> RemoveSubscriberNonPoll(string subscriber) {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke($"{_id} | {Path} | {subscriber}");
      if (subscriber.StartsWith("^.", StringComparison.Ordinal))
        return [];

      string actionGroupSubscriber = _id + "|" + subscriber;
      List<SubscriptionCacheTypes.SubscriptionResult> result = _supportSubscribeParameters!.RemoveSubscriberNonPoll(actionGroupSubscriber);
      _logger?.Debug()?.Invoke($"{_id} | {Path} subscriber = {actionGroupSubscriber} result = {result.Count} : {string.Join(", ", result)}");
      foreach (SubscriptionCacheTypes.SubscriptionResult subscriptionResult in result) {
        if (subscriptionResult.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset &&
            string.Equals(subscriptionResult.Subscription.Asset, "$", StringComparison.Ordinal) &&
            string.Equals(subscriptionResult.Subscription.Path, Path, StringComparison.OrdinalIgnoreCase)) {
          foreach (var item in Assets!)
            _assetDisconnectedValue[item] = true;
          break;
        }
      }
      return result;
    }
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll> RemoveSubscriberPoll(string subscriber) {
    _logger?.Debug()?.Invoke($"{_id} | {Path} | {subscriber}");
    return [];
  }

  public List<SubscriptionCacheTypes.SubscriptionResult>? SubscribeParameterNonPoll(
      string subscriber, string asset, string path, string format,
      Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify) {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke($"{_id} | {Path} | {subscriber} | {asset} | {path} | {format}");

      if (subscriber.StartsWith("^.", StringComparison.Ordinal))
        return null;

      if (!string.Equals(asset, "$", StringComparison.Ordinal))
        return null;

      // Only the group's own entity is served, meaning asset "$" exactly and Path ignoring case.
      // Because the entity is registered under Path, "/GRP" and "/grp" reach the same entity.
      if (!string.Equals(path, Path, StringComparison.OrdinalIgnoreCase))
        return null;

      string actionGroupSubscriber = _id + "|" + subscriber;
      SubscriptionCacheTypes.SubscriptionResult result = _subscriptionCache!
          .Add(actionGroupSubscriber, "$", Path, format, publishNotify, attributeNotify);
      _logger?.Debug()?.Invoke($"{_id} | {Path} subscriber = {actionGroupSubscriber} format = {format} result = {result.Result}");

      List<SubscriptionCacheTypes.SubscriptionResult> finalResult = [result];

      // Subscriber joins an entity that already exists, so only the cached Disconnected value is
      // replayed to the newcomer. SubscriberAndAsset is the first subscriber, which records its id
      // for this format and sets up the per-asset feeds.
      if (result.Result == SubscriptionCacheTypes.Result.Subscriber) {
        _subscriptionCache.PublishAttributeFromCache(result.Subscription, "Disconnected");

      } else if (result.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset) {
        // At the beginning, if all assets are disconnected, publish true, otherwise publish false.
        _formatSubscriber[format] = actionGroupSubscriber;
        // All flags start at true, so the starting value published after the loop is True unless a
        // callback during these subscribes reports an asset connected. For example, with assets A
        // and B, if B reports false the map holds a false entry and False is published.
        foreach (var assetCommand in Assets!) {
          _assetDisconnectedValue[assetCommand] = true;
          List<SubscriptionCacheTypes.SubscriptionResult>? assetResult = _supportSubscribeParameters!.SubscribeParameterNonPoll(
            actionGroupSubscriber, assetCommand, "/version", "string", null,
            (attribute, value) => {
              PublishAttribute(assetCommand, attribute, value);
            });
          _logger?.Debug()?.Invoke($"{_id} | {Path} subscriber = {actionGroupSubscriber} assetCommand = {assetCommand} assetResult = {assetResult?.Count} : {string.Join(", ", (assetResult??[]))}");

          if (assetResult is not null)
            finalResult.AddRange(assetResult);
        }
        // Later changes publish only when the aggregate flips, so the starting state is published here.
        PublishAttributeFormat(format, _assetDisconnectedValue.Any(elem => !elem.Value) ? JsonExtensions.False : JsonExtensions.True);
      }
      return finalResult;
    }
  }

  public List<SubscriptionCacheTypes.SubscriptionResult>? UnsubscribeParameterNonPoll(
      string subscriber, string asset, string path, string format) {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke($"{_id} | {Path} | {subscriber} | {asset} | {path} | {format}");

      if (subscriber.StartsWith("^.", StringComparison.Ordinal))
        return null;

      if (!string.Equals(asset, "$", StringComparison.Ordinal))
        return null;

      if (!string.Equals(path, Path, StringComparison.OrdinalIgnoreCase))
        return null;

      string actionGroupSubscriber = _id + "|" + subscriber;
      SubscriptionCacheTypes.SubscriptionResult result = _subscriptionCache!
          .Remove(actionGroupSubscriber, "$", Path, format);
      _logger?.Debug()?.Invoke($"{_id} | {Path} subscriber = {actionGroupSubscriber} format = {format} result = {result.Result}");

      List<SubscriptionCacheTypes.SubscriptionResult> finalResult = [result];

      // Per-asset subscriptions are dropped only when the last group subscriber leaves, mirroring
      // the first-subscriber setup, under the id the first subscriber made them with.
      if (result.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset) {
        // The id recorded for this format is taken and cleared. If none was recorded, the current
        // caller's prefixed id is used instead.
        string assetSubscriber = _formatSubscriber.Remove(format, out var subscribedId) ? subscribedId : actionGroupSubscriber;
        foreach (var assetCommand in Assets!) {
          List<SubscriptionCacheTypes.SubscriptionResult>? assetResult = _supportSubscribeParameters!.UnsubscribeParameterNonPoll(assetSubscriber, assetCommand, "/version", "string");
          _assetDisconnectedValue[assetCommand] = true;
          _logger?.Debug()?.Invoke($"{_id} | {Path} subscriber = {actionGroupSubscriber} assetCommand = {assetCommand} assetResult = {assetResult?.Count} : {string.Join(", ", (assetResult??[]))}");
          if (assetResult is not null)
            finalResult.AddRange(assetResult);

        }
      }
      return finalResult;
    }
  }

  /// <summary>
  /// Polling is not served by the rule: both poll calls only log and return null, and
  /// RemoveSubscriberPoll returns an empty list.
  /// </summary>
  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? SubscribeParameterPoll(
          string subscriber, string asset, string path, string format,
          Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify) {
    _logger?.Debug()?.Invoke($"{_id} | {Path} | {subscriber} | {asset} | {path} | {format}");
    return null;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? UnsubscribeParameterPoll(
      string subscriber, string asset, string path, string format) {
    _logger?.Debug()?.Invoke($"{_id} | {Path} | {subscriber} | {asset} | {path} | {format}");
    return null;
  }

  /// <summary>
  /// Receives attribute callbacks from each asset's "/version" feed. Only "Disconnected" is used,
  /// and GetBoolean throws for a value that is not JSON true or false.
  /// </summary>
  private void PublishAttribute(string asset, string attribute, JsonElement value) {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke($"{_id} | {Path} | {asset} | {attribute} | {value}");

      if (!string.Equals(attribute, "Disconnected", StringComparison.Ordinal))
        return;

      if (_assetDisconnectedValue.TryGetValue(asset, out bool wasDisconnected))
        if (wasDisconnected == value.GetBoolean())
          return;

      // The combined state means "some asset is connected", and it is computed before and after
      // the update. For example, with A and B both true it is false. When B reports false it
      // becomes true, so False is published. If A then reports false it stays true, and nothing is
      // published.
      bool currentResult = _assetDisconnectedValue.Any(elem => !elem.Value);
      _assetDisconnectedValue[asset] = value.GetBoolean();
      bool newResult = _assetDisconnectedValue.Any(elem => !elem.Value);

      if (currentResult == newResult)
        return;

      // The group value is the inverse of that state, so True means every asset is disconnected.
      PublishAttribute(newResult ? JsonExtensions.False : JsonExtensions.True);
    }
  }

  private void PublishAttribute(JsonElement value) {
    _logger?.Debug()?.Invoke($"{_id} | {Path} | {value}");

    if (_subscriptionCache == null)
      return;

    PublishAttributeFormat("number", value);
    PublishAttributeFormat("string", value);
    PublishAttributeFormat("norm", value);
    PublishAttributeFormat("variant", value);
  }

  private void PublishAttributeFormat(string publishFormat, JsonElement value) {
    // Names join asset, path and format with "|", for example "$|/grp|number"; a format with no
    // subscriber entity is skipped.
    string subscriptionEntityName = "$|" + Path + "|" + publishFormat;
    if (!_subscriptionCache!.HasEntity(subscriptionEntityName))
      return;

    _subscriptionCache!.PublishAttribute("$", Path!, publishFormat, "Disconnected", value);
  }

}
