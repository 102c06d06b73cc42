/*
 * Serves control-API requests for the local device host. ProcessRequest matches each request's
 * Command against the names in ControlApiHandlerLocalDeviceHostJson and does one of three things:
 * answers once with a current value, stores the request as a subscription, or forwards an action
 * to the host. Host events attached in InitializeDependencies go to the same private handlers as
 * the direct calls made right after a subscribe, and those handlers reply on the stored request
 * only while one is held. The calls must come in order: InitializeDependencies before any request,
 * then UninitializeDependencies to detach the events and UninitializeData to drop the stored
 * subscriptions.
 */
using System;
using System.Text.Json.Nodes;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;

namespace FENVINIX.ControlApi.Server
{
    public class ControlApiHandlerLocalDeviceHost : IControlApiHandler
    {
        /// <summary>
        /// Every log call is written as Debug()?.Invoke(...) or Error()?.Invoke(...), so nothing is
        /// written when the returned delegate is null.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// The host whose properties are read and whose events feed the notifications. It is null
        /// before InitializeDependencies and after UninitializeDependencies, and ProcessRequest
        /// then sends no answer at all.
        /// </summary>
        private ILocalDeviceHost _localDeviceHost;

        /// <summary>
        /// This field and the six below each hold the last subscribe request of one stream; a null
        /// field means that stream's event is only logged, not sent. A second subscribe for the
        /// same stream replaces the first, so only the latest requester receives notifications.
        /// </summary>
        private ControlApiRequest _subscribeRequestDisplayNameChanged;

        private ControlApiRequest _subscribeRequestLifecycleStateChanged;

        private ControlApiRequest _subscribeRequestStorageLifecycleStateChanged;

        private ControlApiRequest _subscribeRequestDeviceLifecycleStateChanged;

        private ControlApiRequest _subscribeRequestDeviceIoStateChanged;

        private ControlApiRequest _subscribeRequestServicesLifecycleStateChanged;

        private ControlApiRequest _subscribeRequestResetChanged;

        public ControlApiHandlerLocalDeviceHost(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke();
        }

        public ControlApiHandlerLocalDeviceHost(ILoggerFactory loggerFactory)
            : this(loggerFactory?.CreateLogger<ControlApiHandlerLocalDeviceHost>())
        {
            _logger.Debug()?.Invoke();
        }

        public string Topic => ControlApiHandlerLocalDeviceHostJson.Topic;

        public Action<ControlApiRequest, JsonObject> OnResponse { get; set; }

        /// <summary>
        /// Attaches all seven event handlers to the given host, and the ?. assignments skip
        /// attaching when the host is null. Call UninitializeDependencies before calling this
        /// again, since a repeated call on the same host attaches each handler a second time and a
        /// previous host keeps its handlers.
        /// </summary>
        public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
        {
            _logger.Debug()?.Invoke();
            _localDeviceHost = localDeviceHost;
            _localDeviceHost?.DisplayNameChanged += LocalDeviceHostDisplayNameChanged;
            _localDeviceHost?.LifecycleStateChanged += LocalDeviceHostLifecycleStateChanged;
            _localDeviceHost?.StorageLifecycleStateChanged += LocalDeviceHostStorageLifecycleStateChanged;
            _localDeviceHost?.DeviceLifecycleStateChanged += LocalDeviceHostDeviceLifecycleStateChanged;
            _localDeviceHost?.DeviceIoStateChanged += LocalDeviceHostDeviceIoStateChanged;
            _localDeviceHost?.ServicesLifecycleStateChanged += LocalDeviceHostServicesLifecycleStateChanged;
            _localDeviceHost?.ResetChanged += LocalDeviceHostResetChanged;
        }

        /// <summary>
        /// Detaches the same seven handlers from the current host and forgets it; stored
        /// subscriptions survive until UninitializeData clears them.
        /// </summary>
        public void UninitializeDependencies()
        {
            _logger.Debug()?.Invoke();
            if (_localDeviceHost != null)
            {
                _localDeviceHost.DisplayNameChanged -= LocalDeviceHostDisplayNameChanged;
                _localDeviceHost.LifecycleStateChanged -= LocalDeviceHostLifecycleStateChanged;
                _localDeviceHost.StorageLifecycleStateChanged -= LocalDeviceHostStorageLifecycleStateChanged;
                _localDeviceHost.DeviceLifecycleStateChanged -= LocalDeviceHostDeviceLifecycleStateChanged;
                _localDeviceHost.DeviceIoStateChanged -= LocalDeviceHostDeviceIoStateChanged;
                _localDeviceHost.ServicesLifecycleStateChanged -= LocalDeviceHostServicesLifecycleStateChanged;
                _localDeviceHost.ResetChanged -= LocalDeviceHostResetChanged;
            }

            _localDeviceHost = null;
        }

        /// <summary>
        /// Drops every stored subscription, so later host events are logged but send nothing until
        /// a new subscribe request arrives.
        /// </summary>
        public void UninitializeData()
        {
            _logger.Debug()?.Invoke();
            _subscribeRequestDisplayNameChanged = null;
            _subscribeRequestLifecycleStateChanged = null;
            _subscribeRequestStorageLifecycleStateChanged = null;
            _subscribeRequestDeviceLifecycleStateChanged = null;
            _subscribeRequestDeviceIoStateChanged = null;
            _subscribeRequestServicesLifecycleStateChanged = null;
            _subscribeRequestResetChanged = null;
        }

        /// <summary>
        /// Dispatches on the exact Command string. Get commands reply once with the value, with
        /// enums sent as their names via ToString. Subscribe commands store the request and push
        /// the current value at once through the matching event handler. Reset, both SetNetworkMode
        /// commands and StartDeviceIo reply nothing when they succeed. Any exception thrown on this
        /// thread is logged and returned as an error response carrying its message.
        /// </summary>
        public void ProcessRequest(ControlApiRequest request)
        {
            _logger.Debug()?.Invoke($"request = {request}");
            try
            {
                // The field is copied once so a concurrent UninitializeDependencies cannot null it
                // between the check and the calls below; the Reset task captures this copy too.
                var dependency = _localDeviceHost;
                // Without a host the request gets no response, not even an error.
                if (dependency is null)
                {
                    return;
                }

                switch (request.Command)
                {
                    case ControlApiHandlerLocalDeviceHostJson.CommandGetDisplayName:
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(dependency.DisplayName));
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSubscribeDisplayNameChanged:
                        _subscribeRequestDisplayNameChanged = request;
                        // The current name is pushed at once through the event handler, which now
                        // finds the request stored above, so the subscriber gets a first value
                        // without waiting for a change.
                        LocalDeviceHostDisplayNameChanged(dependency.DisplayName);
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandGetLifecycleState:
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(dependency.LifecycleState.ToString()));
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSubscribeLifecycleStateChanged:
                        _subscribeRequestLifecycleStateChanged = request;
                        LocalDeviceHostLifecycleStateChanged(dependency.LifecycleState);
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandGetStorageLifecycleState:
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(dependency.StorageLifecycleState.ToString()));
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSubscribeStorageLifecycleStateChanged:
                        _subscribeRequestStorageLifecycleStateChanged = request;
                        LocalDeviceHostStorageLifecycleStateChanged(dependency.StorageLifecycleState);
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandGetDeviceLifecycleState:
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(dependency.DeviceLifecycleState.ToString()));
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSubscribeDeviceLifecycleStateChanged:
                        _subscribeRequestDeviceLifecycleStateChanged = request;
                        LocalDeviceHostDeviceLifecycleStateChanged(dependency.DeviceLifecycleState);
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandGetDeviceIoState:
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(dependency.DeviceIoState.ToString()));
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSubscribeDeviceIoStateChanged:
                        _subscribeRequestDeviceIoStateChanged = request;
                        LocalDeviceHostDeviceIoStateChanged(dependency.DeviceIoState);
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandGetServicesLifecycleState:
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(dependency.ServicesLifecycleState.ToString()));
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSubscribeServicesLifecycleStateChanged:
                        _subscribeRequestServicesLifecycleStateChanged = request;
                        LocalDeviceHostServicesLifecycleStateChanged(dependency.ServicesLifecycleState);
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandReset:
                        // The reset runs on a thread-pool task and this method returns without
                        // waiting or replying, so an exception thrown by Reset stays in that task
                        // and never reaches the catch below. ResetLevel is null when the request
                        // has no "level" property.
                        Task.Run(() =>
                        {
                            dependency.Reset(request.ResetLevel, true);
                        });
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSubscribeResetChanged:
                        // Unlike the other subscriptions, no current value is sent here;
                        // notifications start with the host's next ResetChanged event.
                        _subscribeRequestResetChanged = request;
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSetNetworkModeNonRedundant:
                        dependency.SetNetworkModeNonRedundant();
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandSetNetworkModeRedundant:
                        // Primary and Secondary fall back to empty strings when their properties
                        // are missing, so the host never receives null for them.
                        dependency.SetNetworkModeRedundant(request.Primary, request.Secondary);
                        break;
                    case ControlApiHandlerLocalDeviceHostJson.CommandStartDeviceIo:
                        dependency.StartDeviceIo();
                        break;
                    // Any Command not listed, including one that differs only in letter case, gets
                    // an error response naming it.
                    default:
                        ((IControlApiHandler)this).RespondError(request, $"unknown command = {request.Command}");
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error()?.Invoke($"exception = {ex.Message} request = {request}");
                ((IControlApiHandler)this).RespondError(request, ex.Message);
            }
        }

        /// <summary>
        /// Runs both for host events and for the direct call after a subscribe, and replies on the
        /// stored request with the extra true argument that the one-off Get replies omit.
        /// </summary>
        private void LocalDeviceHostDisplayNameChanged(string displayName)
        {
            _logger.Debug()?.Invoke($"displayName = {displayName}");
            if (_subscribeRequestDisplayNameChanged is null)
            {
                return;
            }

            ((IControlApiHandler)this).RespondOk(_subscribeRequestDisplayNameChanged, JsonValue.Create(displayName), true);
        }

        private void LocalDeviceHostLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
        {
            _logger.Debug()?.Invoke($"state = {state}");
            if (_subscribeRequestLifecycleStateChanged is null)
            {
                return;
            }

            ((IControlApiHandler)this).RespondOk(_subscribeRequestLifecycleStateChanged, JsonValue.Create(state.ToString()), true);
        }

        private void LocalDeviceHostStorageLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
        {
            _logger.Debug()?.Invoke($"state = {state}");
            if (_subscribeRequestStorageLifecycleStateChanged is null)
            {
                return;
            }

            ((IControlApiHandler)this).RespondOk(_subscribeRequestStorageLifecycleStateChanged, JsonValue.Create(state.ToString()), true);
        }

        private void LocalDeviceHostDeviceLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
        {
            _logger.Debug()?.Invoke($"state = {state}");
            if (_subscribeRequestDeviceLifecycleStateChanged is null)
            {
                return;
            }

            ((IControlApiHandler)this).RespondOk(_subscribeRequestDeviceLifecycleStateChanged, JsonValue.Create(state.ToString()), true);
        }

        /// <summary>
        /// DeviceIoState is a different enum from the lifecycle states handled beside it, but it is
        /// sent the same way, as its name string.
        /// </summary>
        private void LocalDeviceHostDeviceIoStateChanged(LocalDeviceHostDefinitions.DeviceIoState state)
        {
            _logger.Debug()?.Invoke($"state = {state}");
            if (_subscribeRequestDeviceIoStateChanged is null)
            {
                return;
            }

            ((IControlApiHandler)this).RespondOk(_subscribeRequestDeviceIoStateChanged, JsonValue.Create(state.ToString()), true);
        }

        private void LocalDeviceHostServicesLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
        {
            _logger.Debug()?.Invoke($"state = {state}");
            if (_subscribeRequestServicesLifecycleStateChanged is null)
            {
                return;
            }

            ((IControlApiHandler)this).RespondOk(_subscribeRequestServicesLifecycleStateChanged, JsonValue.Create(state.ToString()), true);
        }

        /// <summary>
        /// Unlike the other handlers, this one sends a whole response object built by
        /// CreateResetNotify, carrying both level and phase under data, through Respond rather than
        /// RespondOk.
        /// </summary>
        private void LocalDeviceHostResetChanged(LocalDeviceHostDefinitions.ResetLevel level, LocalDeviceHostDefinitions.ResetPhase phase)
        {
            _logger.Debug()?.Invoke($"level = {level} phase = {phase}");
            if (_subscribeRequestResetChanged is null)
            {
                return;
            }

            var response = ControlApiHandlerLocalDeviceHostJson.CreateResetNotify(_subscribeRequestResetChanged, level, phase);
            ((IControlApiHandler)this).Respond(_subscribeRequestResetChanged, response, true);
        }
    }
}
