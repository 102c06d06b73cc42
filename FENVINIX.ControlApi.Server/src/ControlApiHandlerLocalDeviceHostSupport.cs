/*
 * Serves the LOCAL_DEVICE_HOST_SUPPORT topic by forwarding support commands to the host, but only
 * when the host passed to InitializeDependencies also implements ILocalDeviceHostSupport. It
 * subscribes to no events and keeps no requests, so UninitializeData has nothing to clear and each
 * request is handled on its own.
 */
using System;
using System.Text.Json.Nodes;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;

namespace FENVINIX.ControlApi.Server
{
    public class ControlApiHandlerLocalDeviceHostSupport : IControlApiHandler
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Null when no host was given or the host lacks the support interface, and ProcessRequest
        /// then drops every request without a response.
        /// </summary>
        private ILocalDeviceHostSupport _localDeviceHostSupport;

        public ControlApiHandlerLocalDeviceHostSupport(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke();
        }

        public ControlApiHandlerLocalDeviceHostSupport(ILoggerFactory loggerFactory)
            : this(loggerFactory?.CreateLogger<ControlApiHandlerLocalDeviceHostSupport>())
        {
            _logger.Debug()?.Invoke();
        }

        public string Topic => ControlApiHandlerLocalDeviceHostSupportJson.Topic;

        public Action<ControlApiRequest, JsonObject> OnResponse { get; set; }

        public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
        {
            _logger.Debug()?.Invoke();
            // The as cast yields null instead of throwing when the host does not implement the
            // support interface.
            _localDeviceHostSupport = localDeviceHost as ILocalDeviceHostSupport;
        }

        public void UninitializeDependencies()
        {
            _logger.Debug()?.Invoke();
            _localDeviceHostSupport = null;
        }

        public void UninitializeData()
        {
            _logger.Debug()?.Invoke();
        }

        /// <summary>
        /// Only GetBuildConfiguration and GetLogLevel reply on success; the other commands reply
        /// only when an exception is thrown, with an error carrying its message.
        /// </summary>
        public void ProcessRequest(ControlApiRequest request)
        {
            _logger.Debug()?.Invoke($"request = {request}");
            try
            {
                var dependency = _localDeviceHostSupport;
                if (dependency is null)
                {
                    return;
                }

                switch (request.Command)
                {
                    case ControlApiHandlerLocalDeviceHostSupportJson.CommandSetEula:
                        // Accepted throws if the property is missing, and the catch below answers
                        // it with an error response.
                        dependency.SetEula(request.Accepted);
                        break;
                    case ControlApiHandlerLocalDeviceHostSupportJson.CommandGetBuildConfiguration:
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(dependency.BuildConfiguration.ToString()));
                        break;
                    case ControlApiHandlerLocalDeviceHostSupportJson.CommandShowSystemSettings:
                        dependency.ShowSystemSettings();
                        break;
                    case ControlApiHandlerLocalDeviceHostSupportJson.CommandShareInternalsForSupport:
                        dependency.ShareInternalsForSupport();
                        break;
                    // Path is mandatory and must be non-empty, so a missing or empty "path" ends
                    // in an error response; the level is sent back as its LogLevel name.
                    case ControlApiHandlerLocalDeviceHostSupportJson.CommandGetLogLevel:
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(dependency.GetLogLevel(request.Path).ToString()));
                        break;
                    case ControlApiHandlerLocalDeviceHostSupportJson.CommandSetLogLevel:
                        // Level is an iterator, so its entries are parsed only while SetLogLevel
                        // enumerates them. A bad entry throws at that moment, and only when that
                        // happens inside this call does the catch below answer it.
                        dependency.SetLogLevel(request.Level);
                        break;
                    case ControlApiHandlerLocalDeviceHostSupportJson.CommandFetchDiscoveredDevice:
                        // A missing value is passed on as an empty string, never null.
                        dependency.FetchDiscoveredDevice(request.ValueString ?? string.Empty);
                        break;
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
    }
}
