/*
 * Keeps a table of discovered network devices, each wrapped in a DiscoveryCacheHandler, and
 * decides for each one whether it should be connected and which subscriptions it should serve.
 * Network-state callbacks and subscription notifications both lead into AddOrUpdateHandler or
 * CheckConnection. These compare what the subscription caches ask for, by device id ("$." plus the
 * id) and by device name, with what the handler already processes. They then start or stop
 * parameter, poll and configuration-parameter subscriptions and connect or disconnect the physical
 * device. Handlers that process anything sit in a second table, which also decides whether TCP
 * discovery can be switched off. Setup runs InitializeDependencies then InitializeData, and
 * teardown runs UninitializeData then UninitializeDependencies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using static FENVINIX.Foundation.LoggingExtensions;
using static FENVINIX.Foundation.SubscriptionCacheTypes;

namespace FENVINIX.Foundation
{
  /// <summary>
  /// Two locks are used: _syncLock guards the lifecycle and the public entry points, and the
  /// notifier's SyncLock guards the device tables while handlers change. Public methods take
  /// _syncLock first and the notifier's lock second, always in that order. When no notifier was
  /// resolved they fall back to _syncLock alone, which the same thread can take twice because C#
  /// lock is reentrant.
  /// </summary>
  public class DiscoveryCache : ISupportSetParameters, ISupportExecuteCommand
  {
    internal readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly object	_syncLock = new object();
    /// <summary>
    /// When true, TCP discovery may be switched off once every subscribed asset is served by a
    /// processing handler. When false, SetLazyTcpDisco keeps it on and UpdateLazyTcpDiscos returns
    /// at once.
    /// </summary>
    private bool _lazyTcpDisco;
    private IServiceProvider _serviceProvider;
    private ConfigurationManager _configurationManager;
    private ILocalDeviceHost _localDeviceHost;
    private SubscriptionCache _subscriptionCache;
    private SubscriptionCachePoll _subscriptionCachePoll;
    private SubscribeParametersNotify _subscribeParametersNotify;
    /// <summary>
    /// Keys handed back when the two notify callbacks were registered. UninitializeData needs them
    /// to unregister, then sets them to null so a repeated teardown skips the unregister call.
    /// </summary>
    private string _subscribeParametersNotifyNonPollKey;
    private string _subscribeParametersNotifyPollKey;
    private LocalEventLog _localEventLog;
    /// <summary>
    /// Always kept between 20 and 1000 by the two places that write it. It is volatile so that a
    /// value written from the configuration-change callback is seen at once by code reading it on
    /// other threads.
    /// </summary>
    internal volatile int _pollInterval = DeviceDefinitions.PollInterval;
    /// <summary>
    /// Every known handler, keyed by the device id as discovered. The key uses the dictionary's
    /// default case-sensitive comparison, while asset lookups by id further down ignore case.
    /// </summary>
    private readonly Dictionary<string, DiscoveryCacheHandler> _devices = new Dictionary<string, DiscoveryCacheHandler>();
    /// <summary>
    /// Handlers that currently process subscriptions by id, by name or both, used as a set: each
    /// handler maps to itself, so TryGetValue hands back the same instance that was looked up.
    /// </summary>
    private readonly Dictionary<DiscoveryCacheHandler, DiscoveryCacheHandler> _processingDevices = new Dictionary<DiscoveryCacheHandler, DiscoveryCacheHandler>();
    /// <summary>
    /// A fresh subscriber id for each cache instance, under which the device-name and version
    /// watches are registered in the subscription cache. This keeps them apart from every other
    /// subscriber's entries for the same asset and path.
    /// </summary>
    private readonly string _configurationParametersSubscriberId = Guid.NewGuid().ToString();
    /// <summary>
    /// Last known configuration values, keyed as id|path|format, for example "a1|/version|string".
    /// ConfigurationParameterChanged compares each new report against the stored value to tell a
    /// first report from a real change.
    /// </summary>
    protected readonly ConcurrentDictionary<string, JsonElement> _configurationParametersValues = new ConcurrentDictionary<string, JsonElement>();
    internal readonly DiscoveryCachePollRouter _pollRouter;

    public DiscoveryCache(ILoggerFactory loggerFactory)
    {
      _loggerFactory = loggerFactory;

      _logger = _loggerFactory?.CreateLogger<DiscoveryCache>();
      _logger.Debug()?.Invoke("");
      _pollRouter = new DiscoveryCachePollRouter(loggerFactory);
    }

    /// <summary>
    /// Both properties hand out the live dictionaries, not snapshots. They change whenever a
    /// network or notify callback adds, removes or marks a handler.
    /// </summary>
    public IReadOnlyDictionary<string, DiscoveryCacheHandler> Devices
    {
      get {
      return _devices; }
    }

    public IReadOnlyDictionary<DiscoveryCacheHandler, DiscoveryCacheHandler> ProcessingDevices
    {
      get {
      return _processingDevices; }
    }

    /// <summary>
    /// Started, Stopping and Stopped are raised synchronously while _syncLock is held. Added and
    /// Changed are raised on the thread pool, outside any lock, and their order relative to each
    /// other is not fixed.
    /// </summary>
    public event Action Started;
    public event Action Stopping;
    public event Action Stopped;
    public event Action<DiscoveryCacheHandler> Added;
    public event Action<DiscoveryCacheHandler> Changed;

    /// <summary>
    /// Resolves every collaborator from the container. A service that is not registered comes back
    /// null from GetService. Most later calls tolerate that through null-conditional access, but
    /// AddOrUpdateHandler and the subscribe and unsubscribe helpers lock and call the notifier and
    /// subscription caches directly.
    /// </summary>
    public void InitializeDependencies(IServiceProvider serviceProvider)
    {
      lock (_syncLock) {
      _logger.Debug()?.Invoke("");

      _serviceProvider = serviceProvider;
      _configurationManager = _serviceProvider?.GetService<ConfigurationManager>();
      _localDeviceHost = _serviceProvider?.GetService<ILocalDeviceHost>();
      _subscriptionCache = _serviceProvider?.GetService<SubscriptionCache>();
      _subscriptionCachePoll = _serviceProvider?.GetService<SubscriptionCachePoll>();
      _subscribeParametersNotify = serviceProvider?.GetService<SubscribeParametersNotify>();
      _localEventLog = _serviceProvider?.GetService<LocalEventLog>();
      }
    }

    /// <summary>
    /// Drops every collaborator reference. Once _serviceProvider is null,
    /// NetworkStateChangedCallback ignores incoming events instead of creating handlers, so
    /// UninitializeData should already have run by then.
    /// </summary>
    public void UninitializeDependencies()
    {
      lock (_syncLock) {
      _logger.Debug()?.Invoke("");

      _serviceProvider =  null;
      _configurationManager = null;
      _localDeviceHost = null;
      _subscriptionCache = null;
      _subscriptionCachePoll = null;
      _subscribeParametersNotify = null;
      _localEventLog = null;
      }
    }

    /// <summary>
    /// Order matters here. The change handler is attached before the persisted settings are read,
    /// so a change arriving in between is still delivered. The network callback is installed before
    /// existing devices are added, because AddOrUpdateHandler refuses to work while that callback
    /// is unset.
    /// </summary>
    public void InitializeData()
    {
      lock (_syncLock) {
      _logger.Debug()?.Invoke("");

      Started?.Invoke();

      _configurationManager?.ChangedPersistent += this.ConfigurationManagerChangedPersistent;

      // The persisted flag defaults to false. No handler is processing yet, so even with the flag
      // on, UpdateLazyTcpDiscos sees an empty processing set and keeps TCP discovery enabled.
      SetLazyTcpDisco(_configurationManager?.GetPersistent("Network/LazyTcpDisco").GetVariant(false) ?? false);
      // Out-of-range settings are pulled to the nearest bound: a stored 5 becomes 20, 5000 becomes
      // 1000, and 250 stays 250. A missing setting or service gives DeviceDefinitions.PollInterval
      // before clamping.
      _pollInterval = Math.Clamp(_configurationManager?.GetPersistent("Application/PollInterval").GetVariant(DeviceDefinitions.PollInterval) ?? DeviceDefinitions.PollInterval, 20, 1000);

      _localDeviceHost?.Device?.DiscoveryService?.NetworkStateChangedCallback = this.NetworkStateChangedCallback;

      // Both notify callbacks run SubscribeParametersNotifyNonPoll and
      // SubscribeParametersNotifyPoll, which map subscription changes onto handlers. The keys they
      // return are needed to unregister later.
      _subscribeParametersNotifyNonPollKey = _subscribeParametersNotify?.SubscribeNotifyNonPoll(SubscribeParametersNotifyNonPoll);
      _subscribeParametersNotifyPollKey = _subscribeParametersNotify?.SubscribeNotifyPoll(SubscribeParametersNotifyPoll);

      // Devices found before start-up would otherwise stay unknown until their next network-state
      // change. Each one goes through the same path as a live callback, including CheckConnection.
      foreach (var elem in _localDeviceHost?.Device?.DiscoveryService?.Devices ?? Array.Empty<IDiscoveredDevice>()) AddOrUpdateHandler(elem);
      }
    }

    public void UninitializeData()
    {
      lock (_syncLock) {
      _logger.Debug()?.Invoke($"Start >> count = {_devices.Count} processing = {_processingDevices.Count} configuration parameters = {_configurationParametersValues.Count}");
      // Listeners hear Stopping before anything is torn down and Stopped only after every handler
      // has left both tables and the cached configuration values are gone.
      Stopping?.Invoke();

      _configurationManager?.ChangedPersistent -= this.ConfigurationManagerChangedPersistent;

      // Clearing the callback first means any AddOrUpdateHandler call that reaches its callback
      // check afterwards returns null. As a result, no handler can be added while the loop below
      // empties the table.
      _localDeviceHost?.Device?.DiscoveryService?.NetworkStateChangedCallback = null;

      if (_subscribeParametersNotifyNonPollKey is not null) _subscribeParametersNotify?.UnsubscribeNotifyNonPoll(_subscribeParametersNotifyNonPollKey);
      _subscribeParametersNotifyNonPollKey = null;
      if (_subscribeParametersNotifyPollKey is not null) _subscribeParametersNotify?.UnsubscribeNotifyPoll(this._subscribeParametersNotifyPollKey);
      _subscribeParametersNotifyPollKey = null;

      // Removes one entry at a time instead of iterating, because each handler is taken out of
      // both dictionaries while the loop runs. The notifier's lock keeps device and subscription
      // callbacks out of the dictionaries meanwhile.
      lock (_subscribeParametersNotify?.SyncLock ?? _syncLock)
      while (_devices.Count != 0) {
      // First picks an arbitrary entry; the order of teardown across handlers is not defined. Each
      // handler is removed from the processing set before the device table, then released data
      // first and dependencies second, the reverse of how AddOrUpdateHandler builds it.
      var (id, elem) = _devices.First();

      _processingDevices.Remove(elem);
      _devices.Remove(id);
      elem.UninitializeData();
      elem.UninitializeDependencies();
      }

      // Emptied only after all handlers are gone. A device re-added later therefore starts with no
      // stored version, and its first report is treated as an initial value, not a change.
      _configurationParametersValues.Clear();

      Stopped?.Invoke();
      _logger.Debug()?.Invoke($"Finish >> count = {_devices.Count} processing = {_processingDevices.Count} configuration parameters = {_configurationParametersValues.Count}");
      }
    }

    /// <summary>
    /// Returns false when no processing handler matches the asset, even if the device is known but
    /// not processing, so parameters only reach devices that currently serve subscriptions.
    /// </summary>
    public bool SetParameter(string asset, ParameterInfo parameter)
    {
      // The device dictionaries change under the notifier's lock (see AddOrUpdateHandler), so they
      // are read under it too.
      lock (_syncLock) lock (_subscribeParametersNotify?.SyncLock ?? _syncLock) {
      _logger.Debug()?.Invoke($"asset = {asset} parameter = {parameter}");

      // An asset starting with "$." is matched by id, ignoring case: "$.A1" finds a handler whose
      // id is "a1". Any other asset is matched by exact name, so "pump" does not find "Pump". The
      // first match wins.
      var handler = asset.StartsWith("$.") == true ? _processingDevices.FirstOrDefault(elem => string.Equals(elem.Value.DiscoveryInfo.Id, asset[2..], StringComparison.OrdinalIgnoreCase)).Value : _processingDevices.FirstOrDefault(elem => string.Equals(elem.Value.DiscoveryInfo.Name, asset, StringComparison.Ordinal)).Value;
      if (handler is null) return false;

      return handler.SetParameter(asset, parameter);
      }
    }

    /// <summary>
    /// Routes a command exactly as SetParameter routes a parameter: same locks, same id-or-name
    /// lookup limited to processing handlers, and false when nothing matches.
    /// </summary>
    public bool ExecuteCommand(string asset, CommandInfo command)
    {
      lock (_syncLock) lock (_subscribeParametersNotify?.SyncLock ?? _syncLock) {
      _logger.Debug()?.Invoke($"asset = {asset} command = {command}");

      var handler = asset.StartsWith("$.") == true ? _processingDevices.FirstOrDefault(elem => string.Equals(elem.Value.DiscoveryInfo.Id, asset[2..], StringComparison.OrdinalIgnoreCase)).Value : _processingDevices.FirstOrDefault(elem => string.Equals(elem.Value.DiscoveryInfo.Name, asset, StringComparison.Ordinal)).Value;
      if (handler is null) return false;

      return handler.ExecuteCommand(asset, command);
      }
    }

    /// <summary>
    /// Called by the discovery service whenever a device's network state changes. It ignores the
    /// states themselves and only logs them; AddOrUpdateHandler and CheckConnection read the
    /// current state from the handler.
    /// </summary>
    private void NetworkStateChangedCallback(IDiscoveredDevice device, DeviceDefinitions.NetworkState newState, DeviceDefinitions.NetworkState oldState)
    {
      _logger.Debug()?.Invoke($"id = {device.DiscoveryInfo.Id} name = {device.DiscoveryInfo.Name} ip = {device.DiscoveryInfo.Ip}:{device.DiscoveryInfo.Port} newState = {newState} oldState = {oldState}");

      // A null provider means UninitializeDependencies has run, so there is nothing to build
      // handlers with and the event is dropped.
      if (_serviceProvider is null) {
      _logger.Debug()?.Invoke($"uinitialized : id = {device.DiscoveryInfo.Id} name = {device.DiscoveryInfo.Name} ip = {device.DiscoveryInfo.Ip}:{device.DiscoveryInfo.Port} newState = {newState} oldState = {oldState}");
      return;
      }

      AddOrUpdateHandler(device);
    }

    /// <summary>
    /// Creates or refreshes the handler for a device and re-evaluates its connection and
    /// subscriptions. It returns the handler, or null when the device has no id or the cache is not
    /// running.
    /// </summary>
    private DiscoveryCacheHandler AddOrUpdateHandler(IDiscoveredDevice device)
    {
      // A device without an id cannot be keyed or addressed as "$." plus id, so it is skipped
      // before any lock is taken.
      if (string.IsNullOrEmpty(device.DiscoveryInfo.Id)) {
      _logger.Debug()?.Invoke($"device id empty : name = {device.DiscoveryInfo.Name} ip = {device.DiscoveryInfo.Ip}:{device.DiscoveryInfo.Port}");
      return null;
      }

      // Holding the notifier's lock serializes this with the teardown loop, with the subscription
      // callbacks and with configuration changes that also touch the device tables.
      lock (_subscribeParametersNotify.SyncLock) {
      _logger.Debug()?.Invoke($"id = {device.DiscoveryInfo.Id} name = {device.DiscoveryInfo.Name} ip = {device.DiscoveryInfo.Ip}:{device.DiscoveryInfo.Port}");
      // An unset callback means InitializeData has not wired the cache up yet, or UninitializeData
      // has already unwired it. In both cases no handler may be created.
      if (_localDeviceHost?.Device?.DiscoveryService?.NetworkStateChangedCallback is null) return null;

      if (_devices.TryGetValue(device.DiscoveryInfo.Id, out var handler) == true) {
      // A handler that lost its device earlier is bound to the new device object.
      if (handler.PhysicalDevice is null) {
      _logger.Debug()?.Invoke($"empty : id = {handler.PhysicalDevice?.DiscoveryInfo.Id} name = {handler.PhysicalDevice?.DiscoveryInfo.Name} ip = {handler.PhysicalDevice?.DiscoveryInfo.Ip}:{handler.PhysicalDevice?.DiscoveryInfo.Port}");
      handler.InitializeData(device);
      }
      else if (!ReferenceEquals(handler.PhysicalDevice, device)) {
      // The id is known but reported by a different device object, for example after the device
      // was rediscovered. The old binding is torn down before the new one is made.
      _logger.Debug()?.Invoke($"mismatch : id = {handler.PhysicalDevice?.DiscoveryInfo.Id} name = {handler.PhysicalDevice?.DiscoveryInfo.Name} ip = {handler.PhysicalDevice?.DiscoveryInfo.Ip}:{handler.PhysicalDevice?.DiscoveryInfo.Port}");
      handler.UninitializeData();
      handler.InitializeData(device);
      }
      else {
      // Same object as before, so only the handler's data is refreshed.
      handler.UpdateData();
      }
      // Raised on the thread pool so listeners do not run while the notifier's lock is held and
      // cannot stall discovery.
      _ = Task.Run(() => { Changed?.Invoke(handler); });
      }
      else {
      // A new handler gets its dependencies before its data, and only then enters the table, so
      // nothing can see a half-built handler.
      handler = new DiscoveryCacheHandler(this);
      handler.InitializeDependencies(_serviceProvider);
      handler.InitializeData(device);
      // The key is read from the handler after InitializeData, which is why the handler and not
      // the raw device is used here.
      _devices.Add(handler.PhysicalDevice.DiscoveryInfo.Id, handler);
      _ = Task.Run(() => { Added?.Invoke(handler); });
      }

      // Runs for new, rebound and refreshed handlers alike, so every network-state change
      // re-decides connection and subscriptions.
      CheckConnection(handler);

      return handler;
      }
    }

    /// <summary>
    /// Decides whether a handler's device should be connected. Any subscription that is wanted or
    /// active keeps it connected, and so does a Controller or Router mode. Otherwise a non-forced
    /// disconnect is tried.
    /// </summary>
    private void CheckConnection(DiscoveryCacheHandler handler)
    {
      _logger.Debug()?.Invoke($"Start : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      var needsConnection = CheckSubscriptions(handler);
      _logger.Debug()?.Invoke($"condition 1 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} needsConnection = {needsConnection}");

      // Controller and Router devices are kept connected even with no subscription.
      // DisconnectHandler also refuses to drop them unless forced, so both sides agree.
      needsConnection = needsConnection || (handler.PhysicalDevice?.DiscoveryInfo.Mode == DeviceDefinitions.Mode.Controller);
      _logger.Debug()?.Invoke($"condition 2 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} needsConnection = {needsConnection}");

      needsConnection = needsConnection || (handler.PhysicalDevice?.DiscoveryInfo.Mode == DeviceDefinitions.Mode.Router);
      _logger.Debug()?.Invoke($"condition 3 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} needsConnection = {needsConnection}");

      // Neither call acts unconditionally; each checks the device's state again and may do
      // nothing.
      if (needsConnection)
      ConnectHandler(handler);
      else
      DisconnectHandler(handler, false);

      _logger.Debug()?.Invoke($"Finish : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} needsConnection = {needsConnection}");
    }

    /// <summary>
    /// Calls Connect only when the device exists, is not on a static route, is not already
    /// connected or connecting, and is in a usable state. Each check returns early with a logged
    /// step number.
    /// </summary>
    private void ConnectHandler(DiscoveryCacheHandler handler)
    {
      _logger.Debug()?.Invoke($"Start : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.PhysicalDevice is null) return;
      _logger.Debug()?.Invoke($"condition 1 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      // Statically routed devices are never connected or disconnected from here.
      if (handler.PhysicalDevice.IsStaticRoute) return;
      _logger.Debug()?.Invoke($"condition 2 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.PhysicalDevice.IsConnected) return;
      _logger.Debug()?.Invoke($"condition 3 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.NetworkState == DeviceDefinitions.NetworkState.Connecting) return;
      _logger.Debug()?.Invoke($"condition 4 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      // In the Undefined, Lost or Unresponsive states a connect attempt is not made; a later
      // network-state change brings the handler back through CheckConnection.
      if (handler.NetworkState == DeviceDefinitions.NetworkState.Undefined || handler.NetworkState == DeviceDefinitions.NetworkState.Lost || handler.NetworkState == DeviceDefinitions.NetworkState.Unresponsive) return;
      _logger.Debug()?.Invoke($"condition 5 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      handler.PhysicalDevice.Connect();
      _logger.Debug()?.Invoke($"Finish : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");
    }

    /// <summary>
    /// The mirror of ConnectHandler. It disconnects only a directly connected, non-static device
    /// that is not connecting and not in a bad state. Controller and Router devices are only
    /// dropped when force is true.
    /// </summary>
    private void DisconnectHandler(DiscoveryCacheHandler handler, bool force)
    {
      _logger.Debug()?.Invoke($"Start : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.PhysicalDevice is null) return;
      _logger.Debug()?.Invoke($"condition 1 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.PhysicalDevice.IsStaticRoute) return;
      _logger.Debug()?.Invoke($"condition 2 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      // A device reached only through another node has no direct link to drop.
      if (!handler.PhysicalDevice.IsDirectlyConnected) return;
      _logger.Debug()?.Invoke($"condition 3 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.PhysicalDevice.DiscoveryInfo.Mode == DeviceDefinitions.Mode.Controller && force == false) return;
      _logger.Debug()?.Invoke($"condition 4 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.PhysicalDevice.DiscoveryInfo.Mode == DeviceDefinitions.Mode.Router && force == false) return;
      _logger.Debug()?.Invoke($"condition 5 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.NetworkState == DeviceDefinitions.NetworkState.Connecting) return;
      _logger.Debug()?.Invoke($"condition 6 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (handler.NetworkState == DeviceDefinitions.NetworkState.Undefined || handler.NetworkState == DeviceDefinitions.NetworkState.Lost || handler.NetworkState == DeviceDefinitions.NetworkState.Unresponsive) return;
      _logger.Debug()?.Invoke($"condition 7 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      handler.PhysicalDevice.Disconnect();
      _logger.Debug()?.Invoke($"Finish : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");
    }

    /// <summary>
    /// Brings a handler's processing in line with what the subscription caches want and returns
    /// whether the device should stay connected. Returning true does not mean processing has
    /// started; that also needs a connected device.
    /// </summary>
    private bool CheckSubscriptions(DiscoveryCacheHandler handler)
    {
      _logger.Debug()?.Invoke($"Start : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      var marked = _processingDevices.ContainsKey(handler);
      _logger.Debug()?.Invoke($"condition 1 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked}");

      // A device that is missing or not connected can serve nothing, so every active kind is
      // stopped before the rest of the decision is made.
      if (handler.PhysicalDevice is null || handler.PhysicalDevice.IsConnected == false) {
      _logger.Debug()?.Invoke($"condition 2 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked}");

      StopSubscriptions(handler, marked, true, true);
      // StopSubscriptions may have taken the handler out of the processing set, so the flag is
      // read again from the table.
      marked = marked && _processingDevices.ContainsKey(handler);
      }

      _logger.Debug()?.Invoke($"condition 3 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked}");
      // In a bad network state the device is neither processed nor kept connected, whatever the
      // caches want.
      if (handler.NetworkState == DeviceDefinitions.NetworkState.Undefined || handler.NetworkState == DeviceDefinitions.NetworkState.Lost || handler.NetworkState == DeviceDefinitions.NetworkState.Unresponsive) return false;

      _logger.Debug()?.Invoke($"condition 4 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked}");

      var hasSubscriptionsByName = HasSubscriptionsByName(handler);
      // A subscription by name also counts as a by-id need, matching StartSubscriptions, which
      // always turns on by-id processing when it starts anything.
      var hasSubscriptionsById = hasSubscriptionsByName || HasSubscriptionsById(handler);
      _logger.Debug()?.Invoke($"condition 5 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");

      // A processing handler whose kinds already match its subscriptions needs no change. One that
      // gained or lost a kind goes on below, where that kind is started or stopped.
      if (marked && hasSubscriptionsById == handler.IsProcessingSubscriptionsById && hasSubscriptionsByName == handler.IsProcessingSubscriptionsByName) {
      _logger.Debug()?.Invoke($"condition 6 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");
      return true;
      }

      // Nothing is wanted and nothing is running: nothing to stop, and the device is not needed.
      if (!marked && !hasSubscriptionsById && !hasSubscriptionsByName) {
      _logger.Debug()?.Invoke($"condition 7 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");
      return false;
      }

      // The last subscription went away, so everything stops and the handler leaves the processing
      // set.
      if (marked && !hasSubscriptionsById && !hasSubscriptionsByName) {
      _logger.Debug()?.Invoke($"condition 8 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");
      StopSubscriptions(handler, marked, true, true);
      return false;
      }

      // The by-id kind is only lost when no subscription at all remains, which the previous branch
      // has already handled, so in practice this stops the by-name kind's partner only if it is
      // still running.
      if (marked && !hasSubscriptionsById) {
      _logger.Debug()?.Invoke($"condition 9 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");
      StopSubscriptions(handler, marked, true, false);
      marked = marked && _processingDevices.ContainsKey(handler);
      }

      // Subscriptions by name are gone while ones by id remain, so only the by-name kind stops and
      // the handler stays in the processing set.
      if (marked && !hasSubscriptionsByName) {
      _logger.Debug()?.Invoke($"condition 10 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");
      StopSubscriptions(handler, marked, false, true);
      marked = marked && _processingDevices.ContainsKey(handler);
      }

      if (hasSubscriptionsByName) {
      _logger.Debug()?.Invoke($"condition 11 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");
      // Only one handler may serve a name. If devices "a1" and "b2" both report the name "Pump"
      // and "a1" already processes it, "b2" gets byName false here and serves only its id
      // subscriptions. The search matches the handler itself too, which keeps its own claim.
      var elem = _processingDevices.FirstOrDefault(elem => elem.Key.IsProcessingSubscriptionsByName && string.Equals(elem.Key.DiscoveryInfo.Name, handler.DiscoveryInfo.Name, StringComparison.Ordinal)).Value;
      if (elem is not null && ReferenceEquals(elem, handler) == false)
      hasSubscriptionsByName = false;

      _logger.Debug()?.Invoke($"condition 12 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");
      }

      if (hasSubscriptionsById || hasSubscriptionsByName) {
      _logger.Debug()?.Invoke($"condition 13 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");

      // With subscriptions wanted but the device not yet connected, true is returned so
      // ConnectHandler connects it. The resulting network-state change comes back here and starts
      // processing then.
      if (handler.PhysicalDevice is not null && handler.PhysicalDevice.IsConnected)
      StartSubscriptions(handler, marked, hasSubscriptionsById, hasSubscriptionsByName);
      return true;
      }

      _logger.Debug()?.Invoke($"Finish : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {hasSubscriptionsById} byName = {hasSubscriptionsByName}");

      return false;
    }

    /// <summary>
    /// Looks the device name up as an asset in both subscription caches. An empty name or a missing
    /// cache counts as no relation.
    /// </summary>
    private bool HasSubscriptionsByName(DiscoveryCacheHandler handler)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (string.IsNullOrEmpty(handler.DiscoveryInfo?.Name)) return false;

      if (_subscriptionCache != null && _subscriptionCache.HasRelation(handler.DiscoveryInfo.Name))
      return true;

      if (_subscriptionCachePoll != null && _subscriptionCachePoll.HasRelation(handler.DiscoveryInfo.Name))
      return true;

      return false;
    }

    /// <summary>
    /// Same as HasSubscriptionsByName but for the asset "$." plus the id; a device with id "a1" is
    /// looked up as "$.a1".
    /// </summary>
    private bool HasSubscriptionsById(DiscoveryCacheHandler handler)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      if (string.IsNullOrEmpty(handler.DiscoveryInfo?.Id)) return false;

      if (_subscriptionCache != null && _subscriptionCache.HasRelation("$." + handler.DiscoveryInfo.Id))
      return true;

      if (_subscriptionCachePoll != null && _subscriptionCachePoll.HasRelation("$." + handler.DiscoveryInfo.Id))
      return true;

      return false;
    }

    /// <summary>
    /// Starts only the kinds asked for that are not already running, and adds the handler to the
    /// processing set when it was not there.
    /// </summary>
    private void StartSubscriptions(DiscoveryCacheHandler handler, bool marked, bool byId, bool byName)
    {
      _logger.Debug()?.Invoke($"Start : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      // Dropping kinds already running keeps a second call from subscribing the same parameters
      // and polls twice.
      byId = byId && handler.IsProcessingSubscriptionsById == false;
      byName = byName && handler.IsProcessingSubscriptionsByName == false;
      _logger.Debug()?.Invoke($"condition 1 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      if (byId || byName) {
      _logger.Debug()?.Invoke($"condition 2 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      // By-id processing is switched on whenever any kind starts, so by-name processing never runs
      // alone. By-name processing is recorded only by storing the name in
      // ProcessingSubscriptionsAsset; this class never assigns IsProcessingSubscriptionsByName
      // itself.
      handler.IsProcessingSubscriptionsById = true;
      if (byName)
      handler.ProcessingSubscriptionsAsset = handler.DiscoveryInfo.Name;

      // The asset is set before this call because SubscribeConfigurationParameters reads
      // IsProcessingSubscriptionsByName to decide whether the device name has to be watched.
      SubscribeConfigurationParameters(handler);
      SubscribeParametersNonPoll(handler, byId, byName);
      SubscribeParametersPoll(handler, byId, byName);
      }

      _logger.Debug()?.Invoke($"condition 3 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      // Only a handler that was outside the set and now processes something is added. One already
      // marked is left as it is, so the paired event is written once.
      if (marked == false && (handler.IsProcessingSubscriptionsById || handler.IsProcessingSubscriptionsByName)) {
      _logger.Debug()?.Invoke($"condition 4 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      if (_processingDevices.TryAdd(handler, handler)) {
      marked = _processingDevices.ContainsKey(handler);
      _logger.Debug()?.Invoke($"condition 5 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      _localEventLog?.LogPairedToDevice(handler.DiscoveryInfo.Name, handler.DiscoveryInfo.Id);

      // The processing set just grew, which may let TCP discovery be switched off.
      UpdateLazyTcpDiscos();
      }
      }

      _logger.Debug()?.Invoke($"Finish : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");
    }

    /// <summary>
    /// Stops only the kinds asked for that are running. It takes the handler out of the processing
    /// set when the caller says it was marked and no kind is left running.
    /// </summary>
    private void StopSubscriptions(DiscoveryCacheHandler handler, bool marked, bool byId, bool byName)
    {
      _logger.Debug()?.Invoke($"Start : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      // Kinds not running are dropped, so stopping something already stopped neither unsubscribes
      // nor touches state.
      byId = byId && handler.IsProcessingSubscriptionsById;
      byName = byName && handler.IsProcessingSubscriptionsByName;
      _logger.Debug()?.Invoke($"condition 1 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      if (byId || byName) {
      _logger.Debug()?.Invoke($"condition 2 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      // All unsubscribes run before the state is cleared below. The by-name unsubscribe looks up
      // ProcessingSubscriptionsAsset, which still holds the name processing started with even when
      // the device has since been renamed.
      UnsubscribeConfigurationParameters(handler);
      UnsubscribeParametersNonPoll(handler, byId, byName);
      UnsubscribeParametersPoll(handler, byId, byName);

      // Only the requested kinds are cleared. A handler that keeps its by-id processing gets its
      // configuration parameters back, without the device name that only by-name processing
      // watches.
      if (byId) handler.IsProcessingSubscriptionsById = false;
      if (byName) handler.ProcessingSubscriptionsAsset = default;
      if (handler.IsProcessingSubscriptionsById) SubscribeConfigurationParameters(handler);
      byId = byName = false;
      }

      _logger.Debug()?.Invoke($"condition 3 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      // The paired-device event log gets an unpaired entry only when the handler was actually in
      // the set.
      if (marked && handler.IsProcessingSubscriptionsById == false && handler.IsProcessingSubscriptionsByName == false) {
      _logger.Debug()?.Invoke($"condition 4 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      if (_processingDevices.Remove(handler)) {
      _logger.Debug()?.Invoke($"condition 5 : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");

      _localEventLog?.LogUnpairedFromDevice(handler.DiscoveryInfo.Name, handler.DiscoveryInfo.Id);
      }
      }

      _logger.Debug()?.Invoke($"Finish : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} marked = {marked} byId = {byId} byName = {byName}");
    }

    /// <summary>
    /// Gathers the non-poll parameters the subscription cache holds for the device's id asset and,
    /// when asked, its name asset, and subscribes them on the handler in one call. Nothing is sent
    /// when the list is empty.
    /// </summary>
    private void SubscribeParametersNonPoll(DiscoveryCacheHandler handler, bool byId, bool byName)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} byId = {byId} byName = {byName}");

      List<AssetPathFormat> parameters;
      // The NoLock reads are done while holding the cache's own SyncLock, so both lists come from
      // one consistent state.
      lock (_subscriptionCache.SyncLock) {
      var parametersById = !byId ? [] : _subscriptionCache.GetParametersNoLock("$." + handler.DiscoveryInfo.Id);
      var parametersByName = !byName ? [] : _subscriptionCache.GetParametersNoLock(handler.DiscoveryInfo.Name);
      // Union drops parameters that appear under both the id and the name, so each one is
      // subscribed once.
      parameters = parametersByName.Union(parametersById).ToList();
      }
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} byId = {byId} byName = {byName} count = {parameters.Count}");

      if (parameters.Count > 0) handler.SubscribeParameters(parameters);
    }

    private void UnsubscribeParametersNonPoll(DiscoveryCacheHandler handler, bool byId, bool byName)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} byId = {byId} byName = {byName}");

      List<AssetPathFormat> parameters;
      lock (_subscriptionCache.SyncLock) {
      var parametersById = !byId ? [] : _subscriptionCache.GetParametersNoLock("$." + handler.DiscoveryInfo.Id);
      // Uses the stored processing asset rather than the current name, so a renamed device still
      // has the parameters of its old name removed.
      var parametersByName = !byName ? [] : _subscriptionCache.GetParametersNoLock(handler.ProcessingSubscriptionsAsset);
      parameters = parametersByName.Union(parametersById).ToList();
      }
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} byId = {byId} byName = {byName} count = {parameters.Count}");

      if (parameters.Count > 0) handler.UnsubscribeParameters(parameters);
    }

    /// <summary>
    /// Poll entries for the id and, when asked, the name asset are joined with Concat, which keeps
    /// duplicates, and subscribed on the handler in one call.
    /// </summary>
    private void SubscribeParametersPoll(DiscoveryCacheHandler handler, bool byId, bool byName)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} byId = {byId} byName = {byName}");

      List<SubscriptionCacheTypes.Poll> parameters;
      lock (_subscriptionCachePoll.SyncLock) {
      var parametersById = !byId ? [] : _subscriptionCachePoll.GetPolls("$." + handler.DiscoveryInfo.Id);
      var parametersByName = !byName ? [] : _subscriptionCachePoll.GetPolls(handler.DiscoveryInfo.Name);
      parameters = parametersByName.Concat(parametersById).ToList();
      }
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} byId = {byId} byName = {byName} count = {parameters.Count}");

      if (parameters.Count > 0) handler.SubscribePolls(parameters);
    }

    private void UnsubscribeParametersPoll(DiscoveryCacheHandler handler, bool byId, bool byName)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} byId = {byId} byName = {byName}");

      List<string> parameters;
      lock (_subscriptionCachePoll.SyncLock) {
      var parametersById = !byId ? [] : _subscriptionCachePoll.GetPolls("$." + handler.DiscoveryInfo.Id);
      // As with the non-poll unsubscribe, the name side uses the stored processing asset, and only
      // the poll keys are passed on.
      var parametersByName = !byName ? [] : _subscriptionCachePoll.GetPolls(handler.ProcessingSubscriptionsAsset);
      parameters = parametersByName.Concat(parametersById).Select(elem => elem.Key).ToList();
      }
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset} byId = {byId} byName = {byName} count = {parameters.Count}");

      if (parameters.Count > 0) handler.UnsubscribePolls(parameters);
    }

    /// <summary>
    /// Notify callback for non-poll subscription changes. Entries are grouped per handler, TCP
    /// discovery is re-evaluated once for the batch, and then each affected handler is updated.
    /// </summary>
    private void SubscribeParametersNotifyNonPoll(NotifyChange change, List<SubscribeNotifyInfo> infos)
    {
      _logger.Debug()?.Invoke($"change = {change} infos = {infos.Count} : {string.Join(", ", infos)}");

      var handlers = ProcessSubscriptionsNonPoll(change, infos);
      if (handlers.Count == 0) return;

      UpdateLazyTcpDiscos();
      foreach (var (handler, pfs) in handlers) {
      // A processing handler takes the added or removed parameters directly. A handler not yet
      // processing is only re-evaluated on Add, since a removal gives it nothing to stop.
      if (_processingDevices.TryGetValue(handler, out var handlerProcessing)) {
      if (change == NotifyChange.Add) handlerProcessing.SubscribeParameters(pfs);
      else if (change == NotifyChange.Remove) handlerProcessing.UnsubscribeParameters(pfs);
      // A first subscription by name on a handler processing only by id starts its by-name kind.
      if (change == NotifyChange.Add && !handlerProcessing.IsProcessingSubscriptionsByName) CheckConnection(handler);
      }
      else if (change == NotifyChange.Add) {
      // The first subscription for a known but idle device may start its processing and trigger a
      // connect.
      CheckConnection(handler);
      }
      }
    }

    /// <summary>
    /// Notify callback for poll subscription changes; it follows the same flow as the non-poll one,
    /// with separate added and removed lists.
    /// </summary>
    private void SubscribeParametersNotifyPoll(NotifyChange change, List<SubscribeNotifyPollInfo> infos)
    {
      _logger.Debug()?.Invoke($"change = {change} infos = {infos.Count} : {string.Join(", ", infos)}");

      var handlers = ProcessSubscriptionsPoll(change, infos);
      if (handlers.Count == 0) return;

      UpdateLazyTcpDiscos();
      foreach (var (handler, p) in handlers) {
      var (added, removed) = p;
      if (_processingDevices.TryGetValue(handler, out var handlerProcessing)) {
      // A key both added and removed in the same batch is dropped from both lists. With added {A,
      // B} and removed {B, C}, A is subscribed, C is unsubscribed and B is left alone.
      var addedFiltered = added.ExceptBy(removed, elem => elem.Key).ToList();
      var removedFiltered = removed.Except(added.Select(elem => elem.Key)).ToList();
      // Removals go first, so a poll that is replaced under the same key cannot be unsubscribed
      // after its replacement was subscribed.
      if (removedFiltered.Count != 0) handlerProcessing.UnsubscribePolls(removedFiltered);
      if (addedFiltered.Count != 0) handlerProcessing.SubscribePolls(addedFiltered);
      if (change == NotifyChange.Add && !handlerProcessing.IsProcessingSubscriptionsByName) CheckConnection(handler);
      }
      else if (change == NotifyChange.Add) {
      CheckConnection(handler);
      }
      }
    }

    /// <summary>
    /// Turns raw notify entries into a per-handler list of parameter formats, claiming every entry
    /// it maps to a known device.
    /// </summary>
    private Dictionary<DiscoveryCacheHandler, List<AssetPathFormat>> ProcessSubscriptionsNonPoll(NotifyChange change, List<SubscribeNotifyInfo> infos)
    {
      _logger.Debug()?.Invoke($"infos = {infos.Count}");

      var handlers = new Dictionary<DiscoveryCacheHandler, List<AssetPathFormat>>();
      for (var i = 0; i < infos.Count; i++) {
      // Entries already claimed, or whose result is not SubscriberAndAsset, are left for other
      // consumers of the same list.
      if (infos[i].Handled || infos[i].Result.Result != SubscriptionCacheTypes.Result.SubscriberAndAsset) continue;

      var subscription = infos[i].Result.Subscription;
      // The bare "$" asset belongs to no single device, so it is never routed to a handler.
      if (subscription is null || string.Equals(subscription.Asset, "$", StringComparison.Ordinal)) continue;

      // Looked up among all known devices, not only processing ones, so a subscription for an idle
      // device still reaches it. The "$." id match ignores case, the name match does not.
      var handler = subscription.Asset.StartsWith("$.") == true ? _devices.FirstOrDefault(elem => string.Equals(elem.Value.DiscoveryInfo.Id, subscription.Asset[2..], StringComparison.OrdinalIgnoreCase)).Value : _devices.FirstOrDefault(elem => string.Equals(elem.Value.DiscoveryInfo.Name, subscription.Asset, StringComparison.Ordinal)).Value;
      if (handler is null) continue;

      // Marking the entry handled tells any later pass over the same list that checks Handled to
      // skip it.
      infos[i].Handled = true;

      if (!handlers.TryGetValue(handler, out var p)) handlers[handler] = p = new List<AssetPathFormat>();

      p.Add(subscription.AssetPathFormat);
      }

      return handlers;
    }

    /// <summary>
    /// Like ProcessSubscriptionsNonPoll, but collects added poll entries and removed poll keys
    /// separately for each handler.
    /// </summary>
    private Dictionary<DiscoveryCacheHandler, (List<SubscriptionCacheTypes.Poll> Added, List<string> Removed)> ProcessSubscriptionsPoll(NotifyChange change, List<SubscribeNotifyPollInfo> infos)
    {
      _logger.Debug()?.Invoke($"infos = {infos.Count}");

      var handlers = new Dictionary<DiscoveryCacheHandler, (List<SubscriptionCacheTypes.Poll> Added, List<string> Removed)>();
      for (var i = 0; i < infos.Count; i++) {
      if (infos[i].Handled || infos[i].Result.Result != SubscriptionCacheTypes.Result.SubscriberAndAsset) continue;

      var subscription = infos[i].Result.Subscription;
      if (subscription is null || string.Equals(subscription.Asset, "$", StringComparison.Ordinal)) continue;

      var handler = subscription.Asset.StartsWith("$.") == true ? _devices.FirstOrDefault(elem => string.Equals(elem.Value.DiscoveryInfo.Id, subscription.Asset[2..], StringComparison.OrdinalIgnoreCase)).Value : _devices.FirstOrDefault(elem => string.Equals(elem.Value.DiscoveryInfo.Name, subscription.Asset, StringComparison.Ordinal)).Value;
      if (handler is null) continue;

      infos[i].Handled = true;

      if (!handlers.TryGetValue(handler, out var p)) handlers[handler] = p = ([], []);

      // One entry can carry an addition, a removal or both; each side is added only when present.
      if (infos[i].Result.Added is not null) p.Added.Add(infos[i].Result.Added);
      if (infos[i].Result.Removed is not null) p.Removed.Add(infos[i].Result.Removed);
      }

      return handlers;
    }

    /// <summary>
    /// Watches the device version always and the device name only during by-name processing. Both
    /// are registered in the subscription cache under this cache's subscriber id and the asset "$."
    /// plus id.
    /// </summary>
    private void SubscribeConfigurationParameters(DiscoveryCacheHandler handler)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      {
      // The name is seeded from discovery data, so the device's first name report is compared
      // instead of just stored. If discovery said "Pump" and the device reports "Tank", that
      // counts as a rename at once.
      _configurationParametersValues[$"{handler.DiscoveryInfo.Id}|/configuration/device/name|string"] = JsonSerializer.SerializeToElement(handler.DiscoveryInfo.Name);
      if (handler.IsProcessingSubscriptionsByName) SubscribeConfigurationParameter("/configuration/device/name", "string");
      }
      // The version is not seeded, so its first report is only stored and a later different value
      // counts as a change.
      SubscribeConfigurationParameter("/version", "string");

      void SubscribeConfigurationParameter(string path, string format)
      {
      _logger.Debug()?.Invoke($"subscriber = {_configurationParametersSubscriberId} asset = {handler.DiscoveryInfo.Id} path = {path} format = {format} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");
      _subscriptionCache.Add(_configurationParametersSubscriberId, "$." + handler.DiscoveryInfo.Id, path, format, value => ConfigurationParameterChanged(handler, path, format, value));
      }
    }

    /// <summary>
    /// Removes both watches and both stored values, even when the name watch was never added
    /// because by-name processing was off.
    /// </summary>
    private void UnsubscribeConfigurationParameters(DiscoveryCacheHandler handler)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      UnsubscribeParameter("/configuration/device/name", "string");
      UnsubscribeParameter("/version", "string");

      _configurationParametersValues.TryRemove($"{handler.DiscoveryInfo.Id}|/configuration/device/name|string", out var _);
      _configurationParametersValues.TryRemove($"{handler.DiscoveryInfo.Id}|/version|string", out var _);

      void UnsubscribeParameter(string path, string format)
      {
      _logger.Debug()?.Invoke($"subscriber = {_configurationParametersSubscriberId} asset = {handler.DiscoveryInfo.Id} path = {path} format = {format} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");
      _subscriptionCache.Remove(_configurationParametersSubscriberId, "$." + handler.DiscoveryInfo.Id, path, format);
      }
    }

    /// <summary>
    /// Called by the subscription cache whenever a watched configuration value arrives. The first
    /// value is stored, an equal value is ignored, and a different value is handled as a rename or
    /// a version change.
    /// </summary>
    private void ConfigurationParameterChanged(DiscoveryCacheHandler handler, string path, string format, JsonElement value)
    {
      _logger.Debug()?.Invoke($"id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} ip = {handler.DiscoveryInfo?.Ip}:{handler.DiscoveryInfo?.Port} path = {path} format = {format} value = {value} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      var id = handler.DiscoveryInfo.Id + '|' + path + '|' + format;
      // No stored value yet, so the value becomes the baseline and nothing is stopped.
      if (_configurationParametersValues.TryGetValue(id, out var oldValue) == false) {
      _logger.Debug()?.Invoke($"initialize : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} path = {path} format = {format} value = {value} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");
      _configurationParametersValues[id] = value;
      }
      else if (JsonElement.DeepEquals(value, oldValue)) {
      // DeepEquals compares JSON structure and contents, so a repeated report of the same value
      // has no effect.
      _logger.Debug()?.Invoke($"equal : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} path = {path} format = {format} value = {value} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");
      }
      else {
      _logger.Debug()?.Invoke($"change : id = {handler.DiscoveryInfo?.Id} name = {handler.DiscoveryInfo?.Name} path = {path} format = {format} value = {value} oldValue = {oldValue} IsProcessingSubscriptionsById = {handler.IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {handler.IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {handler.ProcessingSubscriptionsAsset}");

      _configurationParametersValues[id] = value;
      // A renamed device may no longer match the name its subscriptions were made for, so only the
      // by-name kind stops and by-id processing continues. This path runs on the subscription
      // cache's thread, hence the notifier's lock around the table changes.
      if (path == "/configuration/device/name") {
      lock (_subscribeParametersNotify.SyncLock) {
      var processing = _processingDevices.ContainsKey(handler);
      _localEventLog?.LogPairedDeviceChangedItsName(handler.DiscoveryInfo.Id, value.ToString(), oldValue.ToString());
      StopSubscriptions(handler, processing, false, true);
      DisconnectHandler(handler, false);
      }
      }
      else if (path == "/version") {
      lock (_subscribeParametersNotify.SyncLock) {
      var processing = _processingDevices.ContainsKey(handler);
      _localEventLog?.LogPairedDeviceChangedItsVersion(handler.DiscoveryInfo.Id, value.ToString(), oldValue.ToString());
      // A version change stops all processing and tries a non-forced disconnect. A later
      // network-state change will bring the handler back through CheckConnection with fresh
      // subscriptions.
      StopSubscriptions(handler, processing, true, true);
      DisconnectHandler(handler, false);
      }
      }
      }
    }

    /// <summary>
    /// Reacts to the two persisted settings this cache reads at start-up; any other setting is
    /// ignored.
    /// </summary>
    private void ConfigurationManagerChangedPersistent(string state, JsonNode value)
    {
     _logger.Debug()?.Invoke($"state = {state} value = {value}");

     if (string.Equals(state, "Network/LazyTcpDisco", StringComparison.Ordinal)) {
     // Only a value deeply equal to JsonExtensions.ValueTrue turns lazy TCP discovery on; any
     // other value turns it off.
     SetLazyTcpDisco(JsonNode.DeepEquals(value, JsonExtensions.ValueTrue));
     }
     else if (string.Equals(state, "Application/PollInterval", StringComparison.Ordinal)) {
     // The same clamp as at start-up, so a new value of 5 gives 20 and 5000 gives 1000.
     _pollInterval = Math.Clamp(value.GetVariant(DeviceDefinitions.PollInterval), 20, 1000);
     }
    }

    /// <summary>
    /// Public so other code can switch the mode directly. Turning it on re-evaluates straight away;
    /// turning it off always re-enables TCP discovery.
    /// </summary>
    public void SetLazyTcpDisco(bool on)
    {
      lock (_syncLock) lock (_subscribeParametersNotify?.SyncLock ?? _syncLock) {
      _logger.Debug()?.Invoke($"_lazyTcpDisco = {_lazyTcpDisco} on = {on}");

      _lazyTcpDisco = on;
      if (_lazyTcpDisco) UpdateLazyTcpDiscos();
      else _localDeviceHost?.Device?.DiscoveryService?.EnableTcpDisco();
      }
    }

    /// <summary>
    /// Switches TCP discovery off only when every device-specific asset that has subscriptions is
    /// served by a processing handler, and on otherwise. Callers inside this class reach it while
    /// holding the notifier's lock.
    /// </summary>
    public void UpdateLazyTcpDiscos()
    {
      _logger.Debug()?.Invoke($"_lazyTcpDisco = {_lazyTcpDisco}");

      if (_lazyTcpDisco == false) return;

      // Assets are taken from both caches. The bare "$" and assets starting with "#." are left
      // out, so only assets naming one device by id or name count.
      var caches = new HashSet<string>((_subscriptionCache?.GetAssetsNoLock() ?? []).Union(_subscriptionCachePoll?.GetAssetsNoLock()??[]).Where(elem => string.Equals(elem, "$", StringComparison.Ordinal) == false).Where(elem => elem.StartsWith("#.", StringComparison.Ordinal) == false));
      _logger.Debug()?.Invoke($"_lazyTcpDisco = {_lazyTcpDisco} subscription caches assets = {caches.Count} : {string.Join(", ", caches)}");

      var processing = new HashSet<string>();
      // Each processing handler contributes its "$." id and its name. The sets use default
      // case-sensitive string equality, so the id must match exactly here.
      processing.UnionWith(_processingDevices.Where(elem => string.IsNullOrEmpty(elem.Key.DiscoveryInfo?.Id) == false).Select(elem => "$." + elem.Key.DiscoveryInfo.Id));
      processing.UnionWith(_processingDevices.Where(elem => string.IsNullOrEmpty(elem.Key.DiscoveryInfo?.Name) == false).Select(elem => elem.Key.DiscoveryInfo.Name));
      _logger.Debug()?.Invoke($"_lazyTcpDisco = {_lazyTcpDisco} processing assets = {processing.Count} : {string.Join(", ", processing)}");

      // With subscribed assets {"$.a1", "Pump"} and one processing handler with id "a1" named
      // "Pump", every asset is covered, so TCP discovery is switched off. A new subscription to
      // "Tank" with no handler serving it turns it back on. It also stays on when either set is
      // empty.
      if (caches.Count > 0 && processing.Count > 0 && caches.IsSubsetOf(processing))
      _localDeviceHost?.Device?.DiscoveryService?.DisableTcpDisco();
      else
      _localDeviceHost?.Device?.DiscoveryService?.EnableTcpDisco();
    }
  }
}
