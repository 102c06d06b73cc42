/*
 * Combines the values of several source parameters, listed in the "data1" setting as asset/path
 * entries, into one value per format, and publishes it as the virtual parameter "$" at Path using
 * the "inputRule" (maximum, minimum, average or majority). InitializeDependencies and
 * InitializeData must run before any subscription, because the subscription cache and the
 * subscribe provider are dereferenced without null checks. The first subscriber of a format
 * subscribes to every source. The source callbacks store each latest value per asset, path and
 * format, then PublishFormat recomputes the combined value and pushes it to the cache. All mutable
 * state is guarded by _syncLock, including the source callbacks.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <summary>
/// Action Group Rule Aggregate
/// </summary>
public class ActionGroupRuleAggregate : IActionGroupRule, ISupportSetParameters, ISupportSubscribeParameters
{
    private readonly ILogger _logger;

    /// <summary>
    /// Resolved in InitializeDependencies and used to subscribe to and unsubscribe from the source
    /// parameters. It is null until then and again after UninitializeDependencies.
    /// </summary>
    private ISupportSubscribeParameters? _supportSubscribeParameters = null;
    /// <summary>
    /// Holds the subscribers of the virtual "$" parameter and the last published value and
    /// attributes, so later subscribers can be replayed from it.
    /// </summary>
    private SubscriptionCache? _subscriptionCache = null;

    /// <summary>
    /// The lock is reentrant, so a source that publishes synchronously while being subscribed can
    /// call back into PublishAsset from inside SubscribeParameterNonPoll on the same thread.
    /// </summary>
    private readonly object _syncLock = new();
    /// <summary>
    /// Every id this instance subscribes under starts with "^.", and every public subscribe,
    /// unsubscribe and remove method here ignores subscribers starting with "^.", so this class
    /// does not act on requests made under such ids.
    /// </summary>
    private readonly string _id = "^." + Guid.NewGuid().ToString();

    /// <summary>
    /// Source parameters in configuration order, which is also the order their values enter the
    /// aggregation.
    /// </summary>
    private List<SubscriptionCacheTypes.AssetPath> _assetPath = [];
    /// <summary>
    /// Latest value of each source, keyed "asset|path|format". A missing key means the source has
    /// no value yet or has reported Disconnected, so it is left out of the aggregate.
    /// </summary>
    private Dictionary<string, JsonElement> _assetPathFormatValue = [];
    /// <summary>
    /// The subscriber id each format's sources were subscribed under, so the last subscriber of
    /// that format releases them under the same id.
    /// </summary>
    private Dictionary<string, string> _formatSubscriber = [];

    /// <summary>
    /// Action Group Rule Aggregate
    /// </summary>
    public ActionGroupRuleAggregate(ILoggerFactory? loggerFactory)
    {
        _logger = loggerFactory?.CreateLogger<ActionGroupRuleAggregate>()!;

        _logger.Debug()?.Invoke("");
    }

    /// <summary>
    /// Gets Path
    /// </summary>
    public string Path { get; private set; }

    /// <summary>
    /// Gets Rule
    /// </summary>
    public string Rule { get; private set; }

    /// <summary>
    /// Initialize Dependencies
    /// </summary>
    public void InitializeDependencies(IServiceProvider? serviceProvider)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke(_id ?? "");

            // GetService returns null when nothing is registered, which would later fail at the
            // null-forgiving dereferences.
            _supportSubscribeParameters = serviceProvider?.GetService<ISupportSubscribeParameters>();
            _subscriptionCache = serviceProvider?.GetService<SubscriptionCache>();
        }
    }

    /// <summary>
    /// Uninitialize Dependencies
    /// </summary>
    public void UninitializeDependencies()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke(_id ?? "");

            _supportSubscribeParameters = null;
            _subscriptionCache = null;
        }
    }

    /// <summary>
    /// Initialize Data
    /// </summary>
    public void InitializeData(JsonElement jsonActionGroup)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke(_id + " jsonActionGroup = " + jsonActionGroup.ToSingleLine());

            Path = jsonActionGroup.GetMandatoryPropertyStringNonEmpty("path");
            Rule = jsonActionGroup.GetMandatoryPropertyStringNonEmpty("inputRule");

            // Entries are separated by "|", trimmed, and empty entries are dropped.
            var inputParameters = jsonActionGroup.GetMandatoryPropertyStringNonEmpty("data1");
            foreach (var inputParameter in inputParameters.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only the first '/' splits asset from path. An entry with no '/' (index -1) or
                // starting with '/' (index 0) is skipped.
                var firstSeparatorIndex = inputParameter.IndexOf('/', StringComparison.OrdinalIgnoreCase);
                if (firstSeparatorIndex > 0)
                {
                    var asset = inputParameter[..firstSeparatorIndex];
                    // Takes everything from the separator on, so the path keeps its leading slash.
                    // For "PLC1/temp/a", the length is 11 and the index 4, so the last 7
                    // characters, "/temp/a", become the path and "PLC1" the asset.
                    var path = inputParameter[^(inputParameter.Length - firstSeparatorIndex)..];
                    _assetPath.Add(new SubscriptionCacheTypes.AssetPath(asset + "|" + path, asset, path));
                }
            }
        }

        // Runs outside the lock, so it may log values another thread is changing.
        _logger.Debug()?.Invoke($"{_id} | {Path} | {Rule} | _assetPath = {string.Join(", ", _assetPath.Select(elem => elem.Key))}");
    }

    /// <summary>
    /// Uninitialize Data
    /// </summary>
    public void UninitializeData()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"{_id} | {Path} | {Rule} | _assetPath = {string.Join(", ", _assetPath.Select(elem => elem.Key))}");

            Path = null!;
            Rule = null!;

            _assetPath.Clear();
        }
    }

    #region ISupportSetParameters

    /// <summary>
    /// Returns true to indicate parameter handled synchronously, or false to indicate reference subscription.
    /// </summary>
    public bool SetParameter(string asset, ParameterInfo parameter)
    {
        _logger.Debug()?.Invoke($"{_id} | {Path} parameter = {parameter}");

        // Always returns false, whatever the asset or parameter.
        return false;
    }

    #endregion

    #region ISupportSubscribeParameters

    /// <summary>
    /// Remove Subscriber
    /// </summary>
    public List<SubscriptionCacheTypes.SubscriptionResult> RemoveSubscriberNonPoll(string subscriber)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"{_id} | {Path} | {subscriber}");

            // Subscribers starting with "^." never have cache entries under this instance, so
            // there is nothing to remove.
            if (subscriber.StartsWith("^.", StringComparison.Ordinal))
                return [];

            // The caller's name is prefixed with this instance's id, matching the id used when it
            // subscribed.
            var id = _id + "|" + subscriber;

            // Removes every format this subscriber held on the virtual parameter in one call, and
            // returns one result per removed subscription.
            var result = _subscriptionCache!.RemoveSubscriptionsForSubscriber(id);

            _logger.Debug()?.Invoke($"{_id} | {Path} subscriber = {id} result = {result.Count} : {string.Join(", ", result)}");

            foreach (var elem in result)
            {
                if (elem.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset &&
                    string.Equals(elem.Subscription.Asset, "$", StringComparison.Ordinal) &&
                    string.Equals(elem.Subscription.Path, Path, StringComparison.OrdinalIgnoreCase))
                {
                    // SubscriberAndAsset on the virtual "$" path means the last subscriber of this
                    // format left, so the cached source values of this format are dropped, and its
                    // next subscription starts from empty. Other formats keep theirs.
                    foreach (var assetPath in _assetPath)
                        _assetPathFormatValue.Remove(assetPath.Asset + "|" + assetPath.Path + "|" + elem.Subscription.Format);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// RemoveSubscriberPoll
    /// </summary>
    public List<SubscriptionCacheTypes.SubscriptionResultPoll> RemoveSubscriberPoll(string subscriber)
    {
        _logger.Debug()?.Invoke($"{_id} | {Path} | {subscriber}");

        return [];
    }

    /// <summary>
    /// SubscribeParameterNonPoll
    /// </summary>
    public List<SubscriptionCacheTypes.SubscriptionResult>? SubscribeParameterNonPoll(string subscriber, string asset, string path,
        string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"{_id} | {Path} | {subscriber} | {asset} | {path} | {format}");

            // A null return tells the caller this object does not handle the request: only the
            // virtual asset "$" at this Path (case-insensitive) is served.
            if (subscriber.StartsWith("^.", StringComparison.Ordinal))
                return null;
            if (!string.Equals(asset, "$", StringComparison.Ordinal))
                return null;
            if (!string.Equals(path, Path, StringComparison.OrdinalIgnoreCase))
                return null;

            var id = _id + "|" + subscriber;

            // The Result of this call tells which case applies. Subscriber means the format
            // already had subscribers and its sources are already subscribed. SubscriberAndAsset
            // means this is the format's first subscriber.
            var accessResult = _subscriptionCache!.Add(id, "$", Path, format, publishNotify, attributeNotify);

            _logger.Debug()?.Invoke($"{_id} | {Path} subscriber = {id} format = {format} result = {accessResult.Result}");

            List<SubscriptionCacheTypes.SubscriptionResult> results = [accessResult];

            if (accessResult.Result == SubscriptionCacheTypes.Result.Subscriber)
            {
                // The sources are already subscribed and will not report again just for this
                // newcomer, so the cached Disconnected state and value are replayed to it straight
                // away.
                _subscriptionCache.PublishAttributeFromCache(accessResult.Subscription, "Disconnected");
                _subscriptionCache?.PublishFromCache(accessResult.Subscription);
            }
            else if (accessResult.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset)
            {
                // Remembers the id the sources are subscribed under, because
                // UnsubscribeParameterNonPoll must release them with the same id even if a
                // different subscriber leaves last.
                _formatSubscriber[format] = id;
                foreach (var elem in _assetPath)
                {
                    var key = elem.Asset + "|" + elem.Path + "|" + format;
                    // Clears any stale value first, so a value the source sends during the
                    // subscribe call differs from the stored one and is published.
                    _assetPathFormatValue.Remove(key);

                    // The callbacks capture this source and format, so each source value is stored
                    // under its own key before the combined value is recomputed.
                    var assetResult = _supportSubscribeParameters!.SubscribeParameterNonPoll(
                        id, elem.Asset, elem.Path, format,
                        value => PublishAsset(elem.Asset, elem.Path, format, value),
                        (attribute, value) => PublishAssetAttribute(elem.Asset, elem.Path, format, attribute, value));
                    _logger.Debug()?.Invoke($"{_id} | {Path} subscriber = {id} asset = {elem.Asset} path = {elem.Path} format = {format} assetResult = {assetResult?.Count} : {string.Join(", ", assetResult ?? [])}");
                    // A null result means the provider did not handle that source; its value never
                    // arrives, and the aggregate is built from the others.
                    if (assetResult is not null)
                        results.AddRange(assetResult);
                }
            }

            return results;
        }
    }

    /// <summary>
    /// UnsubscribeParameterNonPoll
    /// </summary>
    public List<SubscriptionCacheTypes.SubscriptionResult>? UnsubscribeParameterNonPoll(string subscriber, string asset, string path, string format)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"{_id} | {Path} | {subscriber} | {asset} | {path} | {format}");

            if (subscriber.StartsWith("^.", StringComparison.Ordinal))
                return null;
            if (!string.Equals(asset, "$", StringComparison.Ordinal))
                return null;
            if (!string.Equals(path, Path, StringComparison.OrdinalIgnoreCase))
                return null;

            var id = _id + "|" + subscriber;

            var accessResult = _subscriptionCache!.Remove(id, "$", Path, format);

            _logger.Debug()?.Invoke($"{_id} | {Path} subscriber = {id} format = {format} result = {accessResult.Result}");

            List<SubscriptionCacheTypes.SubscriptionResult> results = [accessResult];

            // Source subscriptions are released only when the last subscriber for this format has
            // gone.
            // They are released under the id they were subscribed with, which is the first
            // subscriber's, not necessarily this one's.
            if (accessResult.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset)
            {
                // Falls back to the current id if no subscribing id was recorded for this format.
                var sourceSubscriber = _formatSubscriber.Remove(format, out var subscribedId) ? subscribedId : id;
                foreach (var elem in _assetPath)
                {
                    var assetResult = _supportSubscribeParameters!.UnsubscribeParameterNonPoll(sourceSubscriber, elem.Asset, elem.Path, format);

                    var key = elem.Asset + "|" + elem.Path + "|" + format;
                    // Forgets the source's value so a later first subscriber starts from empty.
                    _assetPathFormatValue.Remove(key);

                    _logger.Debug()?.Invoke($"{_id} | {Path} subscriber = {id} asset = {elem.Asset} path = {elem.Path} format = {format} assetResult = {assetResult?.Count} : {string.Join(", ", assetResult ?? [])}");
                    if (assetResult is not null)
                        results.AddRange(assetResult);
                }
            }

            return results;
        }
    }

    /// <summary>
    /// SubscribeParameterPoll
    /// </summary>
    public List<SubscriptionCacheTypes.SubscriptionResultPoll>? SubscribeParameterPoll(string subscriber, string asset, string path, string format,
            Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
    {
        _logger.Debug()?.Invoke($"{_id} | {Path} | {subscriber} | {asset} | {path} | {format}");

        // Polling is not supported: null tells the caller the request is not handled here.
        return null;
    }

    /// <summary>
    /// UnsubscribeParameterPoll
    /// </summary>
    public List<SubscriptionCacheTypes.SubscriptionResultPoll>? UnsubscribeParameterPoll(string subscriber, string asset, string path, string format)
    {
        _logger.Debug()?.Invoke($"{_id} | {Path} | {subscriber} | {asset} | {path} | {format}");

        return null;
    }

    #endregion

    #region Private methods

    private void PublishAsset(string asset, string path, string format, JsonElement value)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"{_id} | {Path} | {asset} | {path} | {format}");

            // An Undefined value carries nothing to aggregate, so it is ignored.
            if (value.ValueKind == JsonValueKind.Undefined)
                return;

            var key = asset + "|" + path + "|" + format;
            // An unchanged value is not published again, which keeps repeated source notifications
            // from producing duplicate publications.
            if (_assetPathFormatValue.TryGetValue(key, out JsonElement stored) && JsonElement.DeepEquals(stored, value))
                return;

            _assetPathFormatValue[key] = value;

            PublishFormat(format);
            return;
        }
    }

    private void PublishAssetAttribute(string asset, string path, string format, string attribute, JsonElement value)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"{_id} | {Path} | {asset} | {path} | {format} | {attribute} | {value}");

            // Only the Disconnected attribute matters here. Other attributes of the sources are
            // not forwarded.
            if (!string.Equals(attribute, "Disconnected", StringComparison.Ordinal))
                return;

            // A disconnected source is dropped from the aggregate and the rest are recombined.
            // Disconnected false changes nothing until the source sends a value through
            // PublishAsset.
            if (value.ValueKind == JsonValueKind.True)
            {
                var key = asset + "|" + path + "|" + format;
                _assetPathFormatValue.Remove(key);

                PublishFormat(format);
                return;
            }
        }
    }

    /// <summary>
    /// Callers hold _syncLock. The kind of the first stored value picks the branch, and rule names
    /// match case-sensitively. For numbers 3, 5, 5, maximum gives 5, minimum 3, average about 4.33,
    /// and majority 5.
    /// </summary>
    private void PublishFormat(string format)
    {
        _logger.Debug()?.Invoke($"{_id} | {Path} | {format}");

        List<JsonElement> list = [];
        foreach (var elem in _assetPath)
        {
            var key = elem.Asset + "|" + elem.Path + "|" + format;
            if (_assetPathFormatValue.TryGetValue(key, out JsonElement value))
                list.Add(value);
        }

        // With no stored values the default JsonElement is Undefined, no branch matches, and
        // Disconnected true is published.
        var first = (list.Count > 0) ? list.First() : new JsonElement();
        var result = new JsonElement();
        // For majority, ties go to the value met first, because GroupBy keeps first-appearance
        // order and MaxBy returns the first group with the highest count. For 1, 2 the result is
        // 1.
        if (first.ValueKind == JsonValueKind.Number)
        {
            if (Rule.Equals("maximum", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Max((elem) => elem.GetDouble()));
            else if (Rule.Equals("minimum", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Min((elem) => elem.GetDouble()));
            else if (Rule.Equals("average", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Average((elem) => elem.GetDouble()));
            else if (Rule.Equals("majority", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Select(elem => elem.GetDouble()).GroupBy(elem => elem).MaxBy(group => group.Count()).Key);
        }
        else if (first.ValueKind == JsonValueKind.String)
        {
            // Strings use the default string comparer. No average exists for strings, so that rule
            // leaves the result Undefined.
            if (Rule.Equals("maximum", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Max((elem) => elem.GetString() ?? string.Empty));
            else if (Rule.Equals("minimum", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Min((elem) => elem.GetString() ?? string.Empty));
            else if (Rule.Equals("majority", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Select(elem => elem.GetString() ?? string.Empty).GroupBy(elem => elem).MaxBy(group => group.Count()).Key);
        }
        else if (first.ValueKind == JsonValueKind.True || first.ValueKind == JsonValueKind.False)
        {
            // false orders before true, so maximum is true if any source is true, and minimum is
            // true only if all sources are true. Average leaves the result Undefined.
            if (Rule.Equals("maximum", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Max((elem) => elem.GetBoolean()));
            else if (Rule.Equals("minimum", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Min((elem) => elem.GetBoolean()));
            else if (Rule.Equals("majority", StringComparison.Ordinal))
                result = JsonSerializer.SerializeToElement(list.Select(elem => elem.GetBoolean()).GroupBy(elem => elem).MaxBy(group => group.Count()).Key);
        }

        // An Undefined result (no values, or a rule that does not fit the value kind) marks the
        // virtual parameter disconnected and publishes no value.
        if (result.ValueKind == JsonValueKind.Undefined)
        {
            _logger.Debug()?.Invoke($"{_id} | {Path} | {format} | Undefined");
            _subscriptionCache?.PublishAttribute("$", Path, format, "Disconnected", JsonExtensions.True);
        }
        else
        {
            _logger.Debug()?.Invoke($"{_id} | {Path} | {format} | {result}");
            // The connected state is published before the value, so subscribers see Disconnected
            // false first.
            _subscriptionCache?.PublishAttribute("$", Path, format, "Disconnected", JsonExtensions.False);
            _subscriptionCache?.Publish("$", Path, format, result);
        }
    }

    #endregion
}
