/*
 * Serves the DEVICE_DISCOVERY topic of the Control API. It turns requests into settings on the
 * local device's discovery service, and it keeps subscriptions that publish listener endpoint
 * changes and discovery cache events back to the client. InitializeDependencies hooks the device
 * host's two lifecycle events: the device handler tracks the local device and its listener
 * collection, and the services handler resolves the DiscoveryCache. The stored subscribe requests
 * are the shared state: each publish path checks its own request, sends nothing when it is null,
 * and otherwise passes it along with the publish. Both lifecycle handlers take _syncLock, so a
 * device change and a services change never interleave.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text.Json.Nodes;

using FENVINIX.Foundation;

using Microsoft.Extensions.Logging;

namespace FENVINIX.ControlApi.Server
{
    public class ControlApiHandlerDiscovery : IControlApiHandler
    {
        #region Private members

        private readonly ILogger _logger;
        /// <summary>
        /// Set by InitializeDependencies and cleared by UninitializeDependencies.
        /// </summary>
        private ILocalDeviceHost? _localDeviceHost;
        /// <summary>
        /// Non-null only while the host's device lifecycle is Initialized; ProcessRequest drops
        /// every request while this device has no discovery service.
        /// </summary>
        private ILocalDevice? _localDevice;
        /// <summary>
        /// Resolved from the host's services when they reach Initialized, and dropped in any other
        /// state except Uninitializing.
        /// </summary>
        private DiscoveryCache? _discoveryCache;
        /// <summary>
        /// Subscribe requests are kept so later publishes can be built from them. A newer subscribe
        /// replaces the stored one, and null stops that kind of publish.
        /// </summary>
        private ControlApiRequest? _subscribeRequestListeners;
        private ControlApiRequest? _subscribeRequestDiscovery;
        private ControlApiRequest? _subscribeRequestLocateIdentify;

        /// <summary>
        /// Taken only by the two lifecycle handlers.
        /// </summary>
        private readonly object _syncLock = new object();

        #endregion

        #region IControlApiHandler members functions

        /// <summary>
        /// Constructs the Control API handler device discovery class instance.
        /// </summary>
        /// <param name="logger">A logger instance.</param>
        public ControlApiHandlerDiscovery(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke("");
        }

        /// <summary>
        /// Constructs the Control API handler device discovery class instance.
        /// </summary>
        /// <param name="loggerFactory">A logger factory instance.</param>
        public ControlApiHandlerDiscovery(ILoggerFactory loggerFactory)
            : this(loggerFactory?.CreateLogger<ControlApiHandlerDiscovery>()!)
        {
            _logger.Debug()?.Invoke("");
        }

        /// <summary>
        /// Gets a string corresponding to the topic: "DEVICE_DISCOVERY".
        /// </summary>
        public string Topic { get { return ControlApiHandlerDiscoveryJson.Topic; } }

        /// <summary>
        /// Gets or sets an action to be called for publishing asynchronous events.
        /// </summary>
        public Action<ControlApiRequest, JsonObject> OnResponse { get; set; }

        /// <summary>
        /// Initializes handler dependencies: such as local device host, local device etc.
        /// </summary>
        /// <param name="localDeviceHost">A local device host.</param>
        public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
        {
            _logger.Debug()?.Invoke("");

            _localDeviceHost = localDeviceHost;

            // Removing before adding keeps a single subscription if InitializeDependencies runs
            // again on the same host. The direct call then applies the host's current state,
            // because a state change that happened before subscribing raises no event here.
            _localDeviceHost.DeviceLifecycleStateChanged -= LocalDeviceHostDeviceLifecycleStateChanged;
            _localDeviceHost.DeviceLifecycleStateChanged += LocalDeviceHostDeviceLifecycleStateChanged;
            LocalDeviceHostDeviceLifecycleStateChanged(_localDeviceHost.DeviceLifecycleState);

            // Same pattern for services: if they are already Initialized, the direct call resolves
            // the discovery cache at once.
            _localDeviceHost.ServicesLifecycleStateChanged -= LocalDeviceHostServicesLifecycleStateChanged;
            _localDeviceHost.ServicesLifecycleStateChanged += LocalDeviceHostServicesLifecycleStateChanged;
            LocalDeviceHostServicesLifecycleStateChanged(_localDeviceHost.ServicesLifecycleState);
        }

        /// <summary>
        /// Uninitializes handler dependencies: such as local device host, local device etc.
        /// </summary>
        public void UninitializeDependencies()
        {
            _logger.Debug()?.Invoke("");

            // Detaching leaves the stored subscribe requests in place, because only
            // UninitializeData clears them. A later InitializeDependencies that reaches
            // Initialized therefore resumes publishing under the same requests.
            _localDeviceHost?.DeviceLifecycleStateChanged -= LocalDeviceHostDeviceLifecycleStateChanged;
            _localDeviceHost?.ServicesLifecycleStateChanged -= LocalDeviceHostServicesLifecycleStateChanged;
            _localDeviceHost = null;

            ((INotifyCollectionChanged?)_localDevice?.Driver?.Listeners)?.CollectionChanged -= LocalDeviceListenersCollectionChanged;
            _localDevice = null;

            // The cache events are detached whether or not a discovery subscription attached them;
            // removing a handler that is not attached has no effect.
            _discoveryCache?.Started -= DiscoveryCacheStarted;
            _discoveryCache?.Stopping -= DiscoveryCacheStopping;
            _discoveryCache?.Stopped -= DiscoveryCacheStopped;
            _discoveryCache?.Added -= DiscoveryCacheHandlerAdded;
            _discoveryCache?.Changed -= DiscoveryCacheHandlerChanged;
            _discoveryCache = null;
        }

        /// <summary>
        /// Uninitializes handler data: such as internal state etc.
        /// </summary>
        public void UninitializeData()
        {
            _logger.Debug()?.Invoke("");

            // With all three requests null, every publish path returns early, even if events still
            // arrive.
            _subscribeRequestListeners = null;
            _subscribeRequestDiscovery = null;
            _subscribeRequestLocateIdentify = null;
        }

        /// <summary>
        /// Processes a received request.
        /// </summary>
        /// <param name="request">A received request.</param>
        public void ProcessRequest(ControlApiRequest request)
        {
            _logger.Debug()?.Invoke($"services = {_localDeviceHost?.ServicesLifecycleState} device = {_localDeviceHost?.DeviceLifecycleState} request = {request}");

            try
            {
                // Until the device reaches Initialized with a discovery service, every command, including
                // unknown ones, is dropped without any response.
                if (_localDevice?.DiscoveryService is not IDiscoveryService discoveryService)
                {
                    return;
                }

                // Handled commands send no reply of their own here. Only unknown commands and
                // thrown exceptions are answered, with an error response. Command names defined in
                // ControlApiHandlerDiscoveryJson but not listed below reach the default branch.
                switch (request.Command)
                {
                    case ControlApiHandlerDiscoveryJson.CommandSubscribeAddRemoveListener:
                        // The request must be stored first, because LocalDeviceListenersNotify
                        // reads this field and publishes nothing if it is null.
                        _subscribeRequestListeners = request;
                        // Replays every listener already registered as an added publish, so the
                        // subscriber starts from the full set before it gets incremental changes.
                        LocalDeviceListenersNotify();
                        break;

                    case ControlApiHandlerDiscoveryJson.CommandUnsubscribeAddRemoveListener:
                        _subscribeRequestListeners = null;
                        break;

                    case ControlApiHandlerDiscoveryJson.CommandSetDiscoInterval:
                        // A missing or non-numeric "interval" throws inside the accessor and is
                        // answered with an error response by the catch below.
                        discoveryService.UdpDiscoInterval = request.Interval;
                        break;

                    case ControlApiHandlerDiscoveryJson.CommandSetKeepAliveInterval:
                        // The keep-alive command sets the TCP interval, while SET_DISCO_INTERVAL
                        // above sets the UDP interval; both read the same "interval" field.
                        discoveryService.TcpDiscoInterval = request.Interval;
                        break;

                    case ControlApiHandlerDiscoveryJson.CommandSetReplyTimeout:
                        discoveryService.ReplyTimeout = request.Timeout;
                        break;

                    case ControlApiHandlerDiscoveryJson.CommandSubscribeDiscovery:
                        _subscribeRequestDiscovery = request;
                        // Attaches to cache events and then replays current cache entries; with no
                        // cache resolved yet, the request is stored but nothing is attached.
                        SubscribeDiscoveryCache();
                        break;

                    case ControlApiHandlerDiscoveryJson.CommandUnsubscribeDiscovery:
                        _subscribeRequestDiscovery = null;
                        // Only detaches the cache events. The cache reference stays, so a later
                        // subscribe can attach again at once.
                        UnsubscribeDiscoveryCache();
                        break;

                    default:
                        ((IControlApiHandler)this).RespondError(request, "unknown command = " + request.Command);
                        break;
                }
            }
            catch (Exception exception)
            {
                // The error response carries only the exception message.
                _logger.Error()?.Invoke($"exception = {exception.Message} request = {request}");
                ((IControlApiHandler)this).RespondError(request, exception.Message);
            }
        }

        /// <summary>
        /// Runs on the host's event and once from InitializeDependencies. It moves the listener
        /// subscription from the old device to the new one.
        /// </summary>
        private void LocalDeviceHostDeviceLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"state = {state}");

                // Detached from the old device's listeners before the device is replaced or cleared.
                ((INotifyCollectionChanged?)_localDevice?.Driver?.Listeners)?.CollectionChanged -= LocalDeviceListenersCollectionChanged;

                if (state == LocalDeviceHostDefinitions.LifecycleState.Initialized)
                {
                    // Only the Initialized state exposes a device; any other state clears it, so listener
                    // and discovery commands stop until Initialized is reached again.
                    _localDevice = _localDeviceHost?.Device;
                }
                else
                {
                    _localDevice = null;
                }

                ((INotifyCollectionChanged?)_localDevice?.Driver?.Listeners)?.CollectionChanged += LocalDeviceListenersCollectionChanged;
            }
        }

        /// <summary>
        /// Resolves or drops the DiscoveryCache as services change state, and reattaches a held
        /// discovery subscription when a cache becomes available.
        /// </summary>
        private void LocalDeviceHostServicesLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"state = {state}");

                if (state == LocalDeviceHostDefinitions.LifecycleState.Initialized)
                {
                    // When this yields null, SubscribeDiscoveryCache returns at once and the held
                    // request waits for a later Initialized.
                    _discoveryCache = _localDeviceHost?.Services?.GetService<DiscoveryCache>();
                    // A discovery subscription still held goes on with the new cache.
                    if (_subscribeRequestDiscovery is not null)
                    {
                        SubscribeDiscoveryCache();
                    }
                }
                else if (state != LocalDeviceHostDefinitions.LifecycleState.Uninitializing)
                {
                    // The cache events are detached before the cache is dropped, once the cache has
                    // stopped, so a discovery subscription still gets "stopping" and "stopped".
                    UnsubscribeDiscoveryCache();
                    _discoveryCache = null;
                }
            }
        }

        /// <summary>
        /// Publishes each new item as added, then each old item as removed. A Replace of one
        /// endpoint with another therefore gives an added publish followed by a removed one. A
        /// Reset carries neither list and publishes nothing. Every item must be an IPEndPoint, or
        /// the cast throws.
        /// </summary>
        private void LocalDeviceListenersCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            _logger.Debug()?.Invoke($"action = {args.Action} listeners count = {_localDevice?.Driver?.Listeners.Count}");

            if (args.NewItems is not null)
            {
                foreach (var endPoint in args.NewItems)
                {
                    LocalDeviceListenerNotify((IPEndPoint)endPoint, true);
                }
            }

            if (args.OldItems is not null)
            {
                foreach (var endPoint in args.OldItems)
                {
                    LocalDeviceListenerNotify((IPEndPoint)endPoint, false);
                }
            }
        }

        private void LocalDeviceListenersNotify()
        {
            _logger.Debug()?.Invoke($"listeners count = {_localDevice?.Driver?.Listeners.Count}");

            // With no device or driver there is nothing to replay. The stored request still gets
            // later changes once a device reaches Initialized and its listener collection is
            // hooked.
            if (_localDevice?.Driver is null)
            {
                return;
            }

            foreach (var endPoint in _localDevice.Driver.Listeners)
            {
                LocalDeviceListenerNotify(endPoint, true);
            }
        }

        /// <summary>
        /// Shared by the replay and the collection handler. It builds the publish from the stored
        /// listener subscribe request, not from whichever request is being processed.
        /// </summary>
        private void LocalDeviceListenerNotify(IPEndPoint endPoint, bool isAdded)
        {
            _logger.Debug()?.Invoke($"endPoint = {endPoint} isAdded = {isAdded}");

            if (_subscribeRequestListeners is not ControlApiRequest request)
            {
                return;
            }

            var response = ControlApiHandlerDiscoveryJson.CreateListenerChanged(request, endPoint, isAdded);

            ((IControlApiHandler)this).Respond(request, response, true);
        }

        private void SubscribeDiscoveryCache()
        {
            _logger.Debug()?.Invoke("");

            // Without a cache, nothing is attached or replayed. The services handler calls this
            // again once a cache is resolved while a discovery request is still held.
            if (_discoveryCache is null)
            {
                return;
            }

            // The handlers are attached before the replay, so an entry added meanwhile is reported
            // as added, as current, or both.
            _discoveryCache.Started -= DiscoveryCacheStarted;
            _discoveryCache.Started += DiscoveryCacheStarted;
            _discoveryCache.Stopping -= DiscoveryCacheStopping;
            _discoveryCache.Stopping += DiscoveryCacheStopping;
            _discoveryCache.Stopped -= DiscoveryCacheStopped;
            _discoveryCache.Stopped += DiscoveryCacheStopped;
            _discoveryCache.Added -= DiscoveryCacheHandlerAdded;
            _discoveryCache.Added += DiscoveryCacheHandlerAdded;
            _discoveryCache.Changed -= DiscoveryCacheHandlerChanged;
            _discoveryCache.Changed += DiscoveryCacheHandlerChanged;

            // Replays the cache contents from a copied array. With an empty cache, only the
            // attached events remain, and nothing is published until the cache raises one.
            var deviceHandlers = _discoveryCache.Devices.Values.ToArray();

            for (int i = 0; i < deviceHandlers.Length; ++i)
            {
                NotifyDiscoveryCacheHandler(deviceHandlers[i], "current");
            }
        }

        private void UnsubscribeDiscoveryCache()
        {
            _logger.Debug()?.Invoke("");

            if (_discoveryCache is null)
            {
                return;
            }

            _discoveryCache.Started -= DiscoveryCacheStarted;
            _discoveryCache.Stopping -= DiscoveryCacheStopping;
            _discoveryCache.Stopped -= DiscoveryCacheStopped;
            _discoveryCache.Added -= DiscoveryCacheHandlerAdded;
            _discoveryCache.Changed -= DiscoveryCacheHandlerChanged;
        }

        /// <summary>
        /// The three cache state events map to the change strings "started", "stopping" and
        /// "stopped", which are published without any entry details.
        /// </summary>
        private void DiscoveryCacheStarted()
        {
            NotifyDiscoveryCache("started");
        }

        private void DiscoveryCacheStopping()
        {
            NotifyDiscoveryCache("stopping");
        }

        private void DiscoveryCacheStopped()
        {
            NotifyDiscoveryCache("stopped");
        }

        private void NotifyDiscoveryCache(string change)
        {
            _logger.Debug()?.Invoke("change = " + change);

            if (_subscribeRequestDiscovery is not ControlApiRequest request)
            {
                return;
            }

            var response = ControlApiHandlerDiscoveryJson.CreateDiscoveryCacheNotify(request, change);

            ((IControlApiHandler)this).Respond(request, response, true);
        }

        /// <summary>
        /// Added and changed entries, like the replay's "current" entries, go through
        /// NotifyDiscoveryCacheHandler, which adds the entry's Id as "guid".
        /// </summary>
        private void DiscoveryCacheHandlerAdded(DiscoveryCacheHandler handler)
        {
            NotifyDiscoveryCacheHandler(handler, "added");
        }

        private void DiscoveryCacheHandlerChanged(DiscoveryCacheHandler handler)
        {
            NotifyDiscoveryCacheHandler(handler, "changed");
        }

        private void NotifyDiscoveryCacheHandler(DiscoveryCacheHandler handler, string change)
        {
            _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} change = {change}");

            if (_subscribeRequestDiscovery is not ControlApiRequest request)
            {
                return;
            }

            var response = ControlApiHandlerDiscoveryJson.CreateDiscoveryCacheHandlerNotify(request, handler, change);

            ((IControlApiHandler)this).Respond(request, response, true);
        }

        #endregion
    }
}
