/*
 * Binds one asset name to its IStorage and bridges that storage to the shared SubscriptionCache. A
 * subscribe checks that the parameter can be read, registers the subscriber and pushes the current
 * value. Storage change callbacks then republish a changed parameter to the formats that have
 * subscribers. InitializeDependencies supplies the cache and InitializeData supplies the asset and
 * storage. Parameter reads, writes and subscriptions are answered only when their asset name
 * matches Asset exactly.
 */
namespace FENVINIX.Foundation;

/// <summary>
/// This class caches all data of one asset.
/// </summary>
public class AssetStorage : IAssetStorage, ISupportParameterInformation, ISupportSetParameters, ISupportSubscribeParameters {
  protected readonly ILogger? _logger;
  private SubscriptionCache? _subscriptionCache;
  protected readonly object _syncLock = new();

  public AssetStorage(ILoggerFactory loggerFactory) {
    _logger = loggerFactory?.CreateLogger<AssetStorage>();
    _logger?.Debug()?.Invoke("");
  }

  public void InitializeDependencies(IServiceProvider serviceProvider) {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke("");
      _subscriptionCache = serviceProvider?.GetService<SubscriptionCache>();
    }
  }

  public void UninitializeDependencies() {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke("");
      _subscriptionCache = null;
    }
  }

  public void InitializeData(string asset, IStorage storage) {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke("asset = " + asset);

      Asset = asset;
      Storage = storage;

      if (Storage is not null) {
        // Detaching before attaching keeps the handler attached only once when InitializeData runs
        // again with the same storage; removing a delegate that is not attached has no effect.
        Storage.ParameterChangedCallback -= PublishParameterCallbackNonPoll;
      }
      if (Storage is not null) {
        Storage.ParameterChangedCallback += PublishParameterCallbackNonPoll;
      }
    }
  }

  public void UninitializeData() {
    lock (_syncLock) {
      _logger?.Debug()?.Invoke("Asset = " + Asset);
      if (Storage is not null) {
        Storage.ParameterChangedCallback -= PublishParameterCallbackNonPoll;
      }
      Asset = null;
      Storage = null;
    }
  }

  public string? Asset { get; protected set; }

  public IStorage? Storage { get; protected set; }

  public JsonElement GetParameterInformation(string asset, string path) {
    _logger?.Debug()?.Invoke(asset + " | " + path);
    if (!string.Equals(asset, Asset, StringComparison.Ordinal)) {
      // A default JsonElement has ValueKind Undefined; it is returned for another asset or when no
      // definition is built.
      return default;
    }
    JsonObject definition = ControlApiExtensions.DefinitionControlApiFromHControl(asset, path, Storage);
    if (definition == null) {
      return default;
    }
    return JsonSerializer.SerializeToElement(definition);
  }

  /// <summary>
  /// No flag is reported for any asset or path.
  /// </summary>
  public bool HasFlag(string asset, string path, string flag) {
    _logger?.Debug()?.Invoke($"{asset} | {path} | {flag}");

    return false;
  }

  public bool SetParameter(string asset, ParameterInfo parameter) {
    _logger?.Debug()?.Invoke($"{asset} | {parameter}");
    if (!string.Equals(asset, Asset, StringComparison.Ordinal))
      return false;

    // A matching asset returns true even when Storage is null, in which case nothing is written.
    Storage?.SetParameter(parameter.Path, parameter.Format, parameter.Value, true);
    return true;
  }

  #region ISupportSubscribeParameters implementation

  /// <summary>
  /// Removal, unsubscription and the poll calls only log; they return empty lists or null.
  /// </summary>
  public List<SubscriptionCacheTypes.SubscriptionResult> RemoveSubscriberNonPoll(string subscriber) {
    _logger?.Debug()?.Invoke(subscriber??"");
    return [];
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll> RemoveSubscriberPoll(string subscriber) {
    _logger?.Debug()?.Invoke(subscriber??"");
    return [];
  }

  public List<SubscriptionCacheTypes.SubscriptionResult>? SubscribeParameterNonPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify) {
    _logger?.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

    if (!string.Equals(asset, Asset, StringComparison.Ordinal))
      return null;

    // The parameter must be readable in the requested format. With no Storage the conditional call
    // gives null, which also fails this check. The value read here is the one published to a new
    // entity below.
    if (Storage?.GetParameter(path, format, out JsonElement value) != StorageDefinitions.Result.PathOk)
      return null;

    SubscriptionCacheTypes.SubscriptionResult result = _subscriptionCache!.Add(subscriber, asset, path, format, publishNotify, attributeNotify);
    // A Subscriber result joins an existing entity, so the cached Disconnected attribute and value
    // are replayed to it. SubscriberAndAsset instead publishes Disconnected false and the value
    // just read.
    if (result.Result == SubscriptionCacheTypes.Result.Subscriber) {
      _subscriptionCache?.PublishAttributeFromCache(result.Subscription, "Disconnected");
      _subscriptionCache?.PublishFromCache(result.Subscription);

    } else if (result.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset) {
      _subscriptionCache?.PublishAttribute(asset, path, format, "Disconnected", JsonExtensions.False);
      _subscriptionCache?.Publish(asset, path, format, value);
    }
    return [result];
  }

  public List<SubscriptionCacheTypes.SubscriptionResult>? UnsubscribeParameterNonPoll(string subscriber, string asset, string path, string format) {
    _logger?.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    return null;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? SubscribeParameterPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify) {
    _logger?.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    return null;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? UnsubscribeParameterPoll(string subscriber, string asset, string path, string format) {
    _logger?.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    return null;
  }

  #endregion


  /// <summary>
  /// Storage raises this when a parameter changes. It re-reads the parameter once per format and
  /// publishes only where that format has a subscriber entity.
  /// </summary>
  private void PublishParameterCallbackNonPoll(string? path, string format) {
    _logger?.Debug()?.Invoke($"{Asset} | {path} | {format}");
    
    // Changes raised after UninitializeDependencies are dropped. The field is read once, since
    // UninitializeDependencies may clear it on another thread.
    var subscriptionCache = _subscriptionCache;
    if (subscriptionCache == null)
      return;

    PublishFormat("number");
    PublishFormat("string");
    PublishFormat("norm");
    PublishFormat("variant");
    return;

    void PublishFormat(string publishFormat) {
      // For example, Asset "pump1", path "/speed" and format "norm" give "pump1|/speed|norm";
      // formats without an entity are never read.
      string subscriptionEntityName = Asset + "|" + path + "|" + publishFormat;
      if (!subscriptionCache.HasEntity(subscriptionEntityName))
        return;

      // A format the storage cannot read this path in is skipped without publishing.
      if (Storage!.GetParameter(path!, publishFormat, out JsonElement value) != StorageDefinitions.Result.PathOk)
        return;

      subscriptionCache.Publish(Asset!, path!, publishFormat, value);
    }
  }
}
