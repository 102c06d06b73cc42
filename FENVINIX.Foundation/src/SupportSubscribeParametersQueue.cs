using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <summary>
/// The support subscribe parameters queue class to allow forwarding support for SupportManager.
/// </summary>
public class SupportSubscribeParametersQueue : ISupportSubscribeParameters
{
  #region Variables

  /// <summary>
  /// Provides the logger instance for this class.
  /// </summary>
  private ILogger? _logger;

  /// <summary>
  /// Provides a collection of hanlder instances this queue supports.
  /// </summary>
  private ISupportSubscribeParameters[] _handlers = [];

  #endregion



  #region Constructor

  /// <summary>
  /// Support for queueing commands and forwarding to hanlders.
  /// </summary>
  /// <param name="loggerFactory">The logger factory.</param>
  public SupportSubscribeParametersQueue(ILoggerFactory? loggerFactory)
  {
    _logger = loggerFactory?.CreateLogger<SupportSubscribeParametersQueue>();
    _logger.Debug()?.Invoke("");
  }
  #endregion



  #region Methods

  /// <summary>
  /// Set the collection of handlers for this support instance.
  /// </summary>
  /// <param name="handlers">The handlers for this support instance.</param>
  public void SetHandlers(ISupportSubscribeParameters[] handlers)
  {
    _logger.Debug()?.Invoke($"handlers = {handlers.Length}");
    _handlers = handlers;
  }

  /// <summary>
  /// Remove hmthe handlers for this support instance.
  /// </summary>
  public void RemoveHandlers()
  {
    _logger.Debug()?.Invoke("");
    _handlers = [];
  }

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
    var results = new List<SubscriptionCacheTypes.SubscriptionResult>();

    // Every handler is asked and all the removals are combined, because a subscriber can be
    // registered with several handlers.
    foreach (var handler in _handlers)
    {
      // The ! assumes no handler returns null here; if one does, AddRange throws
      // ArgumentNullException.
      results.AddRange(handler.RemoveSubscriberNonPoll(subscriber)!);
    }

    // With no handlers, or no matches, this returns an empty list and never null.
    return results;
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
    var results = new List<SubscriptionCacheTypes.SubscriptionResultPoll>();

    foreach (var handler in _handlers)
    {
      results.AddRange(handler.RemoveSubscriberPoll(subscriber)!);
    }

    return results;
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

    // A null result means the handler declined; the first non-null list ends routing, even an
    // empty one.
    foreach (var handler in _handlers)
    {
      var result = handler.SubscribeParameterNonPoll(subscriber, asset, path, format, publishNotify, attributeNotify);
      if (result is not null) return result;
    }

    // Null tells the caller that no handler took the subscription, which is different from an
    // empty result.
    return null;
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

    foreach (var handler in _handlers)
    {
      // Unsubscribe goes to the first handler that answers, which is not necessarily the one that
      // took the subscribe when handler order differs between calls.
      var result = handler.UnsubscribeParameterNonPoll(subscriber, asset, path, format);
      if (result is not null) return result;
    }

    return null;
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

    foreach (var handler in _handlers)
    {
      var result = handler.SubscribeParameterPoll(subscriber, asset, path, format, publishNotify, attributeNotify);
      if (result is not null) return result;
    }

    return null;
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

    foreach (var handler in _handlers)
    {
      // As with non-poll, the first non-null result wins; later handlers are not asked once one
      // has answered.
      var result = handler.UnsubscribeParameterPoll(subscriber, asset, path, format);
      if (result is not null) return result;
    }

    return null;
  }
  #endregion

  #endregion
}
