/*
 * Connects control API requests to the ControlApp host. ProcessRequest passes each request to an
 * async dispatcher, which switches on the command, opens a file picker for the file-based loads,
 * calls into the host and, for some commands, answers with RespondOk or RespondError.
 * InitializeDependencies must run first: it stores the host and hooks the notify methods to its
 * file transfer and deployment events. UninitializeDependencies unhooks them and clears the host.
 * The two subscribe commands store their request, and each later host event sends a response
 * against that stored request. UninitializeData drops both stored requests, so later events send
 * nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using FENVINIX.ControlApi.Server;
using FENVINIX.Foundation;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace FENVINIX.ControlApp;

public partial class ControlAppControlApiHandler
: IControlApiHandler
{
    public ControlAppControlApiHandler(
        ILogger logger)
    {
        _syncLock = new object();
        _logger = logger;

        _logger.Debug()?.Invoke("");
    }

    /// <summary>
    /// Chains to the logger constructor with a logger categorized by this class, so both
    /// constructors set up the same fields.
    /// </summary>
    public ControlAppControlApiHandler(
        ILoggerFactory loggerFactory)
    : this(loggerFactory?.CreateLogger<ControlAppControlApiHandler>())
    {
        _logger.Debug()?.Invoke("");
    }

    /// <summary>
    /// The topic comes from ControlApiHandlerApplicationJson, which also supplies the command names
    /// and the notification payload builders, so routing and payloads share one definition.
    /// </summary>
    public string Topic => ControlApiHandlerApplicationJson.Topic;

    public void InitializeDependencies(
        ILocalDeviceHost localDeviceHost)
    {
        _logger.Debug()?.Invoke("");

        // The as cast yields null for any host that is not a ControlApp. In that case no events
        // are hooked, and every later request is answered with the "Internal handler was reset"
        // error.
        _controlApp = localDeviceHost as ControlApp;

        if (_controlApp != null)
        {
            // These subscriptions are the only way the notify methods run. Calling this twice
            // without UninitializeDependencies in between attaches each handler twice, so every
            // notification would be sent twice.
            _controlApp.FileTransferBegin += NotifyFileTransferBegin;
            _controlApp.FileTransferProgress += NotifyFileTransferProgress;
            _controlApp.FileTransferEnd += NotifyFileTransferEnd;

            _controlApp.DeploymentBegin += NotifyDeploymentBegin;
            _controlApp.DeploymentEnd += NotifyDeploymentEnd;
        }
    }

    public void UninitializeDependencies()
    {
        _logger.Debug()?.Invoke("");

        if (_controlApp != null)
        {
            _controlApp.FileTransferBegin -= NotifyFileTransferBegin;
            _controlApp.FileTransferProgress -= NotifyFileTransferProgress;
            _controlApp.FileTransferEnd -= NotifyFileTransferEnd;

            _controlApp.DeploymentBegin -= NotifyDeploymentBegin;
            _controlApp.DeploymentEnd -= NotifyDeploymentEnd;

            // Clearing the host makes every later request fail in the dispatcher, while requests
            // already past the host lookup keep their local copy.
            _controlApp = null;
        }
    }

    public void UninitializeData()
    {
        _logger.Debug()?.Invoke("");

        // Only the stored requests are cleared and the event handlers stay attached. Each notify
        // method checks for null, so events then do nothing.
        _subscribeFileTransferRequest = null;
        _subscribeDeploymentRequest = null;
    }

    /// <summary>
    /// Formatting the request reads every mandatory field, so a request that lacks one throws here,
    /// to the connection's request loop, which answers it with an error, and not in the async part
    /// below, where the throw (its log line and its catch read the same fields) would end the
    /// process.
    /// </summary>
    public void ProcessRequest(
        ControlApiRequest request)
    {
        _ = request.ToString();

        // The call is not awaited, so ProcessRequest returns once the dispatcher reaches its first
        // incomplete await, such as an open file picker. The answer is sent later from the async
        // part.
        ProcessRequestAsync(request);
    }

    private async void ProcessRequestAsync(
        ControlApiRequest request)
    {
        _logger.Debug()?.Invoke($"request = {request}");

        try
        {
            // The host is read once into a local, so a request that is waiting on the picker keeps
            // using that host even if UninitializeDependencies clears the field meanwhile.
            var controlApp = _controlApp ?? throw new Exception("Internal handler was reset");

            switch (request.Command)
            {
                case ControlApiHandlerApplicationJson.CommandLoadDeploymentPresets:
                    {
                        // A null result means the picker was dismissed without a choice. The case
                        // then ends without calling the host and without sending any response.
                        var fileResult =
                            await FilePicker.Default.PickAsync(new PickOptions {});

                        if (fileResult != null)
                        {
                            // The load cases send no answer of their own. Only an exception from
                            // the host produces one, through the catch below.
                            controlApp.LoadDeploymentPresets(
                                fileResult.FullPath);
                        }
                    }

                    break;

                case ControlApiHandlerApplicationJson.CommandLoadDeploymentFull:
                    {
                        var fileResult =
                            await FilePicker.Default.PickAsync(new PickOptions {});

                        if (fileResult != null)
                        {
                            controlApp.LoadDeploymentFull(
                                fileResult.FullPath);
                        }
                    }

                    break;

                case ControlApiHandlerApplicationJson.CommandLoadDeploymentFullPreloaded:
                    {
                        var deploymentName =
                            request.ValueString;

                        // Awaiting the host call means its failures reach the catch and are
                        // answered as errors. The name is passed on as given, with no null check
                        // here.
                        await controlApp.LoadDeploymentFullPreloaded(
                            deploymentName).ConfigureAwait(false);
                    }

                    break;

                case ControlApiHandlerApplicationJson.CommandLoadDeploymentParametersSynchronization:
                    {
                        var fileResult =
                            await FilePicker.Default.PickAsync(new PickOptions {});

                        if (fileResult != null)
                        {
                            controlApp.LoadDeploymentParametersSynchronization(
                                fileResult.FullPath);
                        }
                    }

                    break;

                case ControlApiHandlerApplicationJson.CommandSubscribeFileTransfer:
                    {
                        // Storing the request replaces any earlier file transfer subscription, so
                        // only the latest subscriber gets events. No response is sent when
                        // subscribing.
                        _subscribeFileTransferRequest = request;
                    }

                    break;

                case ControlApiHandlerApplicationJson.CommandSubscribeDeployment:
                    {
                        _subscribeDeploymentRequest = request;
                    }

                    break;

                // Direct answers pass false as the last argument, while notifications on a stored
                // subscription pass true.
                case ControlApiHandlerApplicationJson.CommandLoadError:
                    {
                        ((IControlApiHandler)this).RespondOk(
                            request,
                            JsonValue.Create(
                                controlApp.DeploymentError),
                            false);
                    }

                    break;

                case ControlApiHandlerApplicationJson.CommandLoadPanel:
                    {
                        ((IControlApiHandler)this).RespondOk(
                            request,
                            JsonValue.Create(
                                controlApp.LoadPanel()),
                            false);
                    }

                    break;

                case ControlApiHandlerApplicationJson.CommandLoadPresets:
                    {
                        ((IControlApiHandler)this).RespondOk(
                            request,
                            JsonValue.Create(
                                controlApp.LoadPresets()),
                            false);
                    }

                    break;

                // Unlike CommandLoadError, which returns the host's DeploymentError value, this
                // only calls the host and sends no response on success.
                case ControlApiHandlerApplicationJson.CommandLoadDeploymentError:
                    {
                        controlApp.LoadDeploymentError();
                    }

                    break;

                default:
                    {
                        ((IControlApiHandler)this).RespondError(
                            request,
                            $"unknown command = {request.Command}",
                            false);
                    }

                    break;
            }
        }
        catch (Exception e)
        {
            // Any failure, including a missing host, is logged and answered with the exception
            // message. The exception is not rethrown, so it does not leave the async void method
            // from here.
            _logger.Error()?.Invoke($"exception = {e.Message} request = {request}");

            ((IControlApiHandler)this).RespondError(
                request,
                e.Message,
                false);
        }
    }

    private void NotifyFileTransferBegin()
    {
        _logger.Debug()?.Invoke("");

        // With no subscriber the event is dropped, not queued, so a subscription made later does
        // not receive earlier events.
        if (_subscribeFileTransferRequest == null)
        {
            return;
        }

        var response =
            ControlApiHandlerApplicationJson.CreateFileTransferBegin(
                _subscribeFileTransferRequest);

        ((IControlApiHandler)this).Respond(
            _subscribeFileTransferRequest,
            response,
            true);
    }

    private void NotifyFileTransferProgress(
        int progress)
    {
        _logger.Debug()?.Invoke($"progress = {progress}");

        if (_subscribeFileTransferRequest == null)
        {
            return;
        }

        // The progress value is passed through unchanged, with no range check here.
        var response =
            ControlApiHandlerApplicationJson.CreateFileTransferProgress(
                _subscribeFileTransferRequest,
                progress);

        ((IControlApiHandler)this).Respond(
            _subscribeFileTransferRequest,
            response,
            true);
    }

    private void NotifyFileTransferEnd(
        string error)
    {
        _logger.Debug()?.Invoke($"error = {error}");

        if (_subscribeFileTransferRequest == null)
        {
            return;
        }

        var response =
            ControlApiHandlerApplicationJson.CreateFileTransferEnd(
                _subscribeFileTransferRequest,
                error);

        ((IControlApiHandler)this).Respond(
            _subscribeFileTransferRequest,
            response,
            true);
    }

    private void NotifyDeploymentBegin()
    {
        _logger.Debug()?.Invoke("");

        // Deployment events follow the same pattern as file transfer events, using the deployment
        // subscription instead.
        if (_subscribeDeploymentRequest == null)
        {
            return;
        }

        var response =
            ControlApiHandlerApplicationJson.CreateDeploymentBegin(
                _subscribeDeploymentRequest);

        ((IControlApiHandler)this).Respond(
            _subscribeDeploymentRequest,
            response,
            true);
    }

    private void NotifyDeploymentEnd()
    {
        _logger.Debug()?.Invoke("");

        if (_subscribeDeploymentRequest == null)
        {
            return;
        }

        var response =
            ControlApiHandlerApplicationJson.CreateDeploymentEnd(
                _subscribeDeploymentRequest);

        ((IControlApiHandler)this).Respond(
            _subscribeDeploymentRequest,
            response,
            true);
    }
}
