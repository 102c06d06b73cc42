/*
 * Serves the STATIC_ROUTES topic by reading, replacing or clearing static routes in the local
 * device's storage. Storage is reachable only while the device host reports its storage lifecycle
 * as Initialized. InitializeDependencies subscribes to lifecycle changes and replays the current
 * state at once, and the handler switches _localStorage between the host's Storage and null.
 * ProcessRequest reads that field on each request, so a command sees whatever the last lifecycle
 * event left there.
 */
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json.Nodes;

namespace FENVINIX.ControlApi.Server
{
    public static class ControlApiHandlerStaticRoutesJson
    {
        public const string Topic = "STATIC_ROUTES";
        
        public const string CommandGet = "Get";
        public const string CommandSet = "Set";
        public const string CommandClear = "Clear";
    }

    public class ControlApiHandlerStaticRoutes : IControlApiHandler
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Set in InitializeDependencies and cleared in UninitializeDependencies; only the
        /// lifecycle handler reads it, to fetch Storage.
        /// </summary>
        private ILocalDeviceHost _localDeviceHost;
        private IStorage _localStorage;
        /// <summary>
        /// Serializes lifecycle callbacks so two state changes cannot interleave their writes to
        /// _localStorage.
        /// </summary>
        private readonly object _syncLock = new object();

        public ControlApiHandlerStaticRoutes(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke("");
        }

        public ControlApiHandlerStaticRoutes(ILoggerFactory loggerFactory) : this(loggerFactory?.CreateLogger<ControlApiHandlerStaticRoutes>())
        {
            _logger.Debug()?.Invoke("");
        }

        public string Topic => ControlApiHandlerStaticRoutesJson.Topic;

        public Action<ControlApiRequest, JsonObject> OnResponse { get; set; }

        public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
        {
            _logger.Debug()?.Invoke("");
            _localDeviceHost = localDeviceHost;
            // Subscribing before the direct call means a change arriving in between is still
            // handled, and the direct call picks up storage that was already Initialized before
            // subscribing.
            _localDeviceHost.StorageLifecycleStateChanged += LocalDeviceHostStorageLifecycleStateChanged;
            LocalDeviceHostStorageLifecycleStateChanged(_localDeviceHost.StorageLifecycleState);
        }

        public void UninitializeDependencies()
        {
            _logger.Debug()?.Invoke("");
            // The pattern match skips unsubscribing when dependencies were never initialized, so
            // calling this without a prior InitializeDependencies does not throw.
            if (_localDeviceHost is ILocalDeviceHost deviceHost)
            {
                deviceHost.StorageLifecycleStateChanged -= LocalDeviceHostStorageLifecycleStateChanged;
            }
            
            _localDeviceHost = null;
            _localStorage = null;
        }

        public void UninitializeData()
        {
            _logger.Debug()?.Invoke("");
        }

        public void ProcessRequest(ControlApiRequest request)
        {
            _logger.Debug()?.Invoke($"request = {request}");
            try
            {
                // Until storage reports Initialized, every command is dropped without any reply to the
                // client.
                if (_localStorage is not IStorage localStorage)
                {
                    return;
                }

                switch (request.Command)
                {
                    case ControlApiHandlerStaticRoutesJson.CommandGet:
                    {
                        // The routes returned by storage are wrapped as a JSON value in an ok
                        // reply.
                        var staticRoutes = localStorage.GetStaticRoutes();
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(staticRoutes));
                    }
                        break;
                    case ControlApiHandlerStaticRoutesJson.CommandSet:
                    {
                        // Set and Clear send no reply when they succeed; only a thrown exception
                        // produces one, through the catch below.
                        var staticRoutes = request.ValueString;
                        localStorage.SetStaticRoutes(staticRoutes);
                    }
                        break;
                    case ControlApiHandlerStaticRoutesJson.CommandClear:
                    {
                        localStorage.ClearStaticRoutes();
                    }
                        break;
                    // Unknown commands get an error reply naming the command.
                    default:
                        ((IControlApiHandler)this).RespondError(request, "unknown command = " + request.Command);
                        break;
                }
            }
            catch (Exception exception)
            {
                // Exceptions from storage calls or from reading request fields are reported back
                // to the client with their message instead of escaping to the caller.
                _logger.Error()?.Invoke($"exception = {exception.Message} request = {request}");
                ((IControlApiHandler)this).RespondError(request, exception.Message);
            }
        }

        private void LocalDeviceHostStorageLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"state = {state}");
                if (state == LocalDeviceHostDefinitions.LifecycleState.Initialized)
                {
                    // Any state other than Initialized, including later states after Initialized, clears
                    // the storage so requests stop touching it.
                    _localStorage = _localDeviceHost?.Storage;
                }
                else
                {
                    _localStorage = null;
                }
            }
        }
    }
}
