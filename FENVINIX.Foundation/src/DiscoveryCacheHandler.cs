/*
 * Mirrors one discovered device into the shared subscription caches and serializes the writes sent
 * to it. The owning DiscoveryCache builds the handler, then InitializeDependencies and
 * InitializeData attach services and a device, and UpdateData refreshes a state snapshot and
 * publishes it under a "#." asset. Parameter and poll subscriptions publish device values under
 * "$." plus the device id, under ProcessingSubscriptionsAsset, or under both. Each poll loops
 * through the shared poll router and a timed re-poll until a guard stops it. Commands and
 * parameter writes each have their own lock, pending list, task chain and event, so only one
 * request of each kind is in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
    /// <summary>
    /// Lifecycle methods take _syncLock, while the command and parameter paths use their own locks,
    /// so a slow device write does not block a state update.
    /// </summary>
    public class DiscoveryCacheHandler : ISupportSetParameters, ISupportExecuteCommand
    {
        #region Variable

        private readonly ILogger _logger;
        private readonly DiscoveryCache _discoveryCache;
        /// <summary>
        /// These four services are resolved by InitializeDependencies and set back to null by
        /// UninitializeDependencies; callbacks copy them into locals and null-check them so late
        /// device replies after teardown turn into no-ops.
        /// </summary>
        private ISupportParameterInformation _supportParameterInformation;
        private SubscriptionCache _subscriptionCache;
        private SubscriptionCachePoll _subscriptionCachePoll;
        private LocalEventLog _localEventLog;

        /// <summary>
        /// Guards the lifecycle methods and UpdateData only; the queue state below has its own
        /// locks.
        /// </summary>
        private readonly Object _syncLock = new Object();
        /// <summary>
        /// A fresh random id per handler, used as the subscriber under which the "#." entries are
        /// added, so two handlers never share that registration.
        /// </summary>
        private string _subscriberId = Guid.NewGuid().ToString();
        /// <summary>
        /// Set only after every "#." entry was added and cleared by ClearSubscriptionCache, so the
        /// stub is built at most once per lifetime of the data.
        /// </summary>
        private bool _discoSubscriptionCacheStubCreated = false;

        #endregion

        #region Constructor

        /// <summary>
        /// The DiscoveryCache reference is kept after construction because the poll methods use its
        /// _pollRouter and _pollInterval.
        /// </summary>
        public DiscoveryCacheHandler(DiscoveryCache discoveryCache)
        {
            _discoveryCache = discoveryCache;
            _logger = _discoveryCache._loggerFactory?.CreateLogger<DiscoveryCacheHandler>();

            _logger.Debug()?.Invoke("");
        }

        #endregion

        #region Property

        /// <summary>
        /// Null before InitializeData, after UninitializeData, and from the moment UpdateData sees
        /// a Lost state; every device call first copies it to a local and checks it.
        /// </summary>
        public IDiscoveredDevice PhysicalDevice { get; private set; } = null;
        public DateTime? DiscoveryInfoTime { get; private set; } = null;
        /// <summary>
        /// A bit mask saying which DiscoveryInfo fields the device reported; UpdateDisco publishes
        /// only the identity fields whose bits are set.
        /// </summary>
        public DiscoveryInfoMask? DiscoveryInfoMask { get; private set; } = null;
        public DiscoveryInfo DiscoveryInfo { get; private set; } = null;
        /// <summary>
        /// Copied from the device on each UpdateData, so it keeps the last known state even after
        /// PhysicalDevice has been dropped.
        /// </summary>
        public DeviceDefinitions.NetworkState NetworkState { get; private set; } = DeviceDefinitions.NetworkState.Undefined;
        public DeviceDefinitions.NetworkState PreviousNetworkState { get; private set; } = DeviceDefinitions.NetworkState.Undefined;

        #endregion

        #region Sets the dependencies and values

        /// <summary>
        /// GetService returns null for a service that is not registered, and the methods that use
        /// these fields check for null, so a missing service only disables the related publishing.
        /// </summary>
        internal void InitializeDependencies(IServiceProvider serviceProvider)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset}");

                // The only place _supportParameterInformation is set; SetParameterInitiateQueue
                // reads it to decide whether pending parameter writes may be merged.
                _supportParameterInformation = serviceProvider.GetService<ISupportParameterInformation>();
                _subscriptionCache = serviceProvider.GetService<SubscriptionCache>();
                _subscriptionCachePoll = serviceProvider.GetService<SubscriptionCachePoll>();
                _localEventLog = serviceProvider.GetService<LocalEventLog>();
            }
        }

        /// <summary>
        /// After this call, subscription and poll callbacks from the device return early because
        /// their cache fields are null.
        /// </summary>
        internal void UninitializeDependencies()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset}");

                _supportParameterInformation = null;
                _subscriptionCache = null;
                _subscriptionCachePoll = null;
                _localEventLog = null;
            }
        }

        internal void InitializeData(IDiscoveredDevice device)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"id = {device?.DiscoveryInfo?.Id} name = {device?.DiscoveryInfo?.Name} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset}");

                // The callbacks are attached before the first UpdateData, so pushed values and
                // poll results that arrive after the initial publish already reach this handler.
                PhysicalDevice = device;
                PhysicalDevice.PublishParametersCallback = PublishParametersCallback;
                PhysicalDevice.PollCallback = RoutePollCallback;

                // Runs inside the same lock, so the first snapshot and the "#." stub are created
                // before another lifecycle call can interleave.
                UpdateData();
            }
        }

        internal void UninitializeData()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset}");

                // Clearing the pending writes first also signals both events, so any queued
                // processing step that is blocked waiting for a device reply is released.
                SetParameterReset();
                ExecuteCommandReset();

                // Must run before DiscoveryInfo and ProcessingSubscriptionsAsset are cleared
                // below, because it builds the asset keys to remove from them.
                ClearSubscriptionCache();

                PhysicalDevice = null;

                // Together with setting ProcessingSubscriptionsAsset to null, this switches off
                // both subscription modes, so later device callbacks publish nothing.
                IsProcessingSubscriptionsById = false;
                ProcessingSubscriptionsAsset = null;

                NetworkState = DeviceDefinitions.NetworkState.Undefined;
                PreviousNetworkState = DeviceDefinitions.NetworkState.Undefined;
                DiscoveryInfoTime = null;
                DiscoveryInfoMask = null;
                DiscoveryInfo = null;
            }
        }

        /// <summary>
        /// Takes a snapshot of the device's state and publishes it. On a Lost state the device
        /// reference is dropped before the publish, so the "#." entries receive the Lost state with
        /// -1 connection flags.
        /// </summary>
        internal void UpdateData()
        {
            // Takes _syncLock so the snapshot fields below are not replaced while UninitializeData
            // clears them.
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"id = {PhysicalDevice?.DiscoveryInfo?.Id} name = {PhysicalDevice?.DiscoveryInfo?.Name} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset}");

                // With no device there is nothing to read; this is also the case after an earlier
                // Lost state dropped the reference.
                if (PhysicalDevice == null)
                    return;

                // All five snapshot values are copied together, so UpdateDisco publishes one
                // consistent view of the device.
                NetworkState = PhysicalDevice.NetworkState;
                PreviousNetworkState = PhysicalDevice.PreviousNetworkState;
                DiscoveryInfoTime = PhysicalDevice.DiscoveryInfoTime;
                DiscoveryInfoMask = PhysicalDevice.DiscoveryInfoMask;
                DiscoveryInfo = PhysicalDevice.DiscoveryInfo;

                if (NetworkState == DeviceDefinitions.NetworkState.Lost)
                {
                    _logger.Debug()?.Invoke($"lost : id = {DiscoveryInfo.Id} name = {DiscoveryInfo.Name} ip = {DiscoveryInfo.Ip}:{DiscoveryInfo.Port}");
                    // Dropping the reference means the device calls in the command, parameter and
                    // poll paths stop, and UpdateDisco publishes -1 for every connection flag.
                    PhysicalDevice = null;
                }

                // Retried on every update until it succeeds, because the stub needs a complete
                // snapshot with a non-empty id and a resolved subscription cache.
                CreateDiscoSubscriptionCacheStub();
                UpdateDisco();

                // Pending writes are discarded when the device is gone or its IsConnected value
                // changed since the previous state, so nothing queued for an earlier connection is
                // sent to a new one.
                if (PhysicalDevice == null || PhysicalDevice.PreviousIsConnected != PhysicalDevice.IsConnected)
                {
                    SetParameterReset();
                    ExecuteCommandReset();
                }
            }
        }

        /// <summary>
        /// Adds 12 entries under "#." plus the id, 7 typed "number" and 5 typed "string", matching
        /// the names that UpdateDisco publishes.
        /// </summary>
        private void CreateDiscoSubscriptionCacheStub()
        {
            if (_discoSubscriptionCacheStubCreated)
                return;

            _logger.Debug()?.Invoke("id = " + PhysicalDevice?.DiscoveryInfo?.Id + " name = " + PhysicalDevice?.DiscoveryInfo?.Name);


            // Checked after the flag so a missing cache leaves the flag false and the stub is
            // built on a later update once dependencies exist.
            if (_subscriptionCache == null)
                return;

            // The same guards as UpdateDisco; without a time, a mask and an info object there is
            // no snapshot to describe.
            if (!DiscoveryInfoTime.HasValue || !DiscoveryInfoMask.HasValue || DiscoveryInfo == null)
                return;

            if (string.IsNullOrEmpty(DiscoveryInfo.Id))
                return;


            // For example an id of "abc" gives the asset "#.abc"; the "#." prefix keeps this
            // device state apart from the "$." value entries.
            var discoAsset = $"#.{DiscoveryInfo.Id}";

            // The connection flags and the time are numeric, because UpdateDisco publishes them as
            // -1, 0, 1 or a tick count.
            _subscriptionCache.Add(_subscriberId, discoAsset, "IsConnected", "number", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "IsDirectlyConnected", "number", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "IsProxyConnected", "number", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "IsRedundantlyConnected", "number", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "IsFullyConnected", "number", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "IsStaticRoute", "number", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "DiscoveryInfoTime", "number", null, null);


            // The identity fields and the state name are strings.
            _subscriptionCache.Add(_subscriberId, discoAsset, "ip", "string", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "mode", "string", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "state", "string", null, null);

            _subscriptionCache.Add(_subscriberId, discoAsset, "guid", "string", null, null);
            _subscriptionCache.Add(_subscriberId, discoAsset, "name", "string", null, null);


            // Set last so an exception during the adds leaves the stub to be retried.
            _discoSubscriptionCacheStubCreated = true;
        }

        /// <summary>
        /// Removes the entries of each subscription mode that is active, plus the "#." stub, from
        /// both the value cache and the poll cache.
        /// </summary>
        private void ClearSubscriptionCache()
        {
            _logger.Debug()?.Invoke($"id = {PhysicalDevice?.DiscoveryInfo?.Id} name = {PhysicalDevice?.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} _discoSubscriptionCacheStubCreated = {_discoSubscriptionCacheStubCreated}");


            // Entries kept by device id are stored under "$." plus the id, the same key the
            // subscription callbacks publish to.
            if (IsProcessingSubscriptionsById)
            {
                if (!string.IsNullOrEmpty(DiscoveryInfo?.Id))
                {
                    _subscriptionCache?.RemoveSubscriptionsForAsset("$." + DiscoveryInfo.Id);
                    _subscriptionCachePoll?.RemoveSubscriptionsForAsset("$." + DiscoveryInfo.Id);
                }
            }

            // In named mode ProcessingSubscriptionsAsset is itself the cache key.
            if (IsProcessingSubscriptionsByName)
            {
                _subscriptionCache?.RemoveSubscriptionsForAsset(ProcessingSubscriptionsAsset);
                _subscriptionCachePoll?.RemoveSubscriptionsForAsset(ProcessingSubscriptionsAsset);
            }

            // The flag is cleared only when an id was available to build the key; with no id it
            // stays set and the stub entries are not removed.
            if (_discoSubscriptionCacheStubCreated)
            {
                if (!string.IsNullOrEmpty(DiscoveryInfo?.Id))
                {
                    _subscriptionCache?.RemoveSubscriptionsForAsset("#." + DiscoveryInfo.Id);
                    _subscriptionCachePoll?.RemoveSubscriptionsForAsset("#." + DiscoveryInfo.Id);

                    _discoSubscriptionCacheStubCreated = false;
                }
            }
        }

        /// <summary>
        /// Publishes the snapshot under "#." plus the id; state and connection values always go
        /// out, identity fields only when their mask bits are set.
        /// </summary>
        private void UpdateDisco()
        {
            _logger.Debug()?.Invoke($"id = {PhysicalDevice?.DiscoveryInfo?.Id} name = {PhysicalDevice?.DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} _discoSubscriptionCacheStubCreated = {_discoSubscriptionCacheStubCreated}");

            // Returns quietly when dependencies are not attached or the snapshot is incomplete,
            // the same guards CreateDiscoSubscriptionCacheStub uses.
            if (_subscriptionCache == null)
                return;

            if (!DiscoveryInfoTime.HasValue || !DiscoveryInfoMask.HasValue || DiscoveryInfo == null)
                return;

            if (string.IsNullOrEmpty(DiscoveryInfo.Id))
                return;


            var discoAsset = $"#.{DiscoveryInfo.Id}";

            // The state is published as the enum member name, for example "Lost".
            _subscriptionCache.Publish(discoAsset, "state", "string", JsonSerializer.SerializeToElement(NetworkState.ToString()));

            // Each flag maps to 1 for true, 0 for false, and -1 when the device reference was
            // dropped; for example a device that is connected but not directly connected gives
            // IsConnected 1 and IsDirectlyConnected 0.
            _subscriptionCache.Publish(discoAsset, "IsConnected", "number", JsonSerializer.SerializeToElement(PhysicalDevice == null ? -1 : (PhysicalDevice.IsConnected ? 1 : 0)));
            _subscriptionCache.Publish(discoAsset, "IsDirectlyConnected", "number", JsonSerializer.SerializeToElement(PhysicalDevice == null ? -1 : (PhysicalDevice.IsDirectlyConnected ? 1 : 0)));
            _subscriptionCache.Publish(discoAsset, "IsProxyConnected", "number", JsonSerializer.SerializeToElement(PhysicalDevice == null ? -1 : (PhysicalDevice.IsProxyConnected ? 1 : 0)));
            _subscriptionCache.Publish(discoAsset, "IsRedundantlyConnected", "number", JsonSerializer.SerializeToElement(PhysicalDevice == null ? -1 : (PhysicalDevice.IsRedundantlyConnected ? 1 : 0)));
            _subscriptionCache.Publish(discoAsset, "IsFullyConnected", "number", JsonSerializer.SerializeToElement(PhysicalDevice == null ? -1 : (PhysicalDevice.IsFullyConnected ? 1 : 0)));
            _subscriptionCache.Publish(discoAsset, "IsStaticRoute", "number", JsonSerializer.SerializeToElement(PhysicalDevice == null ? -1 : (PhysicalDevice.IsStaticRoute ? 1 : 0)));
            // The time is sent as DateTime ticks, a count of 100-nanosecond units.
            _subscriptionCache.Publish(discoAsset, "DiscoveryInfoTime", "number", JsonSerializer.SerializeToElement(DiscoveryInfoTime == null ? -1 : DiscoveryInfoTime.Value.Ticks));

            // A zero mask means no identity fields were reported, so only state and connection
            // values are published.
            if (DiscoveryInfoMask.Value == 0)
                return;

            // Each identity field is tested on its own; a mask with the Id and Ip bits set
            // publishes guid and ip but not name or mode.
            if ((DiscoveryInfoMask.Value & FENVINIX.Foundation.DiscoveryInfoMask.Id) == FENVINIX.Foundation.DiscoveryInfoMask.Id)
                _subscriptionCache.Publish(discoAsset, "guid", "string", JsonSerializer.SerializeToElement(DiscoveryInfo.Id));

            if ((DiscoveryInfoMask.Value & FENVINIX.Foundation.DiscoveryInfoMask.Name) == FENVINIX.Foundation.DiscoveryInfoMask.Name)
                _subscriptionCache.Publish(discoAsset, "name", "string", JsonSerializer.SerializeToElement(DiscoveryInfo.Name));

            if ((DiscoveryInfoMask.Value & FENVINIX.Foundation.DiscoveryInfoMask.Ip) == FENVINIX.Foundation.DiscoveryInfoMask.Ip)
                _subscriptionCache.Publish(discoAsset, "ip", "string", JsonSerializer.SerializeToElement(DiscoveryInfo.Ip));

            // Mode is optional, so a missing mode is published as a null string.
            if ((DiscoveryInfoMask.Value & FENVINIX.Foundation.DiscoveryInfoMask.Mode) == FENVINIX.Foundation.DiscoveryInfoMask.Mode)
                _subscriptionCache.Publish(discoAsset, "mode", "string", JsonSerializer.SerializeToElement(DiscoveryInfo.Mode?.ToString()));
        }

        #endregion

        #region ISupportExecuteCommand Members

        /// <summary>
        /// Always returns true; a request for a missing or disconnected device is dropped rather
        /// than queued.
        /// </summary>
        public bool ExecuteCommand(string asset, CommandInfo command)
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} asset = {asset} command = {command}");

            // This lock makes the fast-path check and the queueing decision one atomic step
            // relative to the callback and the processing steps.
            lock (_syncExecuteCommand)
            {
                _logger.Debug()?.Invoke($"Lock : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} asset = {asset} command = {command} queue = {_queueExecuteCommand.Count}");


                // Copied once so the check and the later use see the same reference even if
                // UpdateData drops it meanwhile.
                var physicalDevice = PhysicalDevice;
                if (physicalDevice == null || !physicalDevice.IsConnected)
                    return true;


                // WaitOne(0) tests the event without blocking; it is signaled only when no command
                // is in flight, so an empty list plus a free device lets the command go out at
                // once.
                if (_queueExecuteCommand.Count == 0 && _eventExecuteCommand.WaitOne(0))
                {
                    // This also resets the event, so later commands queue until the device calls
                    // ExecuteCommandCallback.
                    ExecuteCommandInitiate(command);
                }
                else
                {
                    // Used while a command is in flight or others are already waiting, so commands
                    // are sent one at a time and, apart from bump merging, in arrival order.
                    ExecuteCommandInitiateQueue(command);
                }

                return true;
            }
        }

        /// <summary>
        /// Empties the pending list, starts a fresh task chain and signals the event, so a blocked
        /// processing step is released and finds nothing to send.
        /// </summary>
        private void ExecuteCommandReset()
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id}");

            lock (_syncExecuteCommand)
            {
                _logger.Debug()?.Invoke($"Lock : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} queue = {_queueExecuteCommand.Count}");

                _queueExecuteCommand.Clear();

                // Continuations already attached to the old chain still run, but each one returns
                // when it finds the list empty.
                _taskExecuteCommand = Task.CompletedTask;
                _eventExecuteCommand.Set();
            }
        }

        /// <summary>
        /// One continuation is chained per element actually added; merged or removed bumps add
        /// none, and a surplus step simply finds an empty list.
        /// </summary>
        private void ExecuteCommandInitiateQueue(CommandInfo command)
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count}");


            // ContinueWith on the previous task makes the steps run one after another, each
            // waiting for the device reply of the one before.
            if (Enqueue(command))
                _taskExecuteCommand = _taskExecuteCommand.ContinueWith(_ => { ExecuteCommandProcess(); });


            // Returns true only when a new element was appended, which is what decides whether
            // another processing step is chained.
            bool Enqueue(CommandInfo command)
            {
                // With nothing pending there is nothing to merge with.
                if (_queueExecuteCommand.Count == 0)
                {
                    _logger.Debug()?.Invoke($"First : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count}");

                    _queueExecuteCommand.Add(command);
                    return true;
                }


                // Only "bump" commands are merged; any other command is appended as is.
                if (!string.Equals(command.Command, "bump", StringComparison.Ordinal))
                {
                    _logger.Debug()?.Invoke($"Skip : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count}");

                    _queueExecuteCommand.Add(command);
                    return true;
                }


                // A pending bump matches when both Path and Command are equal, compared ordinally,
                // so bumps for different paths stay separate.
                var index = _queueExecuteCommand.FindIndex(elem => String.Equals(elem.Path, command.Path, StringComparison.Ordinal) && String.Equals(elem.Command, command.Command, StringComparison.Ordinal));
                if (index < 0)
                {
                    _logger.Debug()?.Invoke($"Add : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count}");

                    _queueExecuteCommand.Add(command);
                    return true;
                }

                _logger.Debug()?.Invoke($"Update : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count} index = {index}");

                // Folds the new command's "mult" argument into the pending one with
                // SumMandatoryPropertyNumber instead of queueing a second bump for the same path.
                JsonExtensions.SumMandatoryPropertyNumber<float>(_queueExecuteCommand[index].Arguments.AsObject(), "mult", command.Arguments.AsObject());

                _logger.Debug()?.Invoke($"Update : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count} index = {index} updated = {_queueExecuteCommand[index]}");

                // When the merged "mult" equals JsonExtensions.ValueZero the pending bump would
                // have no effect, so it is removed entirely.
                if (JsonNode.DeepEquals(_queueExecuteCommand[index].Arguments.AsObject().GetMandatoryPropertyAsValue("mult"), JsonExtensions.ValueZero))
                {
                    _logger.Debug()?.Invoke($"Remove : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count} index = {index} remove = {_queueExecuteCommand[index]}");

                    _queueExecuteCommand.RemoveAt(index);
                }

                // No element was added, so no continuation is chained for this command.
                return false;
            }
        }

        /// <summary>
        /// Sends one command to the device and marks it as in flight; it is called only under
        /// _syncExecuteCommand.
        /// </summary>
        private void ExecuteCommandInitiate(CommandInfo command)
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count}");


            // When the device is missing or disconnected the event is left as it is, so a waiting
            // processing step is not stuck and the command is lost.
            var physicalDevice = PhysicalDevice;
            if (physicalDevice == null || !physicalDevice.IsConnected)
                return;


            // Reset before the device call, so a callback that fires during ExecuteCommand sets
            // the event after this reset, not before it.
            _eventExecuteCommand.Reset();

            physicalDevice.ExecuteCommand(command, ExecuteCommandCallback);
        }

        /// <summary>
        /// The device reports that the command finished, which frees the slot for the next queued
        /// command.
        /// </summary>
        private void ExecuteCommandCallback(CommandInfo command)
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command}");

            lock (_syncExecuteCommand)
            {
                _logger.Debug()?.Invoke($"Lock : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} command = {command} queue = {_queueExecuteCommand.Count}");

                // Setting the event lets a blocked ExecuteCommandProcess continue, or lets the
                // next ExecuteCommand take the fast path.
                _eventExecuteCommand.Set();
            }
        }

        #endregion

        #region ISupportSetParameters Members

        /// <summary>
        /// Works like ExecuteCommand, with one parameter write in flight at a time and pending
        /// writes coalesced by Path and Format unless the parameter is marked "nvo".
        /// </summary>
        public bool SetParameter(string asset, ParameterInfo parameter)
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} asset = {asset} parameter = {parameter}");

            lock (_syncSetParameter)
            {
                _logger.Debug()?.Invoke($"Lock : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} asset = {asset} parameter = {parameter} queue = {_queueSetParameter.Count}");


                // A write for a missing or disconnected device is dropped and still reported as
                // accepted.
                var physicalDevice = PhysicalDevice;
                if (physicalDevice == null || !physicalDevice.IsConnected)
                    return true;


                // Fast path when nothing is pending and no write is in flight; the single
                // parameter is wrapped in a one-element collection.
                if (_queueSetParameter.Count == 0 && _eventSetParameter.WaitOne(0))
                {
                    SetParameterInitiate([parameter]);
                }
                else
                {
                    SetParameterInitiateQueue(parameter);
                }

                return true;
            }
        }

        private void SetParameterReset()
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id}");

            lock (_syncSetParameter)
            {
                _logger.Debug()?.Invoke($"Lock : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} queue = {_queueSetParameter.Count}");

                _queueSetParameter.Clear();

                _taskSetParameter = Task.CompletedTask;
                _eventSetParameter.Set();
            }
        }

        /// <summary>
        /// The "nvo" flag is looked up by device name and parameter path in the parameter
        /// information service.
        /// </summary>
        private void SetParameterInitiateQueue(ParameterInfo parameter)
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} parameter = {parameter} queue = {_queueSetParameter.Count}");


            // A processing step is chained only when Enqueue appended an element, keeping one step
            // per pending write.
            if (Enqueue(parameter, _supportParameterInformation.HasFlag(DiscoveryInfo.Name, parameter.Path, "nvo")))
                _taskSetParameter = _taskSetParameter.ContinueWith(_ => { SetParameterProcess(); });


            bool Enqueue(ParameterInfo parameter, bool noOptimize)
            {
                // "nvo" parameters are never merged, so every write of such a parameter reaches
                // the device in order.
                if (noOptimize)
                {
                    _logger.Debug()?.Invoke($"Nvo : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} parameter = {parameter} queue = {_queueSetParameter.Count}");

                    _queueSetParameter.Add(parameter);
                    return true;
                }

                if (_queueSetParameter.Count == 0)
                {
                    _logger.Debug()?.Invoke($"First : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} parameter = {parameter} queue = {_queueSetParameter.Count}");

                    _queueSetParameter.Add(parameter);
                    return true;
                }

                // A pending write matches when Path and Format are equal ordinally.
                var index = _queueSetParameter.FindIndex(elem => String.Equals(elem.Path, parameter.Path, StringComparison.Ordinal) && String.Equals(elem.Format, parameter.Format, StringComparison.Ordinal));
                if (index < 0)
                {
                    _logger.Debug()?.Invoke($"Add : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} parameter = {parameter} queue = {_queueSetParameter.Count}");

                    _queueSetParameter.Add(parameter);
                    return true;
                }

                _logger.Debug()?.Invoke($"Replace : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} parameter = {parameter} queue = {_queueSetParameter.Count} index = {index}");

                // The newer value replaces the pending one in place, keeping its position; for
                // example writes 5 then 7 to the same path while a write is in flight send only 7.
                _queueSetParameter[index] = parameter;

                // The list length did not change, so no extra step is chained.
                return false;
            }
        }

        /// <summary>
        /// Sends a batch to the device and marks a write as in flight; called under
        /// _syncSetParameter.
        /// </summary>
        private void SetParameterInitiate(IEnumerable<ParameterInfo> parameters)
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} parameters = {string.Join(", ", parameters)} queue = {_queueSetParameter.Count}");


            var physicalDevice = PhysicalDevice;
            if (physicalDevice == null || !physicalDevice.IsConnected)
                return;


            // Reset before the call, so a reply that arrives during SetParameters is not
            // overwritten by this reset.
            _eventSetParameter.Reset();

            physicalDevice.SetParameters(parameters, SetParameterCallback);
        }

        /// <summary>
        /// The device reports the finished write, which lets the next pending write be sent.
        /// </summary>
        private void SetParameterCallback(IEnumerable<ParameterInfo> parameters)
        {
            _logger.Debug()?.Invoke($"{DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} parameters = {string.Join(", ", parameters)}");

            lock (_syncSetParameter)
            {
                _logger.Debug()?.Invoke($"Lock : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} parameters = {string.Join(", ", parameters)} queue = {_queueSetParameter.Count}");

                _eventSetParameter.Set();
            }
        }

        #endregion

        #region Provider Subscription

        /// <summary>
        /// Set from outside the class; when true, values are published under "$." plus the device
        /// id.
        /// </summary>
        public bool IsProcessingSubscriptionsById { get; internal set; } = false;
        /// <summary>
        /// Named mode is on whenever an asset name is set, so both modes can be active and each
        /// value is then published twice.
        /// </summary>
        public bool IsProcessingSubscriptionsByName { get => (ProcessingSubscriptionsAsset != null); }
        public string ProcessingSubscriptionsAsset { get; internal set; } = null;

        /// <summary>
        /// Forwards the paths and formats to the device as one JSON array string; values come back
        /// through SubscribeParametersCallback.
        /// </summary>
        internal void SubscribeParameters(List<SubscriptionCacheTypes.AssetPathFormat> subscriptions)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} subscriptions = {subscriptions.Count} : {string.Join(", ", subscriptions.Select(elem => elem.Path + "|" + elem.Format))}");

            // Nothing is requested when the cache is missing or the list is empty.
            if (_subscriptionCache == null || subscriptions.Count == 0)
                return;


            var physicalDevice = PhysicalDevice;
            if (physicalDevice == null || !physicalDevice.IsConnected)
                return;


            // Only path and format go to the device; the asset part of each entry is not sent.
            physicalDevice.SubscribeParameters(SubscriptionCacheTypes.AssetPathFormat.ToPathFormatJsonArray(subscriptions).ToJsonString(), SubscribeParametersCallback);
        }

        /// <summary>
        /// Marks each entry disconnected before looking at the device, so consumers see the state
        /// even when the device is already gone.
        /// </summary>
        internal void UnsubscribeParameters(List<SubscriptionCacheTypes.AssetPathFormat> subscriptions)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} subscriptions = {subscriptions.Count} : {string.Join(", ", subscriptions.Select(elem => elem.Path + "|" + elem.Format))}");

            if (_subscriptionCache == null || subscriptions.Count == 0)
                return;


            // Entries are marked by their cache key, whichever asset they belong to.
            foreach (var elem in subscriptions)
            {
                _subscriptionCache.PublishAttributeByKey(elem.Key, "Disconnected", JsonExtensions.True);
            }


            // The device is told to stop only when it is still connected; otherwise the marking
            // above is all that happens.
            var physicalDevice = PhysicalDevice;
            if (physicalDevice == null || !physicalDevice.IsConnected)
                return;


            physicalDevice.UnsubscribeParameters(SubscriptionCacheTypes.AssetPathFormat.ToPathFormatJsonArray(subscriptions).ToJsonString(), UnsubscribeParametersCallback);
        }

        /// <summary>
        /// Each poll is registered with the shared _pollRouter before the device is asked to
        /// subscribe it. Poll results arrive through RoutePollCallback, so the registration must be
        /// in place before any result can come back.
        /// </summary>
        internal void SubscribePolls(List<SubscriptionCacheTypes.Poll> polls)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} polls = {polls.Count} : {string.Join(", ", polls.Select(elem => elem.Key))}");

            if (_subscriptionCachePoll == null || polls.Count == 0)
                return;


            var physicalDevice = PhysicalDevice;
            if (physicalDevice == null || !physicalDevice.IsConnected)
                return;


            // Each poll key is registered with the router and then subscribed on the device, which
            // answers through SubscribePollCallback.
            foreach (var poll in polls)
            {
                _discoveryCache._pollRouter.SubscribePoll(poll.Key, this);
                physicalDevice.SubscribePoll(poll.Key, poll.AssetFormatPaths.Format, poll.AssetFormatPaths.Paths.Select(elem => elem.Path), SubscribePollCallback);
            }
        }

        /// <summary>
        /// Marks each poll disconnected, then unregisters it from the router and the device if the
        /// device is still connected.
        /// </summary>
        internal void UnsubscribePolls(List<string> polls)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} polls = {polls.Count} : {string.Join(", ", polls)}");

            if (_subscriptionCachePoll == null || polls.Count == 0)
                return;


            // The marking happens even without a device, so stale poll values are flagged at once.
            foreach (var poll in polls)
            {
                _subscriptionCachePoll.PublishAttribute(poll, "Disconnected", JsonExtensions.True);
            }


            var physicalDevice = PhysicalDevice;
            if (physicalDevice == null || !physicalDevice.IsConnected)
                return;


            // Router and device unregistration run only with a connected device; with no device
            // the router registration for these keys stays.
            foreach (var poll in polls)
            {
                _discoveryCache._pollRouter.UnsubscribePoll(poll);
                physicalDevice.UnsubscribePoll(poll, UnsubscribePollCallback);
            }
        }


        /// <summary>
        /// Receives the first values of a parameter subscription and publishes them, with their
        /// Disconnected state, to each active mode's asset.
        /// </summary>
        private void SubscribeParametersCallback(IEnumerable<ParameterInfo> parameters)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} parameters = {parameters.Count()}");

            // Copied to a local so a concurrent UninitializeDependencies cannot null it in the
            // middle of the loop.
            var subscriptionCache = _subscriptionCache;
            if (subscriptionCache == null)
                return;

            // With neither mode active there is no asset to publish to.
            if (!IsProcessingSubscriptionsById && !IsProcessingSubscriptionsByName)
                return;


            foreach (var parameter in parameters)
            {
                // A failed parameter is marked disconnected on each active asset, and in named
                // mode an error is also logged; no value is published for it.
                if (parameter.IsError)
                {
                    if (IsProcessingSubscriptionsById)
                        subscriptionCache.PublishAttribute("$." + DiscoveryInfo.Id, parameter.Path, parameter.Format, "Disconnected", JsonExtensions.True);
                    if (IsProcessingSubscriptionsByName)
                    {
                        subscriptionCache.PublishAttribute(ProcessingSubscriptionsAsset, parameter.Path, parameter.Format, "Disconnected", JsonExtensions.True);
                        _localEventLog?.LogSubscriptionErrorParameterNonPoll(ProcessingSubscriptionsAsset, parameter.Path, parameter.Format);
                    }
                    continue;
                }

                // A successful parameter first clears Disconnected and then publishes its value,
                // so consumers see the entry as live when the value arrives.
                if (IsProcessingSubscriptionsById)
                {
                    subscriptionCache.PublishAttribute("$." + DiscoveryInfo.Id, parameter.Path, parameter.Format, "Disconnected", JsonExtensions.False);
                    subscriptionCache.Publish("$." + DiscoveryInfo.Id, parameter.Path, parameter.Format, JsonSerializer.SerializeToElement(parameter.Value));
                }
                if (IsProcessingSubscriptionsByName)
                {
                    subscriptionCache.PublishAttribute(ProcessingSubscriptionsAsset, parameter.Path, parameter.Format, "Disconnected", JsonExtensions.False);
                    subscriptionCache.Publish(ProcessingSubscriptionsAsset, parameter.Path, parameter.Format, JsonSerializer.SerializeToElement(parameter.Value));
                }
            }
        }

        /// <summary>
        /// Only logs; cache entries were already marked disconnected by UnsubscribeParameters.
        /// </summary>
        private void UnsubscribeParametersCallback(IEnumerable<ParameterInfo> parameters)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} parameters = {parameters.Count()}");
        }

        /// <summary>
        /// Receives values the device pushes on its own and publishes them to each active mode's
        /// asset without touching the Disconnected attribute.
        /// </summary>
        private void PublishParametersCallback(IEnumerable<ParameterInfo> parameters)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} parameters = {parameters.Count()}");


            var subscriptionCache = _subscriptionCache;
            if (subscriptionCache == null)
                return;

            if (!IsProcessingSubscriptionsById && !IsProcessingSubscriptionsByName)
                return;


            foreach (var parameter in parameters)
            {
                // The first error entry ends the whole call, so later parameters in the same batch
                // are not published.
                if (parameter.IsError)
                    return;

                if (IsProcessingSubscriptionsById)
                {
                    subscriptionCache.Publish("$." + DiscoveryInfo.Id, parameter.Path, parameter.Format, JsonSerializer.SerializeToElement(parameter.Value));
                }
                if (IsProcessingSubscriptionsByName)
                {
                    subscriptionCache.Publish(ProcessingSubscriptionsAsset, parameter.Path, parameter.Format, JsonSerializer.SerializeToElement(parameter.Value));
                }
            }
        }

        /// <summary>
        /// Handles the device's answer to SubscribePoll: marks which requested paths were accepted
        /// and then starts the poll loop.
        /// </summary>
        private void SubscribePollCallback(string poll, bool status, string error, string[] paths)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} poll = {poll} status = {status} error = {error} paths = [{string.Join(", ", paths)}]");


            var subscriptionCachePoll = _subscriptionCachePoll;
            if (subscriptionCachePoll == null)
                return;

            if (!IsProcessingSubscriptionsById && !IsProcessingSubscriptionsByName)
                return;

            // Poll keys unknown to the poll cache are ignored, which covers replies for polls
            // removed in the meantime.
            if (string.IsNullOrEmpty(poll) || !subscriptionCachePoll.HasEntity(poll))
                return;


            // A failed subscription marks the whole poll disconnected and does not start polling.
            if (!status)
            {
                subscriptionCachePoll.PublishAttribute(poll, "Disconnected", JsonExtensions.True);
                return;
            }

            // SetSubscribed records the accepted paths and returns the poll entity, or null when
            // nothing can be recorded.
            var subscriptionCachePollEntity = subscriptionCachePoll.SetSubscribed(poll, paths);
            if (subscriptionCachePollEntity == null)
                return;


            // Both lists are locked, always in this order, so they cannot change while the two
            // sets are compared.
            lock (subscriptionCachePollEntity.AssetFormatPaths.Paths)
            {
                lock (subscriptionCachePollEntity.SubscribedPaths)
                {
                    // Paths that were requested but not accepted are marked disconnected and
                    // logged; for example requested A, B and C with accepted A and C marks only B.
                    foreach (var elem in subscriptionCachePollEntity.AssetFormatPaths.Paths.Except(subscriptionCachePollEntity.SubscribedPaths))
                    {
                        if (elem != null)
                        {
                            subscriptionCachePoll.PublishAttribute(elem.Asset, elem.Path, elem.Format, "Disconnected", JsonExtensions.True);
                            _localEventLog?.LogSubscriptionErrorParameterPoll(elem.Asset, elem.Path, elem.Format);
                        }
                        else
                        {
                            // A null entry has no asset or path of its own, so the error is logged
                            // against the named subscription asset.
                            _localEventLog?.LogSubscriptionErrorParameterPoll(ProcessingSubscriptionsAsset);
                        }
                    }

                    // Accepted paths have their Disconnected attribute cleared.
                    foreach (var elem in subscriptionCachePollEntity.SubscribedPaths)
                    {
                        if (elem != null)
                        {
                            subscriptionCachePoll.PublishAttribute(elem.Asset, elem.Path, elem.Format, "Disconnected", JsonExtensions.False);
                        }
                        else
                        {
                            _localEventLog?.LogSubscriptionErrorParameterPoll(ProcessingSubscriptionsAsset);
                        }
                    }
                }
            }

            // The first poll starts after the cache's poll interval; the delay is not awaited, so
            // the callback returns at once.
            Task.Delay(_discoveryCache._pollInterval).ContinueWith((_) => { InitiatePoll(poll); });
        }

        /// <summary>
        /// Only logs; the poll entry was already marked disconnected by UnsubscribePolls.
        /// </summary>
        private void UnsubscribePollCallback(bool status, string error)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} status = {status} error = {error}");
        }

        /// <summary>
        /// Device poll results are routed through the shared _pollRouter. It is given each
        /// poll key together with this handler on subscribe, and it is expected to call
        /// PollCallback on the handler registered for that key.
        /// </summary>
        private void RoutePollCallback(string poll, JsonElement values)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} poll = {poll} values = {values}");

            _discoveryCache._pollRouter.PollCallback(poll, values);
        }

        /// <summary>
        /// Publishes one set of poll results and schedules the next poll, which keeps the poll loop
        /// going.
        /// </summary>
        internal void PollCallback(string poll, JsonElement values)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} poll = {poll} values = {values}");


            var subscriptionCachePoll = _subscriptionCachePoll;
            if (subscriptionCachePoll == null)
                return;

            if (!IsProcessingSubscriptionsById && !IsProcessingSubscriptionsByName)
                return;

            // A poll removed from the cache is dropped here, and not rescheduling it ends its
            // loop.
            if (string.IsNullOrEmpty(poll) || !subscriptionCachePoll.HasEntity(poll))
                return;


            // The raw JSON values are handed to the poll cache under the poll key.
            subscriptionCachePoll.Publish(poll, values);


            // Each result schedules exactly one next poll after the interval, so there is at most
            // one pending timer per poll.
            Task.Delay(_discoveryCache._pollInterval).ContinueWith((_) => { InitiatePoll(poll); });
        }

        /// <summary>
        /// Runs after the poll delay and asks the device for new values; any failed guard ends the
        /// loop for this poll.
        /// </summary>
        private void InitiatePoll(string poll)
        {
            _logger.Debug()?.Invoke($"id = {DiscoveryInfo?.Id} name = {DiscoveryInfo?.Name} IsProcessingSubscriptionsById = {IsProcessingSubscriptionsById} IsProcessingSubscriptionsByName = {IsProcessingSubscriptionsByName} ProcessingSubscriptionsAsset = {ProcessingSubscriptionsAsset} poll = {poll}");

            var subscriptionCachePoll = _subscriptionCachePoll;
            if (subscriptionCachePoll == null)
                return;

            if (!IsProcessingSubscriptionsById && !IsProcessingSubscriptionsByName)
                return;


            // A lost or disconnected device ends the loop; SubscribePolls has to be called again
            // to restart it.
            var physicalDevice = PhysicalDevice;
            if (physicalDevice == null || !physicalDevice.IsConnected)
                return;


            // Checked again after the delay because the poll may have been unsubscribed while
            // waiting.
            if (!subscriptionCachePoll.HasEntity(poll))
                return;


            // The result returns later through RoutePollCallback and the router into PollCallback.
            physicalDevice.Poll(poll);
        }

        #endregion

        #region Processing

        /// <summary>
        /// One step of the command chain; it runs on a pool thread and blocks there until the
        /// previous command has been answered.
        /// </summary>
        private void ExecuteCommandProcess()
        {
            _logger.Debug()?.Invoke($"Process : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id}");

            // Waiting outside the lock lets ExecuteCommandCallback take the lock and set the
            // event.
            _eventExecuteCommand.WaitOne();

            lock (_syncExecuteCommand)
            {
                _logger.Debug()?.Invoke($"Process Lock : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} queue = {_queueExecuteCommand.Count}");

                // The list may be empty after a reset or after a bump was merged away to zero.
                if (_queueExecuteCommand.Count == 0)
                    return;

                // The head is sent before it is removed, both under the lock, so ExecuteCommand
                // never sees an empty list while a queued command is still unsent.
                ExecuteCommandInitiate(_queueExecuteCommand[0]);
                _queueExecuteCommand.RemoveAt(0);
            }
        }

        /// <summary>
        /// One step of the parameter chain, with the same wait-then-send pattern as
        /// ExecuteCommandProcess.
        /// </summary>
        private void SetParameterProcess()
        {
            _logger.Debug()?.Invoke($"Process : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id}");

            // Blocks until no parameter write is in flight; the event is released by
            // SetParameterCallback or SetParameterReset.
            _eventSetParameter.WaitOne();

            lock (_syncSetParameter)
            {
                _logger.Debug()?.Invoke($"Process Lock : {DiscoveryInfo?.Name} | {DiscoveryInfo?.Id} queue = {_queueSetParameter.Count}");

                if (_queueSetParameter.Count == 0)
                    return;

                // Pending writes are sent one by one, each as a one-element batch.
                SetParameterInitiate([_queueSetParameter[0]]);

                _queueSetParameter.RemoveAt(0);
            }
        }

        #endregion

        #region ExecuteCommand Members

        /// <summary>
        /// Guards the command list, chain and event against the caller, the device callback and the
        /// processing steps.
        /// </summary>
        private readonly Object _syncExecuteCommand = new Object();
        /// <summary>
        /// The tail of the chain of processing steps; each queued command appends one continuation
        /// here.
        /// </summary>
        private Task _taskExecuteCommand = Task.CompletedTask;
        /// <summary>
        /// Holds commands not yet sent; the one in flight has already been removed.
        /// </summary>
        private readonly List<CommandInfo> _queueExecuteCommand = [];
        /// <summary>
        /// Signaled means no command is in flight; it starts signaled so the first command takes
        /// the fast path.
        /// </summary>
        private readonly ManualResetEvent _eventExecuteCommand = new ManualResetEvent(true);

        #endregion

        #region SetParameter Members

        /// <summary>
        /// Guards the parameter list, chain and event the same way _syncExecuteCommand does for
        /// commands.
        /// </summary>
        private readonly Object _syncSetParameter = new Object();
        private Task _taskSetParameter = Task.CompletedTask;
        /// <summary>
        /// Holds parameter writes not yet sent, at most one per Path and Format unless marked
        /// "nvo".
        /// </summary>
        private readonly List<ParameterInfo> _queueSetParameter = [];
        /// <summary>
        /// Signaled while no parameter write is in flight; it starts signaled so the first write is
        /// sent directly.
        /// </summary>
        private readonly ManualResetEvent _eventSetParameter = new ManualResetEvent(true);

        #endregion
    }
}
