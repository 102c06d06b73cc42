/*
 * Carries out array edits on assets held in an asset storage cache. A set on a path ending in
 * .elemClear, .elemInsert, .elemRemove, .elemMoveUp or .elemMoveDown is routed by SetParameter to
 * a handler, which changes the array in the asset's storage and then publishes a change notice.
 * Each notice is a JSON object holding the operation, the new array size and a pipe-joined list of
 * affected indices. It is sent as a JSON string to the array's .elemNotify path through the
 * subscription cache. Non-poll subscriptions to .elemNotify are registered in that cache, and the
 * first subscriber for an asset path is primed with the full index range. Without InitializeData,
 * lookups fail and sets return false; without InitializeDependencies, edits are still made but
 * nothing is published.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace FENVINIX.Foundation;

////////////////////////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// Control client handler storage array parameter handler. </summary>  

public class ControlClientHandlerStorageArray : ISupportParameterInformation, ISupportSetParameters, ISupportSubscribeParameters
{
    //--------------------------------------------------------------------------------------------//
    // fields
    //--------------------------------------------------------------------------------------------//

    private ILogger? _logger = null;

    /// <summary>
    /// Serializes the paired initialize and uninitialize calls against each other; the parameter
    /// and subscription methods read the fields without taking this lock.
    /// </summary>
    private readonly object _syncLock = new();

    // dependencies
    
    private IServiceProvider? _serviceProvider = null;

    /// <summary>
    /// Taken from the service provider during InitializeDependencies. While it is null, handlers
    /// still edit storage but publish no notice, and subscribe and unsubscribe calls do nothing.
    /// </summary>
    private SubscriptionCache? _subscriptionCache = null;

    // data

    private AssetStorageCache? _assetStorageCache;
    
    /// <summary>
    /// Called by the insert handler with the asset name, its storage and the array path to build
    /// the new element. A null resolver or a null result cancels the insert.
    /// </summary>
    private Func<string,IStorage,string,JsonObject?>? _elementResolver = null;

    //--------------------------------------------------------------------------------------------//
    // constructors
    //--------------------------------------------------------------------------------------------//

    public ControlClientHandlerStorageArray(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory?.CreateLogger<ControlClientHandlerStorageArray>();

        _logger.Debug()?.Invoke("");
    }
    
    //--------------------------------------------------------------------------------------------//
    // iinterface ISupportDependenceInitilaize
    //--------------------------------------------------------------------------------------------//

    public void InitializeDependencies(IServiceProvider serviceProvider)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            _serviceProvider = serviceProvider;

            // GetService returns null when no SubscriptionCache is registered, which leaves
            // publishing disabled as described for the field.
            _subscriptionCache = _serviceProvider?.GetService<SubscriptionCache>();
        }
    }

    public void UninitializeDependencies()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");
            
            // Once these references are cleared, later subscribe calls return early and handler
            // publishes become no-ops until InitializeDependencies runs again.
            _serviceProvider = null;

            _subscriptionCache = null;
        }
    }
    
    //--------------------------------------------------------------------------------------------//
    // interface ISupportSetupInitialize
    //--------------------------------------------------------------------------------------------//
    
    public void InitializeData(AssetStorageCache assetStorageCache, Func<string, IStorage, string, JsonObject?> elementResolver)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");
            
            _assetStorageCache = assetStorageCache;

            _elementResolver = elementResolver;
        }
    }

    public void UninitializeData()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");
            
            // With the asset cache cleared, every asset lookup below fails, so SetParameter
            // returns false and information requests return the default element.
            _assetStorageCache = null;

            _elementResolver = null;
        }
    }

    //--------------------------------------------------------------------------------------------//
    // interface ISupportParameterInformation
    //--------------------------------------------------------------------------------------------//

    ///////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Get Information. </summary>
    ///
    /// <remarks>
    /// path is ".??" like .elemClear
    ///  </remarks>
    /// <param name="asset"> The asset. </param>
    /// <param name="path">  The parameter path. </param>
    ///
    /// <returns>
    /// A PropertyValue. with key = Information, value = information content.
    /// </returns>

    public JsonElement GetParameterInformation(string asset, string path)
    {
        _logger.Debug()?.Invoke($"asset = {asset} path = {path}");
 
        // get asset

        if (_assetStorageCache == null || !_assetStorageCache.Items.TryGetValue(asset, out var assetStorage))
        {
            // A default JsonElement has ValueKind Undefined, which is how an unknown asset or an
            // uninitialized cache is reported to the caller.
            return default; 
        }

        // handle control path

        if (path.EndsWith(".elemClear") || path.EndsWith(".elemInsert") || path.EndsWith(".elemRemove") || path.EndsWith(".elemMoveUp") || path.EndsWith(".elemMoveDown"))
        {
            // Only the five operation suffixes are answered here; .elemNotify and every other path
            // fall through to the default element. The information itself comes from the asset
            // storage, given the full control path.
            return assetStorage.GetParameterInformation(asset, path);
        }

        return default;
    }

    ///////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Flag Has. </summary>
    ///
    /// <param name="asset"> The asset. </param>
    /// <param name="path">  The parameter path. </param>
    /// <param name="flag">  The flag. </param>
    ///
    /// <returns>
    /// Always false.
    /// </returns>

    public bool HasFlag(string asset, string path, string flag)
    {
        _logger.Debug()?.Invoke($"asset = {asset} path = {path} flag = {flag}");
        
        // No path carries flags in this handler, whatever the arguments.
        return false;
    }

    //--------------------------------------------------------------------------------------------//
    // interface ISupportSetParameters
    //--------------------------------------------------------------------------------------------//

    ///////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Set Parameter. </summary>
    ///
    /// <remarks>
    /// path is ".??" like .elemInsert.
    /// </remarks>
    /// <param name="asset">     The asset. </param>
    /// <param name="parameter"> The parameter. </param>

    public bool SetParameter(string asset, ParameterInfo parameter)
    {
        _logger.Debug()?.Invoke($"asset = {asset} parameter = {parameter}");

        // get asset
        
        if (_assetStorageCache == null || !_assetStorageCache.Items.TryGetValue(asset, out var assetStorage))
        {
            // False tells the caller the set was not handled, because the asset is unknown or the
            // data is not initialized.
            return false; 
        }
 
        // handle array clear method

        if (parameter.Path.EndsWith(".elemClear"))
        {
            HandleClear(assetStorage, parameter);
            
            // The suffixes are distinct, so at most one branch matches. True is returned as soon
            // as a suffix matches, even when the handler exits early because the path is missing
            // from storage or no insert element could be resolved.
            return true;
        }
        
        // handle array insert method

        if (parameter.Path.EndsWith(".elemInsert"))
        {
            HandleInsert(assetStorage, parameter);
            
            return true;
        }
        
        // handle remove type method

        if (parameter.Path.EndsWith(".elemRemove"))
        {
            HandleRemove(assetStorage, parameter);

            return true;
        }

        // handle move-up type method

        if (parameter.Path.EndsWith(".elemMoveUp"))
        {
            HandleMoveUp(assetStorage, parameter);

            return true;
        }

        // handle move-down type method

        if (parameter.Path.EndsWith(".elemMoveDown"))
        {
            HandleMoveDown(assetStorage, parameter);

            return true;
        }

        // Any path without one of the five suffixes is left for other handlers by returning false.
        return false;
    }

    //--------------------------------------------------------------------------------------------//
    // interface ISupportSubscribeParameters - non-poll
    //--------------------------------------------------------------------------------------------//

    public List<SubscriptionCacheTypes.SubscriptionResult> RemoveSubscriberNonPoll(string subscriber)
    {
        _logger.Debug()?.Invoke($"subscriber = {subscriber}");

        // Subscribers are not tracked per handler here: the empty list reports no affected
        // subscriptions, and the subscription cache is left untouched.
        return [];
    }
    
    public List<SubscriptionCacheTypes.SubscriptionResult> SubscribeParameterNonPoll(string subscriber, string asset, string path, 
        string format, Action<JsonElement> publishNotify, Action<string,JsonElement> attributeNotify)
    {    
        _logger.Debug()?.Invoke($"subscriber = {subscriber} asset = {asset} path = {path} format = {format}");

        // Only an array's notify path accepts non-poll subscriptions; for any other path the
        // method returns null without registering anything.
        if (!path.EndsWith(".elemNotify"))
        {
            return null;
        }
        
        // get asset
        
        if (_assetStorageCache == null || !_assetStorageCache.Items.TryGetValue(asset, out var assetStorage))
        {
            // An unknown asset, or an asset cache that is not yet set, means nothing is
            // registered.
            return null; 
        }

        // create subscriber
            
        SubscribeArrayNotify(assetStorage, subscriber, asset, path, format, publishNotify, attributeNotify);
        
        // The outcome of registration is not passed back; the caller receives null whether or not
        // the subscription was added.
        return null;       
    }

    public List<SubscriptionCacheTypes.SubscriptionResult> UnsubscribeParameterNonPoll(string subscriber, string asset, string path, string format)
    {    
        _logger.Debug()?.Invoke($"subscriber = {subscriber} asset = {asset} path = {path} format = {format}");

        if (!path.EndsWith(".elemNotify"))
        {
            // Paths other than .elemNotify were never registered by this handler, so there is
            // nothing to remove.
            return null;
        }
        
        // get asset
        
        if (_assetStorageCache == null || !_assetStorageCache.Items.TryGetValue(asset, out var assetStorage))
        {
            // The asset lookup only confirms that the asset exists; the removal itself works from
            // the subscriber, asset, path and format keys.
            return null; 
        }

        // remove subscriber

        UnsubscribeArrayNotify(subscriber, asset, path, format);
        
        return null;       
    }
    
    //--------------------------------------------------------------------------------------------//
    // interface ISupportSubscribeParameters - poll
    //--------------------------------------------------------------------------------------------//

    public List<SubscriptionCacheTypes.SubscriptionResultPoll> RemoveSubscriberPoll(string subscriber)
    {
        _logger.Debug()?.Invoke($"subscriber = {subscriber}");

        return [];
    }

    public List<SubscriptionCacheTypes.SubscriptionResultPoll> SubscribeParameterPoll(string subscriber, string asset, string path, 
        string format, Action<JsonElement> publishNotify, Action<string,JsonElement> attributeNotify)
    {    
        _logger.Debug()?.Invoke($"subscriber = {subscriber} asset = {asset} path = {path} format = {format}");

        // Poll subscriptions are not offered for array control paths; the call only logs and
        // returns null.
        return null;       
    }

    public List<SubscriptionCacheTypes.SubscriptionResultPoll> UnsubscribeParameterPoll(string subscriber, string asset, string path, string format)
    {    
        _logger.Debug()?.Invoke($"subscriber = {subscriber} asset = {asset} path = {path} format = {format}");

        // Matches SubscribeParameterPoll: nothing was registered, so null is returned.
        return null;       
    }
    
    //--------------------------------------------------------------------------------------------//
    // privates for interface ISupportSubscribeParameters
    //--------------------------------------------------------------------------------------------//

    private void SubscribeArrayNotify(IAssetStorage provider, string subscriber, string asset, string path, string format,
        Action<JsonElement> publishNotify, Action<string,JsonElement> attributeNotify)
    {
        _logger.Debug()?.Invoke($"subscriber = {subscriber} asset = {asset} path = {path} format = {format}");

        // The field is read once, since UninitializeDependencies may clear it on another thread.
        var subscriptionCache = _subscriptionCache;
        if (subscriptionCache == null)
        {
            return;
        }
        
        // add to subscription cache

        var subscriptionResult = subscriptionCache.Add(subscriber, asset, path, format, publishNotify, attributeNotify);

        _logger.Debug()?.Invoke($"subscriber = {subscriber} path = {path} format = {format} subscription cache result = {subscriptionResult.Result}");
        
        // check if we have a new subscriber or a cached subscriber
        
        if (subscriptionResult.Result == SubscriptionCacheTypes.Result.Subscriber)
        {
            // publish the cache values to subscriber

            subscriptionCache.PublishFromCache(subscriptionResult.Subscription);
            
            // initialize "Disconnected" attribute
            
            subscriptionCache.PublishAttribute(asset, path, format, "Disconnected", JsonExtensions.False);

            // Returning here keeps an array that is already watched from being primed again. Only
            // a first subscription for the asset path reaches the full-size publish below; any
            // other cache result does nothing further.
            return;
        }

        // check if we have a new asset subscription
            
        if (subscriptionResult.Result == SubscriptionCacheTypes.Result.SubscriberAndAsset)
        {
            // get current array size information
            
            var arrayPath = path.Replace("/.elemNotify", "");

            // The array path is the notify path with '/.elemNotify' removed, so
            // 'cfg/list/.elemNotify' reads its size from 'cfg/list/.size'. If the size is missing
            // or not a number, no priming notice is sent. A size of 3 gives
            // {".size":3,".impacted":"1|2|3"}, counting from 1, while a size of 0 gives an empty
            // impacted string.
            if (provider.Storage.GetParameter(arrayPath + "/.size", "number", out var sizeElement) != StorageDefinitions.Result.PathOk || sizeElement.ValueKind != JsonValueKind.Number)
            {
                return;
            }

            // publish update to new asset subscribers to move to actual values - move on first prime

            var jsonNotify = new JsonObject()
            {
                [".size"] = sizeElement.GetInt32(), 
                [".impacted"] = string.Join("|",Enumerable.Range(1,sizeElement.GetInt32()).Select(elem => elem.ToString()))
            };

            // serialize json object to string to make protocol agnostic
                    
            subscriptionCache.Publish(asset, path, format, JsonSerializer.SerializeToElement(jsonNotify.ToJsonString()));
        }

    }
    
    private void UnsubscribeArrayNotify(string subscriber, string asset, string path, string format)
    {
        _logger.Debug()?.Invoke($"subscriber = {subscriber} asset = {asset} path = {path} format = {format}");

        // Without a subscription cache nothing could have been registered, so there is nothing to
        // remove.
        if (_subscriptionCache == null)
        {
            return;
        }
        
        // remove from subscription cache

        var subscriptionResult = _subscriptionCache.Remove(subscriber, asset, path, format);
        
        _logger.Debug()?.Invoke($"subscriber = {subscriber} asset = {asset} path = {path} format = {format} subscription cache result = {subscriptionResult.Result}");
    }

    //--------------------------------------------------------------------------------------------//
    // privates
    //--------------------------------------------------------------------------------------------//

    private JsonObject? ParseParameter(ParameterInfo parameter)
    {
        _logger.Debug()?.Invoke($"parameter = {parameter}");

        try
        {
            // An undefined Value yields null. JsonElement.ToString returns the contents of a
            // string element and the raw JSON of an object, so a payload such as {".element":2}
            // parses either way.
            var text = parameter.Value.ValueKind != JsonValueKind.Undefined ? parameter.Value.ToString() : null;

            // Empty or whitespace text means no payload; callers then start from an empty object.
            return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<JsonObject>(text);
        }
        catch (Exception exception)
        {
            _logger.Error()?.Invoke($"exception = {exception.Message} parameter = {parameter}");
            
            // Malformed JSON or a payload that is not an object is logged and reported as null, so
            // callers fall back to an empty object and the element index defaults to 0.
            return null;
        }
    }
    
    ///////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Handle array clear. </summary>

    private void HandleClear(IAssetStorage provider, ParameterInfo parameter)
    {
        _logger.Debug()?.Invoke($"asset = {provider.Asset} parameter = {parameter}");

        // get array

        if (provider.Storage.GetParameter(parameter.Path, parameter.Format, out var jsonElement) != StorageDefinitions.Result.PathOk)
        {
            // Only the control path itself is checked. If the storage does not report it as
            // PathOk, the array is left unchanged and nothing is published.
            return;
        }

        // do work

        var arrayPath = parameter.Path.Replace("/.elemClear", "");
        
        // Replace strips the control suffix, so 'cfg/list/.elemClear' becomes the array path
        // 'cfg/list'. The storage returns the new size and the indices the clear affected, and
        // both go into the notice.
        var (arraySize, arrayIndicies) = provider.Storage.ArrayClear(arrayPath);

        // prepare notify JSON and publish to subscribers

        var jsonNotify = ParseParameter(parameter) ?? new JsonObject();

        // Fields from the caller's payload are kept and echoed back in the notice. The operation,
        // size and impacted keys are then set, overwriting any keys of the same name that the
        // caller sent.
        jsonNotify[".operation"] = ".elemClear";
        jsonNotify[".size"] = arraySize;
        // Impacted indices are joined with '|', so indices 2, 3 and 4 give '2|3|4' and an empty
        // set gives an empty string.
        jsonNotify[".impacted"] = string.Join("|",arrayIndicies.Select(elem => elem.ToString()));

        // The notice goes to the array's .elemNotify path in 'string' format, where subscribers
        // registered by SubscribeArrayNotify are keyed. With no subscription cache the edit
        // stands, but no notice is sent.
        _subscriptionCache?.Publish(provider.Asset, $"{arrayPath}/.elemNotify", "string", JsonSerializer.SerializeToElement(jsonNotify.ToJsonString()));
    }
    
    ///////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Handle array insert. </summary>

    private void HandleInsert(IAssetStorage provider, ParameterInfo parameter)
    {
        _logger.Debug()?.Invoke($"asset = {provider.Asset} parameter = {parameter}");
               
        // get array

        if (provider.Storage.GetParameter(parameter.Path, parameter.Format, out var jsonElement) != StorageDefinitions.Result.PathOk)
        {
            return;
        }

        // get insert element
        
        var arrayPath = parameter.Path.Replace("/.elemInsert", "");

        // The resolver decides the content of the new element from the asset, its storage and the
        // array path; the payload only chooses the position.
        var insertElement = _elementResolver?.Invoke(provider.Asset, provider.Storage, arrayPath);

        if (insertElement == null)
        {
            // When no resolver is set or it yields null, the insert is skipped: storage is not
            // touched and no notice is published.
            return;
        }

        // do work
        
        var jsonNotify = ParseParameter(parameter) ?? new JsonObject();
        
        // The position comes from the payload's '.element' number. It defaults to 0 when the
        // payload is absent, cannot be parsed or lacks that key, and ArrayInsert decides how the
        // index is applied.
        var (arraySize, arrayIndicies) = provider.Storage.ArrayInsert(arrayPath, jsonNotify.GetOptionalPropertyNumber<int>(".element") ?? 0, insertElement);

        // prepare notify JSON and publish to subscribers

        jsonNotify[".operation"] = ".elemInsert";
        // The payload was parsed before the storage call because the position had to be known
        // first, so the same object now collects the notice fields.
        jsonNotify[".size"] = arraySize;
        jsonNotify[".impacted"] = string.Join("|",arrayIndicies.Select(elem => elem.ToString()));

        _subscriptionCache?.Publish(provider.Asset, $"{arrayPath}/.elemNotify", "string", JsonSerializer.SerializeToElement(jsonNotify.ToJsonString()));
    }
    
    ///////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Handle array remove. </summary>

    private void HandleRemove(IAssetStorage provider, ParameterInfo parameter)
    {
        _logger.Debug()?.Invoke($"asset = {provider.Asset} parameter = {parameter}");

        // get array

        if (provider.Storage.GetParameter(parameter.Path, parameter.Format, out var jsonElement) != StorageDefinitions.Result.PathOk)
        {
            return;
        }

        // do work
        
        var arrayPath = parameter.Path.Replace("/.elemRemove", "");
        
        var jsonNotify = ParseParameter(parameter) ?? new JsonObject();
        
        // The element to remove is named by '.element' in the payload and defaults to 0, as in
        // insert.
        var (arraySize, arrayIndicies) = provider.Storage.ArrayRemove(arrayPath, jsonNotify.GetOptionalPropertyNumber<int>(".element") ?? 0);

        // prepare notify JSON and publish to subscribers

        jsonNotify[".operation"] = ".elemRemove";
        jsonNotify[".size"] = arraySize;
        // JsonValue.Create wraps the joined string explicitly; the resulting string node matches
        // what the other handlers get through implicit conversion.
        jsonNotify[".impacted"] = JsonValue.Create(string.Join("|",arrayIndicies.Select(elem => elem.ToString())));

        _subscriptionCache?.Publish(provider.Asset, $"{arrayPath}/.elemNotify", "string", JsonSerializer.SerializeToElement(jsonNotify.ToJsonString()));    
    }

    ///////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Handle array move up. </summary>

    private void HandleMoveUp(IAssetStorage provider, ParameterInfo parameter)
    {
        _logger.Debug()?.Invoke($"asset = {provider.Asset} parameter = {parameter}");

        // get array

        if (provider.Storage.GetParameter(parameter.Path, parameter.Format, out var jsonElement) != StorageDefinitions.Result.PathOk)
        {
            return;
        }

        // do work
        
        var arrayPath = parameter.Path.Replace("/.elemMoveUp", "");
        
        var jsonNotify = ParseParameter(parameter) ?? new JsonObject();
        
        // Moves the element named by '.element', defaulting to 0; the storage decides which
        // indices are reported as impacted and what the size becomes.
        var (arraySize, arrayIndicies) = provider.Storage.ArrayMoveUp(arrayPath, jsonNotify.GetOptionalPropertyNumber<int>(".element") ?? 0);

        // prepare notify JSON and publish to subscribers

        jsonNotify[".operation"] = ".elemMoveUp";
        jsonNotify[".size"] = arraySize;
        jsonNotify[".impacted"] = string.Join("|",arrayIndicies.Select(elem => elem.ToString()));

        _subscriptionCache?.Publish(provider.Asset, $"{arrayPath}/.elemNotify", "string", JsonSerializer.SerializeToElement(jsonNotify.ToJsonString())); 
    }

    ///////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Handle array move down. </summary>

    private void HandleMoveDown(IAssetStorage provider, ParameterInfo parameter)
    {
        _logger.Debug()?.Invoke($"asset = {provider.Asset} parameter = {parameter}");

        // get array

        if (provider.Storage.GetParameter(parameter.Path, parameter.Format, out var jsonElement) != StorageDefinitions.Result.PathOk)
        {
            return;
        }

        // do work
        
        var arrayPath = parameter.Path.Replace("/.elemMoveDown", "");
        
        var jsonNotify = ParseParameter(parameter) ?? new JsonObject();
        
        // Mirrors move up in the other direction, with the same payload key, default and notice
        // shape; only the storage call and the operation name differ.
        var (arraySize, arrayIndicies) = provider.Storage.ArrayMoveDown(arrayPath, jsonNotify.GetOptionalPropertyNumber<int>(".element") ?? 0);

        // prepare notify JSON and publish to subscribers

        jsonNotify[".operation"] = ".elemMoveDown";
        jsonNotify[".size"] = arraySize;
        jsonNotify[".impacted"] = string.Join("|",arrayIndicies.Select(elem => elem.ToString()));

        // As with the other operations, the notice reaches subscribers of the array's .elemNotify
        // path only while a subscription cache is present.
        _subscriptionCache?.Publish(provider.Asset, $"{arrayPath}/.elemNotify", "string", JsonSerializer.SerializeToElement(jsonNotify.ToJsonString()));     
    }
}
