using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <summary>
/// Support subscribing to parameters for remote assets with subscription cache.
/// </summary>
public class SupportSubscribeParametersOnSubscriptionCache : ISupportSubscribeParameters
{
  #region Variables

  /// <summary>
  /// Provides the logger instance for this class.
  /// </summary>
  private ILogger? _logger;

  /// <summary>
  /// Provides the subscription cache instance. Set via initialize dependencies. Cleared via uninitialize dependencies.
  /// </summary>
  private SubscriptionCache? _subscriptionCache;

  /// <summary>
  /// Provides the subscription cache poll instance. Set via initialize dependencies. Cleared via uninitialize dependencies.
  /// </summary>
  private SubscriptionCachePoll? _subscriptionCachePoll;

  /// <summary>
  /// Provides that sync object for locking and checking the initial dependencies and accessing them thereafter.
  /// </summary>
  private readonly object _syncLock = new();

  #endregion



  #region Constructor

  /// <summary>
  /// Support subscribing to parameters for remote assets.
  /// </summary>
  /// <param name="loggerFactory">The logger factory.</param>
  public SupportSubscribeParametersOnSubscriptionCache(ILoggerFactory? loggerFactory)
  {
    _logger = loggerFactory?.CreateLogger<SupportSubscribeParametersOnSubscriptionCache>();
    _logger.Debug()?.Invoke("");
  }
  #endregion



  #region Initialize & Uninitalize

  /// <summary>
  /// Initialize the dependencies.
  /// </summary>
  /// <param name="serviceProvider">The service provider to extract all registered dependencies from.</param>
  public void InitializeDependencies(IServiceProvider serviceProvider)
  {
    // The lock only guards swapping the cache references; the subscribe and unsubscribe methods
    // read the fields without taking it.
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");

      // GetService returns null for a type that is not registered, and a null provider also leaves
      // both caches null.
      _subscriptionCache = serviceProvider?.GetService<SubscriptionCache>();
      _subscriptionCachePoll = serviceProvider?.GetService<SubscriptionCachePoll>();
    }
  }

  /// <summary>
  /// Uninitialize the dependencies.
  /// </summary>
  public void UninitializeDependencies()
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");

      // Once these are cleared, the subscribe, unsubscribe and remove methods dereference null
      // with ! and throw until the dependencies are initialized again.
      _subscriptionCache = null;
      _subscriptionCachePoll = null;
    }
  }
  #endregion



  #region Methods Non Poll

  /// <summary>
  /// Removes the subscriber only from the subscription list. Does not unsubscribe.
  /// </summary>
  /// <remarks>
  /// Typically used when alternative means is added to remove subscribers.
  /// </remarks>
  /// <param name="subscriber">The subscriber to match for removal.</param>
  /// <returns>List of subscriptions deleted. Empty if none.</returns>
  public List<SubscriptionCacheTypes.SubscriptionResult> RemoveSubscriberNonPoll(string? subscriber)
  {
    _logger.Debug()?.Invoke(subscriber ?? "");

    // A null subscriber is passed on as it is; the ! only silences the compiler's nullable
    // warning.
    var result = _subscriptionCache!.RemoveSubscriptionsForSubscriber(subscriber!);

    _logger.Debug()?.Invoke($"{subscriber} result = {result.Count} : {string.Join(", ", result)}");

    return result;
  }

  /// <summary>
  /// Removes the subscriber only from the subscription list. Does not unsubscribe.
  /// </summary>
  /// <remarks>
  /// Typically used when alternative means is added to remove subscribers.
  /// </remarks>
  /// <param name="subscriber">The subscriber to match for removal.</param>
  /// <returns>List of subscriptions deleted. Empty if none.</returns>
  public List<SubscriptionCacheTypes.SubscriptionResultPoll> RemoveSubscriberPoll(string? subscriber)
  {
    _logger.Debug()?.Invoke(subscriber ?? "");

    var result = _subscriptionCachePoll!.RemoveSubscriptionsForSubscriber(subscriber!);

    _logger.Debug()?.Invoke($"{subscriber} result = {result.Count} : {string.Join(", ", result)}");

    return result;
  }

  /// <summary>
  /// Subscribe to a remote parameter. Non-poll requests.
  /// </summary>
  /// <param name="subscriber">This subscriber.</param>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <param name="format">The affected format.</param>
  /// <param name="publishNotify">The nofitifcation callback.</param>
  /// <param name="attributeNotify">The attribute callback.</param>
  /// <returns>Result for query to determine routing or null of not handled.</returns>
  public List<SubscriptionCacheTypes.SubscriptionResult>? SubscribeParameterNonPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

    // This handler never returns null, so in a queue it claims every non-poll subscription and no
    // handler after it is consulted.
    var result = _subscriptionCache!.Add(subscriber, asset, path, format, publishNotify, attributeNotify);

    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format} result = {result.Result}");

    // Disconnect states are published only after a subscribe; an unsubscribe returns its result
    // without publishing anything.
    ProcessResult(result);

    // A single result is wrapped in a list so it matches the queue contract, where a non-null list
    // means the request was handled.
    return [result];
  }

  /// <summary>
  /// Unsubscribe to a remote parameter. Non-poll request.
  /// </summary>
  /// <param name="subscriber">The subscriber to remove.</param>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <param name="format">The affected format.</param>
  /// <returns>Result for query to determine routing or null if not handled.</returns>
  public List<SubscriptionCacheTypes.SubscriptionResult>? UnsubscribeParameterNonPoll(string subscriber, string asset, string path, string format)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

    var result = _subscriptionCache!.Remove(subscriber, asset, path, format);

    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format} result = {result.Result}");

    return [result];
  }
  #endregion



  #region Methods Poll

  /// <summary>
  /// Subscribe to a remote parameter. Poll-designated requests.
  /// </summary>
  /// <param name="subscriber">The subscriber to remove.</param>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <param name="format">The affected format.</param>
  /// <param name="publishNotify">The nofitifcation callback.</param>
  /// <param name="attributeNotify">The attribute callback.</param>
  /// <returns>Result for query to determine routing or null of not handled.</returns>
  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? SubscribeParameterPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

    // Poll subscriptions go to the separate poll cache, so the same subscriber, asset, path and
    // format can have entries in both caches at once.
    var result = _subscriptionCachePoll!.Add(subscriber, asset, path, format, publishNotify, attributeNotify);

    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format} result = {result.Result} new = {result.Added?.Key} old = {result.Removed}");

    ProcessResult(result);

    return [result];
  }

  /// <summary>
  /// Unsubscribe to a remote parameter. Poll-designated requests.
  /// </summary>
  /// <param name="subscriber">The subscriber to remove.</param>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <param name="format">The affected format.</param>
  /// <returns>Result for query to determine routing or null if not handled.</returns>
  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? UnsubscribeParameterPoll(string subscriber, string asset, string path, string format)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");

    // Removal goes only to the poll cache; an entry made through the non-poll path is left in
    // place.
    var result = _subscriptionCachePoll!.Remove(subscriber, asset, path, format);

    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format} result = {result.Result} new = {result.Added?.Key} old = {result.Removed}");

    return [result];
  }
  #endregion



  #region Private
  /// <summary>
  /// Process the result of a Subscribe or Unsubscribe for required procesing by this handler.
  /// </summary>
  /// <param name="subscriptionResult">The result of a Subscribe or Unsubscribe for this support.</param>
  private void ProcessResult(SubscriptionCacheTypes.SubscriptionResult subscriptionResult)
  {
    _logger.Debug()?.Invoke($"{subscriptionResult}");

    var subscription = subscriptionResult.Subscription;
    // With no subscription in the result there is nothing to publish for, so the method returns.
    if (subscription is null) return;

    // Indicating this subscription is disconnected/disconnecting
    if (subscriptionResult.Result == SubscriptionCacheTypes.Result.Subscriber)
    {
      _subscriptionCache?.PublishAttributeFromCache(subscription, "Disconnected");
      _subscriptionCache?.PublishFromCache(subscription);
      return;
    }

    // Indicating this asset is disconnected/disconnecting
    if (subscriptionResult.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset)
    {
      _subscriptionCache?.PublishAttributeByKey(subscription.AssetPathFormat.Key, "Disconnected", JsonExtensions.True);
      return;
    }
  }

  /// <summary>
  /// Process the result of a Subscribe or Unsubscribe for required procesing by this handler.
  /// </summary>
  /// <param name="subscriptionResult">The result of a Subscribe or Unsubscribe for this support.</param>
  private void ProcessResult(SubscriptionCacheTypes.SubscriptionResultPoll subscriptionResult)
  {
    _logger.Debug()?.Invoke($"{subscriptionResult}");

    var subscription = subscriptionResult.Subscription;
    // The poll overload follows the same rules as the non-poll one but publishes through the poll
    // cache.
    if (subscription is null) return;

    // Indicating this subscription is disconnected/disconnecting
    if (subscriptionResult.Result == SubscriptionCacheTypes.Result.Subscriber)
    {
      _subscriptionCachePoll?.PublishAttributeFromCache(subscription, "Disconnected");
      _subscriptionCachePoll?.PublishFromCache(subscription);
      return;
    }

    // Indicating this asset is disconnected/disconnecting
    if (subscriptionResult.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset)
    {
      _subscriptionCachePoll?.PublishAttributeByKey(subscription.AssetPathFormat.Key, "Disconnected", JsonExtensions.True);
      return;
    }
  }
  #endregion
}
