/*
 * Layers "polls" over a SubscriptionCache. Each asset and format pair gets an AssetFormatPaths
 * entity listing its subscribed paths, and a Poll entity keyed by a fresh GUID. Add and Remove
 * update the inner cache first. They change the path list and swap the poll only when the inner
 * cache reports SubscriberAndAsset, and they return the new poll plus the retired poll's key.
 * SetSubscribed fixes an ordering of paths on a poll, which Publish then uses to hand out a JSON
 * array by position. The bulk removal methods call Remove repeatedly while holding the shared
 * lock.
 */
using static FENVINIX.Foundation.SubscriptionCacheTypes;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace FENVINIX.Foundation;

public class SubscriptionCachePoll
{
    protected readonly ILogger? _logger;

    protected readonly SubscriptionCache _subscriptionCache;

    /// <summary>
    /// Holds both directions of each live pairing, Poll to AssetFormatPaths and AssetFormatPaths to
    /// Poll, so one live poll accounts for two entries and PollCount reports twice the number of
    /// polls.
    /// </summary>
    protected readonly ConcurrentDictionary<EntityBase, EntityBase> _polls = new();

    public SubscriptionCachePoll(ILoggerFactory? loggerFactory)
    {
       _logger = loggerFactory?.CreateLogger<SubscriptionCachePoll>();
        _logger.Debug()?.Invoke("");
        _subscriptionCache = new SubscriptionCache(loggerFactory);
    }

    /// <summary>
    /// Exposes the inner cache's lock, so Add, Remove and the bulk removals serialize on the same
    /// object as the cache itself.
    /// </summary>
    public object SyncLock => _subscriptionCache.SyncLock;

    public SubscriptionResultPoll Add(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
    {
        lock (SyncLock)
        {
            _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

            // Entity key for the asset and format pair; asset "pump1" with format "json" gives
            // "pump1|json".
            string assetFormat = asset + '|' + format;

            SubscriptionResult result = _subscriptionCache.Add(subscriber, asset, path, format, publishNotify, attributeNotify);
            // Any other outcome leaves the polls untouched and returns no poll and no old key.
            if (result.Result != Result.SubscriberAndAsset)
            {
                return new SubscriptionResultPoll(result.Subscription, result.Result, null, null);
            }

            // The first path for this asset and format creates the AssetFormatPaths entity. It is
            // related to the asset so that GetPolls and RemoveSubscriptionsForAsset can reach it
            // through the asset's relations.
            if (!TryGetEntity(assetFormat, out EntityBase? entity))
            {
                entity = new AssetFormatPaths(assetFormat, asset, format);
                _subscriptionCache.AddEntity(assetFormat, entity);
                _subscriptionCache.AddRelation(asset, entity);
            }

            AssetFormatPaths assetFormatPaths = (AssetFormatPaths)entity;
            // Paths gets its own lock because Publish-side code, SetSubscribed and
            // PublishAttribute read it while holding this lock.
            lock (assetFormatPaths.Paths)
            {
                assetFormatPaths.Paths.Add(result.Subscription.AssetPathFormat);
            }

            // Any change to the path set retires the current poll. Both of its map entries and its
            // entity are removed, so a poll key always describes one fixed set of paths.
            if (_polls.TryRemove(assetFormatPaths, out EntityBase? oldPoll))
            {
                _subscriptionCache.RemoveEntity(oldPoll.Key, out _);
                _polls.TryRemove(oldPoll, out _);
            }

            Poll newPoll = new Poll(Guid.NewGuid().ToString(), assetFormatPaths);
            _subscriptionCache.AddEntity(newPoll.Key, newPoll);
            _polls.TryAdd(newPoll, assetFormatPaths);
            _polls.TryAdd(assetFormatPaths, newPoll);

            // oldPoll is null when this was the first path, so no old key is returned.
            return new SubscriptionResultPoll(result.Subscription, result.Result, newPoll, oldPoll?.Key);
        }
    }

    public SubscriptionResultPoll Remove(string subscriber, string asset, string path, string format)
    {
        lock (SyncLock)
        {
            _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

            string assetFormat = asset + '|' + format;

            SubscriptionResult result = _subscriptionCache.Remove(subscriber, asset, path, format);
            if (result.Result != Result.SubscriberAndAsset)
            {
                return new SubscriptionResultPoll(result.Subscription, result.Result, null, null);
            }

            // The inner cache reported an asset-level change but no AssetFormatPaths exists, so
            // the result is downgraded to Unknown with no poll.
            if (!TryGetEntity(assetFormat, out EntityBase? entity))
            {
                _logger.Warning()?.Invoke($"unexpected >> {subscriber} | {asset} | {path} | {format}");
                return new SubscriptionResultPoll(result.Subscription, Result.Unknown, null, null);
            }

            AssetFormatPaths assetFormatPaths = (AssetFormatPaths)entity;
            lock (assetFormatPaths.Paths)
            {
                assetFormatPaths.Paths.Remove(result.Subscription.AssetPathFormat);
            }

            if (_polls.TryRemove(assetFormatPaths, out EntityBase? oldPoll))
            {
                _subscriptionCache.RemoveEntity(oldPoll.Key, out _);
                _polls.TryRemove(oldPoll, out _);
            }

            // Once the last path is gone, the asset and format entity and its asset relation are
            // dropped. No replacement poll is made, and only the retired key is returned.
            if (assetFormatPaths.Paths.Count == 0)
            {
                _subscriptionCache.RemoveEntity(assetFormat, out _);
                _subscriptionCache.RemoveRelation(asset, assetFormatPaths);
                return new SubscriptionResultPoll(result.Subscription, Result.SubscriberAndAsset, null, oldPoll!.Key);
            }

            Poll newPoll = new Poll(Guid.NewGuid().ToString(), assetFormatPaths);
            _subscriptionCache.AddEntity(newPoll.Key, newPoll);
            _polls.TryAdd(newPoll, assetFormatPaths);
            _polls.TryAdd(assetFormatPaths, newPoll);

            return new SubscriptionResultPoll(result.Subscription, Result.SubscriberAndAsset, newPoll, oldPoll!.Key);
        }
    }

    /* Entities */
    public int EntityCount => _subscriptionCache.EntityCount;

    public bool HasEntity(string key) => _subscriptionCache.HasEntity(key);

    public bool TryGetEntity(string key, [MaybeNullWhen(false)] out EntityBase entity) => _subscriptionCache.TryGetEntity(key, out entity);

    /* Relations */
    public int RelationCount => _subscriptionCache.RelationCount;

    public bool HasRelation(string key) => _subscriptionCache.HasRelation(key);

    public bool TryGetRelations(string key, [MaybeNullWhen(false)] out List<EntityBase> relations) => _subscriptionCache.TryGetRelations(key, out relations);

    public IEnumerable<string> GetAssetsNoLock() => _subscriptionCache.GetAssetsNoLock();

    /// <summary>
    /// Only the poll map is consulted, so entities and relations in the inner cache do not affect
    /// the answer.
    /// </summary>
    public bool IsEmpty()
    {
        return _polls.Count == 0;
    }

    /* Polls */
    public int PollCount => _polls.Count;

    /// <summary>
    /// Returns null both for an unknown key and for a key naming a non-Poll entity, such as an
    /// "asset|format" key.
    /// </summary>
    public Poll? GetPoll(string poll)
    {
        if (!TryGetEntity(poll, out EntityBase? entity)) return null;
        return entity as Poll;
    }

    public Poll? GetPoll(string asset, string format)
    {
        _logger.Debug()?.Invoke(asset + " | " + format);

        string assetFormat = asset + '|' + format;

        if (!TryGetEntity(assetFormat, out EntityBase? entity)) return null;

        // Resolves through the AssetFormatPaths-to-Poll direction of _polls.
        return _polls.TryGetValue(entity, out EntityBase? poll) ? poll as Poll : null;
    }

    public IEnumerable<Poll> GetPolls(string asset)
    {
        _logger.Debug()?.Invoke(asset ?? "");

        // An iterator: the relations are read only when the caller enumerates, and without taking
        // SyncLock.
        if (!TryGetRelations(asset!, out List<EntityBase>? polls)) yield break;
        if (polls == null) yield break;
        if (polls.Count == 0) yield break;
        // An asset's relations can hold other entity kinds; only AssetFormatPaths entries lead to
        // polls.
        foreach (AssetFormatPaths assetFormatPaths in polls.OfType<AssetFormatPaths>())
        {
            if (_polls.TryGetValue(assetFormatPaths, out EntityBase? poll)) yield return (Poll)poll;
        }
    }

    /// <summary>
    /// Builds the ordered list that Publish indexes. An empty paths array copies every current path
    /// in stored order. Otherwise each requested path maps to its first match, or to null when none
    /// matches, which keeps the positions aligned. For example, ["a","x","b"] with x unknown gives
    /// [A, null, B].
    /// </summary>
    public Poll? SetSubscribed(string poll, string[] paths)
    {
        _logger.Debug()?.Invoke(poll + " values = [" + string.Join(", ", paths) + "]");

        lock (SyncLock)
        {
            if (!TryGetEntity(poll, out EntityBase? entity) || entity == null) return null;
            Poll pollObj = (Poll)entity;
            // Paths is locked before SubscribedPaths here, the same order used by code that takes
            // both.
            lock (pollObj.AssetFormatPaths.Paths)
            {
                lock (pollObj.SubscribedPaths)
                {
                    pollObj.SubscribedPaths.Clear();
                    if (paths.Length == 0)
                    {
                        foreach (AssetPathFormat elem in pollObj.AssetFormatPaths.Paths)
                        {
                            pollObj.SubscribedPaths.Add(elem);
                        }
                    }
                    else
                    {
                        foreach (string path in paths)
                        {
                            pollObj.SubscribedPaths.Add(pollObj.AssetFormatPaths.Paths.FirstOrDefault(elem => elem.Path == path));
                        }
                    }
                }
            }

            return pollObj;
        }
    }

    /// <summary>
    /// After clearing, Publish delivers nothing for this poll until SetSubscribed is called again.
    /// </summary>
    public Poll? ResetSubscribed(string poll)
    {
        _logger.Debug()?.Invoke(poll ?? "");

        lock (SyncLock)
        {
            if (!TryGetEntity(poll!, out EntityBase? entity) || entity == null) return null;
            Poll pollObj = (Poll)entity;
            lock (pollObj.SubscribedPaths)
            {
                pollObj.SubscribedPaths.Clear();
            }

            return pollObj;
        }
    }

    /* Events */
    public bool? CanReleasePage(string subscriber, string prefix)
    {
        return _subscriptionCache.CanReleasePage(subscriber, prefix);
    }

    public List<SubscriptionResultPoll> RemoveSubscriptionsForSubscriber(string subscriber)
    {
        _logger.Debug()?.Invoke(subscriber ?? "");

        lock (SyncLock)
        {
            // The spread runs the lazy removal loop to completion inside the lock; returning the
            // iterator itself would run the removals after the lock was released.
            return [.. DoRemoveSubscriptionsForSubscriber(subscriber!)];
        }
    }

    private IEnumerable<SubscriptionResultPoll> DoRemoveSubscriptionsForSubscriber(string subscriber)
    {
        while (true)
        {
            // Relations are re-read on each pass because Remove shrinks the list. The last
            // subscription is removed each time, and the loop stops once the subscriber has no
            // relations left.
            if (!_subscriptionCache.TryGetRelations(subscriber, out List<EntityBase>? relations)) break;
            if (relations == null) break;
            if (relations.Count == 0) break;

            // Assumes every relation of a subscriber key is a Subscription.
            Subscription s = (Subscription)relations[relations.Count - 1];
            yield return Remove(s.Subscriber, s.Asset, s.Path, s.Format);
        }
    }

    public List<SubscriptionResultPoll> RemoveSubscriptionsForAsset(string asset)
    {
        _logger.Debug()?.Invoke(asset ?? "");

        lock (SyncLock)
        {
            return [.. DoRemoveSubscriptionsForAsset(asset!)];
        }
    }

    private IEnumerable<SubscriptionResultPoll> DoRemoveSubscriptionsForAsset(string asset)
    {
        while (true)
        {
            if (!TryGetRelations(asset, out List<EntityBase>? relations)) break;
            if (relations == null) break;
            if (relations.Count == 0) break;

            // An asset's relations mix AssetFormatPaths and AssetPathFormat entries. Each pass
            // takes the first path entry and removes the last subscription attached to it.
            AssetPathFormat? path = relations.OfType<AssetPathFormat>().FirstOrDefault();
            if (path == null) break;

            if (!TryGetRelations(path.Key, out List<EntityBase>? subscriptions)) break;
            if (subscriptions == null) break;
            if (subscriptions.Count == 0) break;

            Subscription s = (Subscription)subscriptions[subscriptions.Count - 1];
            yield return Remove(s.Subscriber, s.Asset, s.Path, s.Format);
        }
    }

    public List<SubscriptionResultPoll> RemoveSubscriptionsForSubscriberAsset(string subscriber, string asset)
    {
        _logger.Debug()?.Invoke(subscriber + " | " + asset);

        lock (SyncLock)
        {
            return [.. DoRemoveSubscriptionsForSubscriberAsset(subscriber, asset)];
        }
    }

    private IEnumerable<SubscriptionResultPoll> DoRemoveSubscriptionsForSubscriberAsset(string subscriber, string asset)
    {
        while (true)
        {
            if (!TryGetRelations(subscriber, out List<EntityBase>? subscriptions)) break;
            if (subscriptions == null) break;
            if (subscriptions.Count == 0) break;

            // Picks the subscriber's first subscription on this asset. The loop ends when none
            // remains, leaving that subscriber's subscriptions on other assets in place.
            Subscription? s = subscriptions.Cast<Subscription>().FirstOrDefault(elem => elem.Asset == asset);
            if (s == null) break;

            yield return Remove(s.Subscriber, s.Asset, s.Path, s.Format);
        }
    }

    /* Publish */
    public void Publish(string poll, JsonElement values)
    {
        _logger.Debug()?.Invoke($"{poll} values = {values}");

        // A value that is not an array, or an empty array, is ignored, which also guarantees index
        // 0 is valid below.
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() == 0)
        {
            _logger.Debug()?.Invoke($"No Values : {poll} values = {values}");
            return;
        }

        if (!TryGetEntity(poll, out EntityBase? entity))
        {
            _logger.Debug()?.Invoke($"No Entity : {poll} values = {values}");
            return;
        }

        if (entity == null)
        {
            _logger.Debug()?.Invoke($"Null Poll : {poll} values = {values}");
            return;
        }

        Poll pollObj = (Poll)entity;
        // Takes only the poll's SubscribedPaths lock, not SyncLock.
        lock (pollObj.SubscribedPaths)
        {
            _logger.Debug()?.Invoke($"Publishing : {poll} values = {values} SubscribedPaths.Count = {pollObj.SubscribedPaths.Count}");

            // Value i goes to the i-th subscribed path, and the loop stops at whichever runs out
            // first. With [A, null, B] and values [1,2,3], A gets 1, 2 is consumed by the null
            // slot, and B gets 3. With only [1,2], B gets nothing.
            int index = 0;
            foreach (AssetPathFormat apf in pollObj.SubscribedPaths)
            {
                JsonElement value = values[index];
                if (apf != null) _subscriptionCache.PublishByKey(apf.Key, value);
                if (++index >= values.GetArrayLength()) break;
            }
        }
    }

    /* Publish Subscription Cache */
    public void PublishFromCache(Subscription subscription)
    {
        _subscriptionCache.PublishFromCache(subscription);
    }

    /* Attributes */
    public void PublishAttribute(string asset, string path, string format, string attribute, JsonElement value)
    {
        _subscriptionCache.PublishAttribute(asset, path, format, attribute, value);
    }

    /* Attributes Self Poll */
    public void PublishAttribute(string poll, string attribute, JsonElement value)
    {
        _logger.Debug()?.Invoke($"{poll} | {attribute} | {value}");

        if (!TryGetEntity(poll, out EntityBase? entity))
        {
            _logger.Debug()?.Invoke($"No Poll : {poll} | {attribute} | {value}");
            return;
        }

        if (entity == null)
        {
            _logger.Debug()?.Invoke($"Null Poll : {poll} | {attribute} | {value}");
            return;
        }

        Poll pollObj = (Poll)entity;
        // Holding the Paths lock keeps Add and Remove from changing the set during iteration.
        lock (pollObj.AssetFormatPaths.Paths)
        {
            _logger.Debug()?.Invoke($"Publishing : {poll} | {attribute} | {value} Paths.Count = {pollObj.AssetFormatPaths.Paths.Count}");

            foreach (AssetPathFormat apf in pollObj.AssetFormatPaths.Paths)
            {
                _subscriptionCache.PublishAttributeByKey(apf.Key, attribute, value);
            }
        }
    }

    /* Attributes by KeyPath */
    public void PublishAttributeByKey(string keyAssetPathFormat, string attribute, JsonElement value)
    {
        // Forwards directly to the inner cache using a single AssetPathFormat key.
        _subscriptionCache.PublishAttributeByKey(keyAssetPathFormat, attribute, value);
    }

    /* Attributes from Subscription Cache */
    public void PublishAttributeFromCache(Subscription subscription, string attribute)
    {
        _subscriptionCache.PublishAttributeFromCache(subscription, attribute);
    }
}
