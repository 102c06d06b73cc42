using System.Text.Json.Nodes;

using FENVINIX.Foundation;

using Microsoft.Extensions.Logging;

namespace FENVINIX.ControlApi.Server
{
    /// <summary>
    /// Handles the "LOCAL_EVENT_LOG" topic: records events from clients and returns stored events
    /// at or after a mark.
    /// </summary>
    public class ControlApiHandlerEventLog : IControlApiHandler
    {
        #region Private members

        private readonly ILogger _logger;
        private ILocalDeviceHost? _localDeviceHost;
        private LocalEventLog? _localEventLog;

        private readonly object _syncLock = new object();

        #endregion

        #region IControlApiHandler members functions

        /// <summary>
        /// Constructs the Control API handler event log class instance.
        /// </summary>
        /// <param name="logger">A logger instance.</param>
        public ControlApiHandlerEventLog(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke("");
        }

        /// <summary>
        /// Constructs the Control API handler event log class instance.
        /// </summary>
        /// <param name="loggerFactory">A logger factory instance.</param>
        public ControlApiHandlerEventLog(ILoggerFactory loggerFactory)
            : this(loggerFactory?.CreateLogger<ControlApiHandlerEventLog>()!)
        {
            _logger.Debug()?.Invoke("");
        }

        /// <summary>
        /// Gets a string corresponding to the topic: "LOCAL_EVENT_LOG".
        /// </summary>
        public string Topic { get { return ControlApiHandlerEventLogJson.Topic; } }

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

            // Unlike the discovery handler, there is no removal before the add, so calling this
            // twice attaches the handler twice.
            _localDeviceHost.ServicesLifecycleStateChanged += LocalDeviceHostServicesLifecycleStateChanged;
            // Catches up on the current services state, since the event reports only later
            // transitions.
            LocalDeviceHostServicesLifecycleStateChanged(_localDeviceHost.ServicesLifecycleState);
        }

        /// <summary>
        /// Uninitializes handler dependencies: such as local device host, local device etc.
        /// </summary>
        public void UninitializeDependencies()
        {
            _logger.Debug()?.Invoke("");

            _localDeviceHost?.ServicesLifecycleStateChanged -= LocalDeviceHostServicesLifecycleStateChanged;
            _localDeviceHost = null;

            _localEventLog = null;
        }

        /// <summary>
        /// Uninitializes handler data: such as internal state etc.
        /// </summary>
        public void UninitializeData()
        {
            _logger.Debug()?.Invoke("");
        }

        /// <summary>
        /// Processes a received request.
        /// </summary>
        /// <param name="request">A received request.</param>
        public void ProcessRequest(ControlApiRequest request)
        {
            _logger.Debug()?.Invoke($"request = {request}");

            try
            {
                // While services are not Initialized, every command, including unknown ones, is dropped
                // without any response.
                if (_localEventLog is not LocalEventLog localEventLog)
                {
                    return;
                }

                switch (request.Command)
                {
                    case ControlApiHandlerEventLogJson.CommandLog:
                        // All three fields are mandatory; a missing one throws and is answered
                        // with an error response below.
                        localEventLog.LogEvent(request.Priority, request.Category, request.Event);
                        break;

                    case ControlApiHandlerEventLogJson.CommandGet:
                        var events = localEventLog.RetrieveEvents(request.Mark, request.Priority);
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(events.ToJsonArray().ToJsonString()));
                        break;

                    case ControlApiHandlerEventLogJson.CommandSubscribe:
                        // Accepted without a reply and without storing the request; no events are
                        // published for this topic.
                        break;

                    default:
                        ((IControlApiHandler)this).RespondError(request, "unknown command = " + request.Command);
                        break;
                }
            }
            catch (Exception exception)
            {
                _logger.Error()?.Invoke($"exception = {exception.Message} request = {request}");
                ((IControlApiHandler)this).RespondError(request, exception.Message);
            }
        }

        private void LocalDeviceHostServicesLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"state = {state}");

                if (state == LocalDeviceHostDefinitions.LifecycleState.Initialized)
                {
                    // Resolved only when services reach Initialized; a null Services or unregistered log
                    // leaves the field null.
                    _localEventLog = _localDeviceHost?.Services?.GetService<LocalEventLog>();
                }
                else
                {
                    _localEventLog = null;
                }
            }
        }

        #endregion
    }
}
