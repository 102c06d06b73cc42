/*
 * Forwards parameter subscription changes to an ISupportSubscribeParameters service and broadcasts
 * the results to registered listener callbacks, with separate non-poll and poll paths. Each public
 * subscribe, unsubscribe or remove method takes SyncLock and passes one item or a batch to the
 * service. It gathers the returned results into one list and hands them to NotifyNonPoll or
 * NotifyPoll, tagged NotifyChange.Add or NotifyChange.Remove. Those helpers keep only results
 * whose Result is SubscriberAndAsset, wrap them as notify infos and call every listener in the
 * matching dictionary. InitializeDependencies must run before any subscribe, unsubscribe or remove
 * call, because those methods dereference the service it fetches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using static FENVINIX.Foundation.LoggingExtensions;
using static FENVINIX.Foundation.SubscriptionCacheTypes;

namespace FENVINIX.Foundation
{
  public class SubscribeParametersNotify
  {
    protected readonly ILogger                                                                             _logger;
    /// <summary>
    /// Every subscription change is delegated to this service. It is set by InitializeDependencies
    /// and reset to null by UninitializeDependencies, so calling a subscribe, unsubscribe or remove
    /// method outside that window throws NullReferenceException.
    /// </summary>
    protected          ISupportSubscribeParameters                                                         _supportSubscribeParameters;
    private            SubscriptionCache                                                                   _subscriptionCache;
    private            SubscriptionCachePoll                                                               _subscriptionCachePoll;
    /// <summary>
    /// Holds the non-poll listeners, keyed by the GUID string that SubscribeNotifyNonPoll returns.
    /// It is filled and emptied only by the subscribe-notify methods and UninitializeData, and
    /// enumerated by NotifyNonPoll.
    /// </summary>
    protected readonly ConcurrentDictionary<string, Action<NotifyChange, List<SubscribeNotifyInfo>>>       _notificationsCacheNonPoll = new ConcurrentDictionary<string, Action<NotifyChange, List<SubscribeNotifyInfo>>>();
    /// <summary>
    /// Poll counterpart of the dictionary above, fed by NotifyPoll with SubscribeNotifyPollInfo
    /// lists; its keys never overlap in meaning with the non-poll keys.
    /// </summary>
    protected readonly ConcurrentDictionary<string, Action<NotifyChange, List<SubscribeNotifyPollInfo>>>   _notificationsCachePoll    = new ConcurrentDictionary<string, Action<NotifyChange, List<SubscribeNotifyPollInfo>>>();
    /// <summary>
    /// Public, so outside code can lock the same object and serialize its own work with every state
    /// change here. The lock is also held while listeners run, so a listener calling back into this
    /// instance on the same thread re-enters it, while other threads wait.
    /// </summary>
    public             object SyncLock { get; } = new object();

    /****************************************************************************/
    public SubscribeParametersNotify(ILoggerFactory loggerFactory)
    {
      // Only the logger is set here; the service field stays null until InitializeDependencies
      // runs.
      _logger = loggerFactory?.CreateLogger<SubscribeParametersNotify>();

      _logger.Debug()?.Invoke();
    }

    /****************************************************************************/
    public void InitializeDependencies(IServiceProvider serviceProvider)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke();

        // GetService returns null when the type is not registered, and that null is stored as is.
        _supportSubscribeParameters = serviceProvider.GetService<ISupportSubscribeParameters>();
        _subscriptionCache          = serviceProvider.GetService<SubscriptionCache>();
        _subscriptionCachePoll      = serviceProvider.GetService<SubscriptionCachePoll>();
      }
    }

    /****************************************************************************/
    public void UninitializeDependencies()
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke();

        // The listener dictionaries are left untouched; UninitializeData clears them separately,
        // so the two teardown calls are independent.
        _supportSubscribeParameters = null;
        _subscriptionCache          = null;
        _subscriptionCachePoll      = null;
      }
    }

    /****************************************************************************/
    public void UninitializeData()
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke();

        // Keys handed out earlier become stale; a later UnsubscribeNotify call with one of them
        // finds nothing and does nothing.
        _notificationsCacheNonPoll.Clear();
        _notificationsCachePoll.Clear();
      }
    }

    /****************************************************************************/
    public void RemoveSubscriberNonPoll(string subscriber)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{subscriber}");

        // All results the service reports for this subscriber go to NotifyNonPoll in one call,
        // tagged Remove.
        var subscriptionResults = _supportSubscribeParameters.RemoveSubscriberNonPoll( subscriber);

        _logger.Debug()?.Invoke($"{subscriber} results = {subscriptionResults.Count} : {string.Join(", ", subscriptionResults)}");

        // An empty result means the service changed nothing, so listeners are not called at all.
        if (subscriptionResults.Count != 0)
          NotifyNonPoll( NotifyChange.Remove, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void RemoveSubscribersNonPoll(List<string> subscribers)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{subscribers.Count} : {string.Join(", ", subscribers)}");

        // Results for all subscribers are pooled, so listeners get one Remove callback for the
        // whole batch instead of one per subscriber.
        var subscriptionResults = new List<SubscriptionResult>();
        for (int index = 0; index < subscribers.Count; index++)
        {
          var results = _supportSubscribeParameters.RemoveSubscriberNonPoll( subscribers[index]);
          // A null from the service counts as no results for that subscriber, and the loop carries
          // on with the next one.
          if (results != null)
            subscriptionResults.AddRange(results);
        }

        _logger.Debug()?.Invoke($"{subscribers.Count} : {string.Join(", ", subscribers)} results = {subscriptionResults.Count} : {string.Join(", ", subscriptionResults)}");

        if (subscriptionResults.Count != 0)
          NotifyNonPoll( NotifyChange.Remove, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void RemoveSubscriberPoll(string subscriber)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{subscriber}");

        var subscriptionResults = _supportSubscribeParameters.RemoveSubscriberPoll(subscriber);

        _logger.Debug()?.Invoke($"{subscriber} results = {subscriptionResults.Count} : {string.Join(", ", subscriptionResults)}");

        if (subscriptionResults.Count != 0)
          NotifyPoll( NotifyChange.Remove, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void RemoveSubscribersPoll(List<string> subscribers)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{subscribers.Count} : {string.Join(", ", subscribers)}");

        // Same pooling as the non-poll batch, but with SubscriptionResultPoll entries that end up
        // in NotifyPoll.
        var subscriptionResults = new List<SubscriptionResultPoll>();
        for (int index = 0; index < subscribers.Count; index++)
        {
          var results = _supportSubscribeParameters.RemoveSubscriberPoll(subscribers[index]);
          if (results != null)
            subscriptionResults.AddRange(results);
        }

        _logger.Debug()?.Invoke($"{subscribers.Count} : {string.Join(", ", subscribers)} results = {subscriptionResults.Count} : {string.Join(", ", subscriptionResults)}");

        if (subscriptionResults.Count != 0)
          NotifyPoll( NotifyChange.Remove, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void SubscribeParameterNonPoll(SubscribeInfo info)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{info}");

        // Only these six SubscribeInfo members reach the service; the poll path passes the same
        // six to SubscribeParameterPoll.
        var subscriptionResults = _supportSubscribeParameters.SubscribeParameterNonPoll(info.Subscriber, info.Asset, info.Path, info.Format, info.PublishNotify, info.AttributeNotify);

        _logger.Debug()?.Invoke($"{info} results = {subscriptionResults?.Count} : {string.Join(", ", subscriptionResults ?? new List<SubscriptionResult>())}");

        // A null result and an empty result both skip notification.
        if (subscriptionResults != null && subscriptionResults.Count != 0)
          NotifyNonPoll( NotifyChange.Add, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void SubscribeParametersNonPoll(List<SubscribeInfo> infos)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{infos.Count} : {string.Join(", ", infos)}");

        // Example: two infos returning three and two results give one list of five. If three of
        // those have Result SubscriberAndAsset, listeners get a single Add callback with three
        // entries. The capacity is only a starting size; AddRange grows the list as needed.
        var subscriptionResults = new List<SubscriptionResult>(infos.Count);
        for (int index = 0; index < infos.Count; index++)
        {
          var results = _supportSubscribeParameters.SubscribeParameterNonPoll(infos[index].Subscriber, infos[index].Asset, infos[index].Path, infos[index].Format, infos[index].PublishNotify, infos[index].AttributeNotify);
          if (results != null)
            subscriptionResults.AddRange(results);
        }

        _logger.Debug()?.Invoke($"{infos.Count} : {string.Join(", ", infos)} results = {subscriptionResults.Count} : {string.Join(", ", subscriptionResults)}");

        if (subscriptionResults.Count != 0)
          NotifyNonPoll( NotifyChange.Add, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void UnsubscribeParameterNonPoll(UnsubscribeInfo info)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{info}");

        var subscriptionResults = _supportSubscribeParameters.UnsubscribeParameterNonPoll(info.Subscriber, info.Asset, info.Path, info.Format);

        _logger.Debug()?.Invoke($"{info} results = {subscriptionResults?.Count} : {string.Join(", ", subscriptionResults ?? new List<SubscriptionResult>())}");

        if (subscriptionResults != null && subscriptionResults.Count != 0)
          NotifyNonPoll( NotifyChange.Remove, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void UnsubscribeParametersNonPoll(List<UnsubscribeInfo> infos)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{infos.Count} : {string.Join(", ", infos)}");

        // Unsubscribe batches pool the same way, so one Remove callback covers every item in the
        // batch.
        var subscriptionResults = new List<SubscriptionResult>(infos.Count);
        for (int index = 0; index < infos.Count; index++)
        {
          var results = _supportSubscribeParameters.UnsubscribeParameterNonPoll(infos[index].Subscriber, infos[index].Asset, infos[index].Path, infos[index].Format);
          if (results != null)
            subscriptionResults.AddRange(results);
        }

        _logger.Debug()?.Invoke($"{infos.Count} : {string.Join(", ", infos)} results = {subscriptionResults.Count} : {string.Join(", ", subscriptionResults)}");

        if (subscriptionResults.Count != 0)
          NotifyNonPoll( NotifyChange.Remove, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void SubscribeParameterPoll(SubscribeInfo info)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{info}");

        var subscriptionResults = _supportSubscribeParameters.SubscribeParameterPoll(info.Subscriber, info.Asset, info.Path, info.Format, info.PublishNotify, info.AttributeNotify);

        _logger.Debug()?.Invoke($"{info} results = {subscriptionResults?.Count} : {string.Join(", ", subscriptionResults ?? new List<SubscriptionResultPoll>())}");

        if (subscriptionResults != null && subscriptionResults.Count != 0)
          NotifyPoll( NotifyChange.Add, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void SubscribeParametersPoll(List<SubscribeInfo> infos)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{infos.Count} : {string.Join(", ", infos)}");

        var subscriptionResults = new List<SubscriptionResultPoll>(infos.Count);
        for (int index = 0; index < infos.Count; index++)
        {
          var results = _supportSubscribeParameters.SubscribeParameterPoll(infos[index].Subscriber, infos[index].Asset, infos[index].Path, infos[index].Format, infos[index].PublishNotify, infos[index].AttributeNotify);
          if (results != null)
            subscriptionResults.AddRange(results);
        }

        _logger.Debug()?.Invoke($"{infos.Count} : {string.Join(", ", infos)} results = {subscriptionResults.Count} : {string.Join(", ", subscriptionResults)}");

        if (subscriptionResults.Count != 0)
          NotifyPoll( NotifyChange.Add, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void UnsubscribeParameterPoll(UnsubscribeInfo info)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{info}");

        var subscriptionResults = _supportSubscribeParameters.UnsubscribeParameterPoll(info.Subscriber, info.Asset, info.Path, info.Format);

        _logger.Debug()?.Invoke($"{info} results = {subscriptionResults?.Count} : {string.Join(", ", subscriptionResults ?? new List<SubscriptionResultPoll>())}");

        if (subscriptionResults != null && subscriptionResults.Count != 0)
          NotifyPoll( NotifyChange.Remove, subscriptionResults);
      }
    }

    /****************************************************************************/
    public void UnsubscribeParametersPoll(List<UnsubscribeInfo> infos)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke($"{infos.Count} : {string.Join(", ", infos)}");

        var subscriptionResults = new List<SubscriptionResultPoll>(infos.Count);
        for (int index = 0; index < infos.Count; index++)
        {
          var results = _supportSubscribeParameters.UnsubscribeParameterPoll(infos[index].Subscriber, infos[index].Asset, infos[index].Path, infos[index].Format);
          if (results != null)
            subscriptionResults.AddRange(results);
        }

        _logger.Debug()?.Invoke($"{infos.Count} : {string.Join(", ", infos)} results = {subscriptionResults.Count} : {string.Join(", ", subscriptionResults)}");

        if (subscriptionResults.Count != 0)
          NotifyPoll( NotifyChange.Remove, subscriptionResults);
      }
    }

    /****************************************************************************/
    public string SubscribeNotifyNonPoll(
            Action<NotifyChange, List<SubscribeNotifyInfo>> action)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke();

        // A fresh GUID per call means the same action registered twice gets two keys and is
        // invoked twice per notification.
        string key = Guid.NewGuid().ToString();
        // The returned key is the only handle UnsubscribeNotifyNonPoll accepts, so callers must
        // keep it to remove the listener.
        _notificationsCacheNonPoll[key] = action;

        return key;
      }
    }

    /****************************************************************************/
    public void UnsubscribeNotifyNonPoll(string key)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke("key = " + key);

        // Unknown or already removed keys are ignored because TryRemove just returns false. A null
        // key makes ConcurrentDictionary throw ArgumentNullException.
        _notificationsCacheNonPoll.TryRemove( key, out _);
      }
    }

    /****************************************************************************/
    public string SubscribeNotifyPoll(
            Action<NotifyChange, List<SubscribeNotifyPollInfo>> action)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke();

        string key = Guid.NewGuid().ToString();
        // Stored in a separate dictionary, so passing this key to UnsubscribeNotifyNonPoll removes
        // nothing.
        _notificationsCachePoll[key] = action;

        return key;
      }
    }

    /****************************************************************************/
    public void UnsubscribeNotifyPoll(string key)
    {
      lock (SyncLock)
      {
        _logger.Debug()?.Invoke("key = " + key);

        _notificationsCachePoll.TryRemove( key, out _);
      }
    }

    /****************************************************************************/
    private void NotifyNonPoll(
            NotifyChange                     change, 
            List<SubscriptionResult>         subscriptions)
    {
      // Called from the public methods while they hold SyncLock, so every listener runs under that
      // lock.
      _logger.Debug()?.Invoke($"change = {change} subscriptions = {subscriptions.Count} : {string.Join(", ", subscriptions)}");

      // Results with any other Result value are dropped here. ToList builds the list once, so
      // every listener receives the same list instance, and changes one listener makes to it are
      // seen by the next.
      var infos = subscriptions
                      .Where(elem => elem.Result == Result.SubscriberAndAsset)
                      .Select(elem => new SubscribeNotifyInfo(elem))
                      .ToList();

      _logger.Debug()?.Invoke($"change = {change} infos = {infos.Count} : {string.Join(", ", infos)}");

      // If nothing passed the filter, listeners are not called even though the service reported
      // results.
      if (infos.Count == 0)
        return;

      // Enumeration order of a ConcurrentDictionary is unspecified, so listeners must not rely on
      // call order. An exception from one listener leaves the loop, skips the rest and propagates
      // out of the public method; leaving the lock block releases the lock.
      foreach (var action in _notificationsCacheNonPoll)
        action.Value(change, infos);
    }

    /****************************************************************************/
    private void NotifyPoll(
            NotifyChange                     change, 
            List<SubscriptionResultPoll>     subscriptions)
    {
      _logger.Debug()?.Invoke($"change = {change} subscriptions = {subscriptions.Count} : {string.Join(", ", subscriptions)}");

      var infos = subscriptions
                      .Where(elem => elem.Result == Result.SubscriberAndAsset)
                      .Select(elem => new SubscribeNotifyPollInfo(elem))
                      .ToList();

      _logger.Debug()?.Invoke($"change = {change} infos = {infos.Count} : {string.Join(", ", infos)}");

      if (infos.Count == 0)
        return;

      // The poll path mirrors the non-poll one: only SubscriberAndAsset results reach poll
      // listeners, wrapped as SubscribeNotifyPollInfo, with the same shared-list and exception
      // behaviour.
      foreach (var action in _notificationsCachePoll)
        action.Value(change, infos);
    }
  }
}
