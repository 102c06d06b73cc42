using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FENVINIX.Foundation;

/// <summary>
/// Poll and non-poll subscriptions are kept apart and return different result types.
/// </summary>
public interface ISupportSubscribeParameters
{
    //remove subscriber for asset
    List<SubscriptionCacheTypes.SubscriptionResult> RemoveSubscriberNonPoll(string subscriber);
    
    //remove subscriber for asset and poll
    List<SubscriptionCacheTypes.SubscriptionResultPoll> RemoveSubscriberPoll(string subscriber);
  
    //add subscriber for asset parameter
    List<SubscriptionCacheTypes.SubscriptionResult> SubscribeParameterNonPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify);
    
    //remove subscriber for asset parameter
    List<SubscriptionCacheTypes.SubscriptionResult> UnsubscribeParameterNonPoll(string subscriber, string asset, string path, string format);
    
    //add subscriber for asset parameter for poll
    List<SubscriptionCacheTypes.SubscriptionResultPoll> SubscribeParameterPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify);

    //remove subscriber for asset parameter for poll
    List<SubscriptionCacheTypes.SubscriptionResultPoll> UnsubscribeParameterPoll(string subscriber, string asset, string path, string format);
}
