/*
 * Tracks which subscribers watch which asset, path and format, keeps the last value and attribute
 * values for each such triple, and passes changes to subscriber callbacks. _entities holds one
 * AssetPathFormat per "asset|path|format" key and one Subscription per
 * "subscriber|asset|path|format" key. _relations links a subscriber to its Subscriptions, a triple
 * key to its Subscriptions, and an asset to its AssetPathFormats. Add, Remove, Contains,
 * CanReleasePage and the bulk removals take SyncLock. The publish methods do not take it; they
 * lock the relation list they walk and skip values equal to the cached one.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using static FENVINIX.Foundation.SubscriptionCacheTypes;


namespace FENVINIX.Foundation;


public class SubscriptionCache {

    /// <summary>
    /// Public, so outside code can take the same lock that Add and Remove use, for example around
    /// the NoLock enumerations below, which take no lock of their own.
    /// </summary>
    public object SyncLock { get; } = new();

    protected readonly ILogger?                                                     _logger;
    /// <summary>
    /// Holds AssetPathFormat entries under "asset|path|format" and Subscription entries under
    /// "subscriber|asset|path|format".
    /// </summary>
    protected readonly ConcurrentDictionary<string, EntityBase>                     _entities  = new();
    /// <summary>
    /// One dictionary holds three kinds of key: a subscriber name maps to Subscriptions, a triple
    /// key maps to Subscriptions, and an asset name maps to AssetPathFormats. Callers cast list
    /// items to the type their key implies.
    /// </summary>
    protected readonly ConcurrentDictionary<string, List<EntityBase>>               _relations = new();

    /// <summary>
    /// Last published value per triple key. It is kept even when nobody subscribes, so
    /// PublishFromCache can replay it.
    /// </summary>
    internal readonly ConcurrentDictionary<string, JsonElement> _values                        = new();
    /// <summary>
    /// Last attribute value per "asset|path|format|attribute" key.
    /// </summary>
    internal readonly ConcurrentDictionary<string, JsonElement> _attributes                    = new();


    public SubscriptionCache (ILoggerFactory? loggerFactory) {
        _logger = loggerFactory?.CreateLogger<SubscriptionCache>();
        _logger.Debug()?.Invoke("");
    }


#region Subscription

    /// <summary>
    /// Example: subscriber "s1", asset "A", path "p", format "f" gives id "A|p|f" and key
    /// "s1|A|p|f". On a duplicate, the existing Subscription is returned with its old callbacks
    /// kept. A new triple gives SubscriberAndAsset, and an existing triple gives Subscriber.
    /// </summary>
    public SubscriptionResult Add (string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify = null) {
        lock (SyncLock) {
            _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

            string id = $"{asset}|{path}|{format}";
            string key = $"{subscriber}|{id}";
            if (TryGetEntity(key, out var entity)) {
                return new SubscriptionResult((Subscription)entity, Result.Duplicate);
            } else {
                // The asset relation is added only when the triple is first created, so an asset's
                // list holds each AssetPathFormat once.
                if (!TryGetEntity(id, out var assetPathFormat)) {
                    assetPathFormat = new AssetPathFormat(id, asset, path, format);
                    AddEntity(id, assetPathFormat);
                    entity = new Subscription(key, subscriber, (AssetPathFormat)assetPathFormat, publishNotify, attributeNotify);
                    AddEntity(key, entity);
                    AddRelation(subscriber, entity);
                    AddRelation(id, entity);
                    AddRelation(asset, assetPathFormat);
                    return new SubscriptionResult((Subscription)entity, Result.SubscriberAndAsset);
                } else {
                    entity = new Subscription(key, subscriber, (AssetPathFormat)assetPathFormat, publishNotify, attributeNotify);
                    AddEntity(key, entity);
                    AddRelation(subscriber, entity);
                    AddRelation(id, entity);
                    return new SubscriptionResult((Subscription)entity, Result.Subscriber);
                }
            }
        }
    }

    /// <summary>
    /// Builds the same "subscriber|asset|path|format" key as Add. If no such subscription exists,
    /// it returns Unknown with a null subscription.
    /// </summary>
    public SubscriptionResult Remove (string subscriber, string asset, string path, string format) {
        lock (SyncLock) {
            _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

            string id = $"{subscriber}|{asset}|{path}|{format}";
            if (RemoveEntity(id, out var entity)) {
                var subscription = (Subscription)entity!;
                RemoveRelation(subscriber, subscription);
                // A true result means the triple has no subscribers left. The triple entity, its
                // asset link, its cached value and its Disconnected attribute are then removed,
                // and SubscriberAndAsset reports that the asset side went away too.
                if (RemoveRelation(subscription.AssetPathFormat.Key, subscription)) {
                    RemoveEntity(subscription.AssetPathFormat.Key, out _);
                    RemoveRelation(asset, subscription.AssetPathFormat);
                    _values.TryRemove(subscription.AssetPathFormat.Key, out _);
                    // Only the Disconnected attribute is cleared here; other cached attributes of
                    // the triple remain in _attributes.
                    _attributes.TryRemove(subscription.AssetPathFormat.Key + "|" + "Disconnected", out _);
                    return new SubscriptionResult(subscription, Result.SubscriberAndAsset);
                } else {
                    return new SubscriptionResult(subscription, Result.Subscriber);
                }
            } else {
                return new SubscriptionResult((Subscription)null!, Result.Unknown);
            }
        }
    }

    /// <summary>
    /// Returns SubscriberAndAsset if this subscriber holds the triple, Asset if only other
    /// subscribers hold it, and Unknown if nobody does. It does not change anything.
    /// </summary>
    public Result Contains (string subscriber, string asset, string path, string format) {
        lock (SyncLock) {
            _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

            string id = $"{asset}|{path}|{format}";
            string key = $"{subscriber}|{id}";
            if (_entities.ContainsKey(key)) {
                return Result.SubscriberAndAsset;
            } else if (_entities.ContainsKey(id)) {
                return Result.Asset;
            } else {
                return Result.Unknown;
            }
        }
    }

#endregion

#region SubscriptionCache Maintenance

    /// <summary>
    /// Reads both dictionaries without SyncLock, so the answer can be stale if another thread is
    /// adding or removing.
    /// </summary>
    public bool IsEmpty () {
        return _entities.IsEmpty && _relations.IsEmpty;
    }

    public int EntityCount => _entities.Count;

    public bool HasEntity (string key) {
        return _entities.ContainsKey(key);
    }

    public bool TryGetEntity (string key, [MaybeNullWhen(false)] out EntityBase entity) {
        return _entities.TryGetValue(key, out entity);
    }

    /// <summary>
    /// Uses TryAdd, so an existing key is never overwritten. A collision logs a warning and returns
    /// false.
    /// </summary>
    public bool AddEntity (string key, EntityBase entity) {
        var result = _entities.TryAdd(key, entity);
        if (!result) {
            _logger.Warning()?.Invoke($"Error adding entity >> key = {key} entity = {entity}");
        }
        return result;
    }

    /// <summary>
    /// Returns false and logs a warning if the key is absent. Remove relies on this to report
    /// Unknown.
    /// </summary>
    public bool RemoveEntity (string key, [MaybeNullWhen(false)] out EntityBase entity) {
        var result = _entities.TryRemove(key, out entity);
        if (!result) {
            _logger.Warning()?.Invoke($"Error removing entity >> key = {key}");
        }
        return result;
    }

    public int RelationCount => _relations.Count;

    public bool HasRelation (string key) {
        return _relations.ContainsKey(key);
    }

    public bool TryGetRelations (string key, [MaybeNullWhen(false)] out List<EntityBase> relations) {
        return _relations.TryGetValue(key, out relations);
    }

    /// <summary>
    /// Derives distinct asset names from the AssetPathFormat entities. The query is deferred and
    /// runs over the live dictionary without locking.
    /// </summary>
    public IEnumerable<string> GetAssetsNoLock () {
        return _entities.Values.OfType<AssetPathFormat>().Select(elem => elem.Asset).Distinct();
    }

    /// <summary>
    /// An iterator, so the lookup happens only when enumerated. Each item is cast to
    /// AssetPathFormat, so the argument must be an asset key; a subscriber key holds Subscriptions
    /// and the cast would throw.
    /// </summary>
    public IEnumerable<AssetPathFormat> GetParametersNoLock (string asset) {
        _logger.Debug()?.Invoke(asset ?? "");
        if (_relations.TryGetValue(asset, out var relations)) {
            if (relations == null || relations.Count == 0) {
                yield break;
            }
            foreach (var relation in relations.Cast<AssetPathFormat>()) {
                yield return relation;
            }
        }
    }

    /// <summary>
    /// The new List argument is built on every call, but GetOrAdd stores it only when the key is
    /// missing. Adding under the list's own lock pairs with the locks in RemoveRelation and the
    /// publish loops.
    /// </summary>
    public void AddRelation (string key, EntityBase relation) {
        var list = _relations.GetOrAdd(key, new List<EntityBase>());
        lock (list) {
            list.Add(relation);
        }
    }

    /// <summary>
    /// Returns true when the list became empty and was dropped, and also when no list existed.
    /// Returns false while entries remain. Remove reads true as "last link gone".
    /// </summary>
    public bool RemoveRelation (string key, EntityBase relation) {
        if (!TryGetRelations(key, out var list)) {
            _logger.Warning()?.Invoke($"Error getting relation >> key = {key}");
            return true;
        }
        lock (list) {
            list.Remove(relation);
        }
        if (list.Count == 0) {
            if (!_relations.TryRemove(key, out _)) {
                _logger.Warning()?.Invoke($"Error removing relation >> key = {key}");
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// For each of the subscriber's subscriptions, except those on asset "$", checks the other
    /// subscribers of the same triple. It returns false at the first triple where no other
    /// subscriber starts with prefix but at least one subscriber does not. Example with subscriber
    /// "page1" and prefix "page": a triple shared with "page2" passes, a triple shared only with
    /// "svc" returns false, and a triple held by "page1" alone passes.
    /// </summary>
    public bool? CanReleasePage (string subscriber, string prefix) {
        lock (SyncLock) {
            _logger.Debug()?.Invoke(subscriber + " prefix = " + prefix);
            if (TryGetRelations(subscriber, out var relations)) {
                if (relations == null) {
                    return null;
                }
                foreach (var relation in relations.Cast<Subscription>()) {
                    if (relation.Asset != "$" && TryGetRelations(relation.AssetPathFormat.Key, out var subscriptions)) {
                        if (subscriptions == null) {
                            continue;
                        }
                        bool active = false;
                        bool inactive = false;
                        foreach (var subscription in subscriptions.Cast<Subscription>()) {
                            if (subscription.Subscriber.StartsWith(prefix, StringComparison.Ordinal)) {
                                if (!string.Equals(subscription.Subscriber, subscriber, StringComparison.Ordinal)) {
                                    active = true;
                                    break;
                                }
                            } else {
                                inactive = true;
                            }
                        }
                        if (!active && inactive) {
                            return false;
                        }
                    }
                }
                return true;
            }
        }
        // Reached when the subscriber has no relation list.
        return null;
    }

#endregion

#region Publishing

    public void Publish (string asset, string path, string format, JsonElement value) {
        _logger.Debug()?.Invoke($"{asset} | {path} | {format} | {value}");
        PublishByKey($"{asset}|{path}|{format}", value);
    }

    /// <summary>
    /// JsonElement.DeepEquals compares the new value with the cached one, so republishing an
    /// identical value notifies nobody. The value is cached before relations are checked, so it is
    /// kept even with no subscribers.
    /// </summary>
    public void PublishByKey (string keyAssetPathFormat, JsonElement value) {
        _logger.Debug()?.Invoke($"{keyAssetPathFormat} value = {value}");
        if (_values.TryGetValue(keyAssetPathFormat, out var cacheValue) && JsonElement.DeepEquals(value, cacheValue)) {
            _logger.Debug()?.Invoke($"Cached : {keyAssetPathFormat} | {value}");
            return;
        }
        _values[keyAssetPathFormat] = value;
        if (!TryGetRelations(keyAssetPathFormat, out var subscriptions)) {
            _logger.Debug()?.Invoke($"No Relation : {keyAssetPathFormat} | {value}");
            return;
        }
        if (subscriptions == null) {
            _logger.Debug()?.Invoke($"Null Subscriptions : {keyAssetPathFormat} | {value}");
            return;
        }
        // Each callback runs on the thread pool through a discarded Task. Callbacks can run in any
        // order, even across successive publishes, and their exceptions do not reach this method.
        lock (subscriptions) {
            _logger.Debug()?.Invoke($"Publishing : {keyAssetPathFormat} | {value} subscriptions.Count = {subscriptions.Count}");
            foreach (var subscription in subscriptions.Cast<Subscription>()) {
                if (subscription.PublishNotify != null) {
                    _ = Task.Run(() => subscription.PublishNotify?.Invoke(value));
                }
            }
        }
    }

    /// <summary>
    /// Replays the cached value to one subscription, for example right after Add. Nothing is sent
    /// if the triple has no cached value yet.
    /// </summary>
    public void PublishFromCache (Subscription subscription) {
        _logger.Debug()?.Invoke($"{subscription}");
        if (subscription.PublishNotify == null) {
            _logger.Debug()?.Invoke($"Null Notify : {subscription}");
            return;
        }
        if (!_values.TryGetValue(subscription.AssetPathFormat.Key, out var cacheValue)) {
            _logger.Debug()?.Invoke($"No Cache : {subscription.AssetPathFormat.Key} | {subscription}");
            return;
        }
        _ = Task.Run(() => subscription.PublishNotify?.Invoke(cacheValue));
    }

#endregion

#region Attribute Publishing

    /// <summary>
    /// Fans the attribute out to every triple of the asset through the asset's relation list. It
    /// holds that list's lock while PublishAttributeByKey locks each triple's subscription list in
    /// turn.
    /// </summary>
    public void PublishAttribute (string asset, string attribute, JsonElement value) {
        _logger.Debug()?.Invoke($"{asset} | {attribute} | {value}");
        if (!TryGetRelations(asset, out var assetPathFormats)) {
            _logger.Debug()?.Invoke($"No Relation : {asset} | {attribute} | {value}");
            return;
        }
        if (assetPathFormats == null) {
            _logger.Debug()?.Invoke($"Null AssetPathFormats : {asset} | {attribute} | {value}");
            return;
        }
        lock (assetPathFormats) {
            _logger.Debug()?.Invoke($"Publishing : {asset} | {attribute} | {value} assetPathFormats.Count = {assetPathFormats.Count}");
            foreach (var assetPathFormat in assetPathFormats.OfType<AssetPathFormat>()) {
                PublishAttributeByKey(assetPathFormat.Key, attribute, value);
            }
        }
    }

    public void PublishAttribute (string asset, string path, string format, string attribute, JsonElement value) {
        _logger.Debug()?.Invoke($"{asset} | {path} | {format} | {attribute} | {value}");
        PublishAttributeByKey($"{asset}|{path}|{format}", attribute, value);
    }

    /// <summary>
    /// Disconnected set to true drops the triple's cached value. A later identical value is then
    /// not treated as already cached, and PublishFromCache will not replay the old one. The
    /// attribute itself is deduplicated under a key such as "A|p|f|Disconnected".
    /// </summary>
    public void PublishAttributeByKey (string keyAssetPathFormat, string attribute, JsonElement value) {
        _logger.Debug()?.Invoke($"{keyAssetPathFormat} | {attribute} | {value}");
        if (string.Equals(attribute, "Disconnected", StringComparison.Ordinal) && JsonElement.DeepEquals(value, JsonExtensions.True)) {
            _values.TryRemove(keyAssetPathFormat, out _);
            _logger.Debug()?.Invoke($"Remove Value : {keyAssetPathFormat} | {attribute} | {value}");
        }
        var keyAssetPathFormatAttribute = keyAssetPathFormat + "|" + attribute;
        if (_attributes.TryGetValue(keyAssetPathFormatAttribute, out var cacheValue) && JsonElement.DeepEquals(value, cacheValue)) {
            _logger.Debug()?.Invoke($"Cached : {keyAssetPathFormat} | {attribute} | {value}");
            return;
        }
        _attributes[keyAssetPathFormatAttribute] = value;
        if (!TryGetRelations(keyAssetPathFormat, out var subscriptions)) {
            _logger.Debug()?.Invoke($"No Relation : {keyAssetPathFormat} | {attribute} | {value}");
            return;
        }
        if (subscriptions == null) {
            _logger.Debug()?.Invoke($"Null Subscriptions : {keyAssetPathFormat} | {attribute} | {value}");
            return;
        }
        lock (subscriptions) {
            _logger.Debug()?.Invoke($"Publishing : {keyAssetPathFormat} | {attribute} | {value} subscriptions.Count = {subscriptions.Count}");
            foreach (var subscription in subscriptions.Cast<Subscription>()) {
                if (subscription.AttributeNotify != null) {
                    _ = Task.Run(() => subscription.AttributeNotify?.Invoke(attribute, value));
                }
            }
        }
    }

    /// <summary>
    /// Sends the cached value of one attribute to one subscription. Nothing is sent if that
    /// attribute was never published for the triple.
    /// </summary>
    public void PublishAttributeFromCache (Subscription subscription, string attribute) {
        _logger.Debug()?.Invoke($"{subscription} | {attribute}");
        if (subscription.AttributeNotify == null) {
            _logger.Debug()?.Invoke($"Null Notify : {subscription} | {attribute}");
            return;
        }
        var keyAssetPathFormatAttribute = subscription.AssetPathFormat.Key + "|" + attribute;
        if (!_attributes.TryGetValue(keyAssetPathFormatAttribute, out var cacheValue)) {
            _logger.Debug()?.Invoke($"No Cache : {keyAssetPathFormatAttribute} | {subscription} | {attribute}");
            return;
        }
        _logger.Debug()?.Invoke($"Publishing : {subscription} | {attribute} | {cacheValue}");
        _ = Task.Run(() => subscription.AttributeNotify?.Invoke(attribute, cacheValue));
    }

#endregion

#region Remove Subscriptions

    /// <summary>
    /// The collection expression runs the whole iterator inside SyncLock, so every Remove happens
    /// under it. The nested lock taken by Remove is allowed because Monitor locks are reentrant.
    /// </summary>
    public List<SubscriptionResult> RemoveSubscriptionsForSubscriber (string subscriber) {
        _logger.Debug()?.Invoke(subscriber ?? "");
        lock (SyncLock) {
            return [.. RemoveSubscriptionsForSubscriberInternal(subscriber)];
        }
    }

    public List<SubscriptionResult> RemoveSubscriptionsForAsset (string asset) {
        _logger.Debug()?.Invoke(asset ?? "");
        lock (SyncLock) {
            return [.. RemoveSubscriptionsForAssetInternal(asset)];
        }
    }

    public List<SubscriptionResult> RemoveSubscriptionsForSubscriberAsset (string subscriber, string asset) {
        _logger.Debug()?.Invoke(subscriber + " | " + asset);
        lock (SyncLock) {
            return [.. RemoveSubscriptionsForSubscriberAssetInternal(subscriber, asset)];
        }
    }

    public List<SubscriptionResult> RemoveSubscriptions () {
        _logger.Debug()?.Invoke("");
        lock (SyncLock) {
            return [.. RemoveSubscriptionsInternal()];
        }
    }

    /// <summary>
    /// Re-reads the subscriber's list on each pass instead of using foreach, because Remove shrinks
    /// that list. The loop ends once removing the last subscription deletes the list.
    /// </summary>
    private IEnumerable<SubscriptionResult> RemoveSubscriptionsForSubscriberInternal (string subscriber) {
        while (true) {
            if (!TryGetRelations(subscriber, out var relations)) {
                yield break;
            }
            if (relations == null || relations.Count == 0) {
                yield break;
            }
            var relation = (Subscription)relations[^1];
            yield return Remove(relation.Subscriber, relation.Asset, relation.Path, relation.Format);
        }
    }

    /// <summary>
    /// Takes the asset's last triple, then that triple's last subscription, and removes it. When
    /// the final subscription of a triple goes, Remove drops the triple from the asset list. The
    /// loop stops once the asset list is gone, or early if a triple has no subscription list.
    /// </summary>
    private IEnumerable<SubscriptionResult> RemoveSubscriptionsForAssetInternal (string asset) {
        while (true) {
            if (!TryGetRelations(asset, out var relations)) {
                yield break;
            }
            if (relations == null || relations.Count == 0) {
                yield break;
            }
            var relation = (AssetPathFormat)relations[^1];
            if (!TryGetRelations(relation.Key, out var subscriptions)) {
                yield break;
            }
            if (subscriptions == null || subscriptions.Count == 0) {
                yield break;
            }
            var subscription = (Subscription)subscriptions[^1];
            yield return Remove(subscription.Subscriber, subscription.Asset, subscription.Path, subscription.Format);
        }
    }

    /// <summary>
    /// Removes, one at a time, the first of the subscriber's subscriptions whose Asset matches. It
    /// stops when none match or the subscriber has no subscriptions left.
    /// </summary>
    private IEnumerable<SubscriptionResult> RemoveSubscriptionsForSubscriberAssetInternal (string subscriber, string asset) {
        while (true) {
            if (!TryGetRelations(subscriber, out var relations)) {
                yield break;
            }
            if (relations == null || relations.Count == 0) {
                yield break;
            }
            var relation = relations.Cast<Subscription>().FirstOrDefault(elem => elem.Asset == asset);
            if (relation == default(Subscription)) {
                yield break;
            }
            yield return Remove(relation.Subscriber, relation.Asset, relation.Path, relation.Format);
        }
    }

    /// <summary>
    /// Picks any remaining Subscription entity until none are left. Triple entities disappear as
    /// their last subscription is removed.
    /// </summary>
    private IEnumerable<SubscriptionResult> RemoveSubscriptionsInternal () {
        while (true) {
            var relation = _entities.Values.OfType<Subscription>().FirstOrDefault();
            if (relation == default(Subscription)) {
                yield break;
            }
            yield return Remove(relation.Subscriber, relation.Asset, relation.Path, relation.Format);
        }
    }

#endregion

}
