/*
 * Serves the WINDOWS_MANAGER topic: clients create, close and activate views by name and may
 * subscribe to window changes. InitializeDependencies looks up an IWindowsManager from the device
 * host's services and hooks its Created, Closed, Activated and Deactivated events, and
 * UninitializeDependencies unhooks them. A single stored Subscribe request acts as the
 * subscription. Each event, and a snapshot of the current views sent right after subscribing,
 * becomes a notification built from that request. Without a windows manager, view commands do
 * nothing and no snapshot is sent.
 */
using FENVINIX.Foundation;
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.ControlApi.Server
{
    public static class ControlApiHandlerWindowsManagerJson
    {
        public const string Topic = "WINDOWS_MANAGER";

        public const string CommandCreate = "Create";
        public const string CommandClose = "Close";
        public const string CommandActivate = "Activate";
        public const string CommandSubscribe = "Subscribe";
        public const string CommandUnsubscribe = "Unsubscribe";

        public const string PropertyView = "view";
        public const string PropertyType = "type";

        /// <summary>
        /// Extension block: request.View reads the non-empty string "view" from the request's data
        /// on each access.
        /// </summary>
        extension(ControlApiRequest request)
        {
            public string View => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyView);
        }

        /// <summary>
        /// Builds an ok response from the subscribing request and adds the view name and change
        /// type to its data, for example view "main" with type "closed".
        /// </summary>
        public static JsonObject CreateChanged(ControlApiRequest request, string view, string type)
        {
            var response = request.CreateOkResponse(true);
            response["data"][PropertyView] = view;
            response["data"][PropertyType] = type;
            return response;
        }
    }

    public class ControlApiHandlerWindowsManager : IControlApiHandler
    {
        private readonly ILogger _logger;
        private IWindowsManager _windowsManager;
        /// <summary>
        /// Holds at most one subscriber: a second Subscribe replaces the first, so notifications
        /// are built only from the latest Subscribe request.
        /// </summary>
        private ControlApiRequest _subscribe; 

        public ControlApiHandlerWindowsManager(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke("");
        }

        public ControlApiHandlerWindowsManager(ILoggerFactory loggerFactory) : this(loggerFactory?.CreateLogger<ControlApiHandlerWindowsManager>())
        {
            _logger.Debug()?.Invoke("");
        }

        public string Topic => ControlApiHandlerWindowsManagerJson.Topic;
        public Action<ControlApiRequest, JsonObject> OnResponse { get; set; }

        public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
        {
            _logger.Debug()?.Invoke("");
            // Services may be null or lack the service, leaving _windowsManager null; the event
            // hookup below is then skipped.
            _windowsManager = localDeviceHost.Services?.GetService<IWindowsManager>();

            if (_windowsManager is IWindowsManager windowsManager)
            {
                windowsManager.Created += WindowsManagerCreated;
                windowsManager.Closed += WindowsManagerClosed;
                windowsManager.Activated += WindowsManagerActivated;
                windowsManager.Deactivated += WindowsManagerDeactivated;
            }
        }

        public void UninitializeDependencies()
        {
            _logger.Debug()?.Invoke("");

            if (_windowsManager is IWindowsManager windowsManager)
            {
                windowsManager.Created -= WindowsManagerCreated;
                windowsManager.Closed -= WindowsManagerClosed;
                windowsManager.Activated -= WindowsManagerActivated;
                windowsManager.Deactivated -= WindowsManagerDeactivated;
            }

            // Clearing the field after unhooking turns later view commands into no-ops and stops
            // NotifyCurrent from enumerating the released manager.
            _windowsManager = null;
        }

        public void UninitializeData()
        {
            _logger.Debug()?.Invoke("");
            // Dropping the stored request ends the subscription; any later event is ignored by
            // NotifyChanged.
            _subscribe = null;
        }

        public void ProcessRequest(ControlApiRequest request)
        {
            _logger.Debug()?.Invoke($"request = {request}");
            try
            {
                switch (request.Command)
                {
                    case ControlApiHandlerWindowsManagerJson.CommandCreate:
                    {
                        // With no windows manager the command is skipped. As with Close and
                        // Activate, no reply is sent on success.
                        if (_windowsManager is IWindowsManager windowsManager)
                        {
                            windowsManager.Create(request.View);
                        }
                    }
                        break;
                    case ControlApiHandlerWindowsManagerJson.CommandClose:
                    {
                        if (_windowsManager is IWindowsManager windowsManager)
                        {
                            windowsManager.Close(request.View);
                        }
                    }
                        break;
                    case ControlApiHandlerWindowsManagerJson.CommandActivate:
                    {
                        if (_windowsManager is IWindowsManager windowsManager)
                        {
                            windowsManager.Activate(request.View);
                        }
                    }
                        break;                    
                    case ControlApiHandlerWindowsManagerJson.CommandSubscribe:
                    {
                        // The request must be stored before NotifyCurrent, which returns early
                        // while _subscribe is null.
                        _subscribe = request;
                        NotifyCurrent();
                    }
                        break;
                    case ControlApiHandlerWindowsManagerJson.CommandUnsubscribe:
                    {
                        // Unsubscribe sends no reply and does not check which request is stored;
                        // any subscription is dropped.
                        _subscribe = null;
                    }
                        break;
                    default:
                        ((IControlApiHandler)this).RespondError(request, "unknown command = " + request.Command);
                        break;
                }
            }
            catch (Exception exception)
            {
                // Any exception raised while handling, such as from reading the view property or
                // from the windows manager, is returned as an error reply carrying its message.
                _logger.Error()?.Invoke($"exception = {exception.Message} request = {request}");
                ((IControlApiHandler)this).RespondError(request, exception.Message);
            }
        }

        /// <summary>
        /// Sends one "current" notification per view in the manager's Current list, so with two
        /// open views a new subscriber gets two messages.
        /// </summary>
        private void NotifyCurrent()
        {
            _logger.Debug()?.Invoke("");
            if (_subscribe == null)
            {
                return;
            }
            if (_windowsManager == null)
            {
                return;
            }
            foreach (var view in _windowsManager.Current)
            {
                NotifyChanged(view, "current");
            }
        }

        /// <summary>
        /// Every notification is built from the stored Subscribe request, not from whatever caused
        /// the change. A Created event for "main" yields data with view "main" and type "created".
        /// </summary>
        private void NotifyChanged(string view, string change)
        {
            _logger.Debug()?.Invoke("view = " + view + " change = " + change);
            if (_subscribe == null)
            {
                return;
            }

            var response = ControlApiHandlerWindowsManagerJson.CreateChanged(_subscribe, view, change);
            ((IControlApiHandler)this).Respond(_subscribe, response, true);
        }

        /// <summary>
        /// The four event handlers differ only in the change type string passed to NotifyChanged.
        /// </summary>
        private void WindowsManagerCreated(string view)
        {
            NotifyChanged(view, "created");
        }

        private void WindowsManagerClosed(string view)
        {
            NotifyChanged(view, "closed");
        }

        private void WindowsManagerActivated(string view)
        {
            NotifyChanged(view, "activated");
        }

        private void WindowsManagerDeactivated(string view)
        {
            NotifyChanged(view, "deactivated");
        }
    }
}
