/*
 * Serves the LOGGER topic, which lets a client read the effective level of the "FrontEnd" logger
 * and write its own messages into it. The handler has no host dependency, so its initialize and
 * uninitialize calls only log.
 */
using System;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;
using System.Text.Json.Nodes;

namespace FENVINIX.ControlApi.Server
{
    public class ControlApiHandlerLogger : IControlApiHandler
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Logger of category "FrontEnd" that receives client messages. When it is created from a
        /// null factory it is null, Log then does nothing and GetLogLevel reports None.
        /// </summary>
        private readonly ILogger _loggerFrontEnd;

        public ControlApiHandlerLogger(ILogger logger, ILogger loggerFrontEnd)
        {
            _logger = logger;
            _loggerFrontEnd = loggerFrontEnd;
            _logger.Debug()?.Invoke();
        }

        public ControlApiHandlerLogger(ILoggerFactory loggerFactory)
            : this(loggerFactory?.CreateLogger<ControlApiHandlerLogger>(), loggerFactory?.CreateLogger("FrontEnd"))
        {
            _logger.Debug()?.Invoke();
        }

        public string Topic => "LOGGER";

        public Action<ControlApiRequest, JsonObject> OnResponse { get; set; }

        public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
        {
            _logger.Debug()?.Invoke();
        }

        public void UninitializeDependencies()
        {
            _logger.Debug()?.Invoke();
        }

        public void UninitializeData()
        {
            _logger.Debug()?.Invoke();
        }

        public void ProcessRequest(ControlApiRequest request)
        {
            try
            {
                switch (request.Command)
                {
                    case "GetLogLevel":
                        ((IControlApiHandler)this).RespondOk(request, JsonValue.Create(GetLogLevel().ToString()));
                        break;
                    case "Log":
                        // Writes the client's text at the level GetLogLevel reports, which
                        // IsEnabled has just accepted, so the message passes that level check; no
                        // response is sent on success.
                        _loggerFrontEnd?.Log(GetLogLevel(), request.ValueString);
                        break;
                    default:
                        ((IControlApiHandler)this).RespondError(request, $"unknown command = {request.Command}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures here also go back to the client as an error response.
                _logger.Error()?.Invoke($"exception = {ex.Message} request = {request}");
                ((IControlApiHandler)this).RespondError(request, ex.Message);
            }
        }

        /// <summary>
        /// Probes IsEnabled from Trace upward and returns the first enabled level, which is the
        /// effective minimum. For a logger set to Warning, Trace, Debug and Information fail, so
        /// Warning is returned. None means nothing is enabled or there is no logger.
        /// </summary>
        private LogLevel GetLogLevel()
        {
            if (_loggerFrontEnd is null)
            {
                return LogLevel.None;
            }

            if (_loggerFrontEnd.IsEnabled(LogLevel.Trace))
            {
                return LogLevel.Trace;
            }
            else
            if (_loggerFrontEnd.IsEnabled(LogLevel.Debug))
            {
                return LogLevel.Debug;
            }
            else
            if (_loggerFrontEnd.IsEnabled(LogLevel.Information))
            {
                return LogLevel.Information;
            }
            else
            if (_loggerFrontEnd.IsEnabled(LogLevel.Warning))
            {
                return LogLevel.Warning;
            }
            else
            if (_loggerFrontEnd.IsEnabled(LogLevel.Error))
            {
                return LogLevel.Error;
            }
            else
            if (_loggerFrontEnd.IsEnabled(LogLevel.Critical))
            {
                return LogLevel.Critical;
            }

            return LogLevel.None;
        }
    }
}
