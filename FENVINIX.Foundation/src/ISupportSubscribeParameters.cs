using System.Text.Json;

namespace FENVINIX.Foundation;

/// <summary>
/// Extension-like support to handle subscribing for parameter changes.
/// </summary>
public interface ISupportSubscribeParameters
{
  #region Methods

  /// <summary>
  /// Removes the subscriber only from the subscription list. Does not unsubscribe.
  /// </summary>
  /// <remarks>
  /// Typically used when alternative means is added to remove subscribers.
  /// </remarks>
  /// <param name="subscriber">The subscriber to match for removal.</param>
  /// <returns>List of subscriptions deleted. Empty if none.</returns>
  List<SubscriptionCacheTypes.SubscriptionResult>? RemoveSubscriberNonPoll(string? subscriber);

  /// <summary>
  /// Removes the subscriber only from the subscription list. Does not unsubscribe.
  /// </summary>
  /// <remarks>
  /// Typically used when alternative means is added to remove subscribers.
  /// </remarks>
  /// <param name="subscriber">The subscriber to match for removal.</param>
  /// <returns>List of subscriptions deleted. Empty if none.</returns>
  List<SubscriptionCacheTypes.SubscriptionResultPoll>? RemoveSubscriberPoll(string? subscriber);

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
  List<SubscriptionCacheTypes.SubscriptionResult>? SubscribeParameterNonPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify);

  /// <summary>
  /// Unsubscribe to a remote parameter. Non-poll request.
  /// </summary>
  /// <param name="subscriber">The subscriber to remove.</param>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <param name="format">The affected format.</param>
  /// <returns>Result for query to determine routing or null if not handled.</returns>
  List<SubscriptionCacheTypes.SubscriptionResult>? UnsubscribeParameterNonPoll(string subscriber, string asset, string path, string format);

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
  List<SubscriptionCacheTypes.SubscriptionResultPoll>? SubscribeParameterPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify);

  /// <summary>
  /// Unsubscribe to a remote parameter. Poll-designated requests.
  /// </summary>
  /// <param name="subscriber">The subscriber to remove.</param>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <param name="format">The affected format.</param>
  /// <returns>Result for query to determine routing or null if not handled.</returns>
  List<SubscriptionCacheTypes.SubscriptionResultPoll>? UnsubscribeParameterPoll(string subscriber, string asset, string path, string format);
  #endregion
}
