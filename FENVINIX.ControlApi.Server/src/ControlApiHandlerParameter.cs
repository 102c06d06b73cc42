using FENVINIX.Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.ControlApi.Server
{
  /// <summary>
  /// This is the form handling the parameter aspects of the control api for the server.
  /// </summary>
  public class ControlApiHandlerParameter : IControlApiHandler
  {
    /// <summary>
    /// The session logger.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Lock for synchronization.
    /// </summary>
    private readonly object _syncLock = new object();

    /// <summary>
    /// The subscriber id.
    /// </summary>
    private string _subscriberId = Guid.NewGuid().ToString();

    /// <summary>
    /// The local device host.
    /// </summary>
    private ILocalDeviceHost? _localDeviceHost;

    /// <summary>
    /// The parameter information service.
    /// </summary>
    private ISupportParameterInformation? _provideParameterInformation;

    /// <summary>
    /// The subscribe service.
    /// </summary>
    private SubscribeParametersNotify? _subscribeParametersNotify;

    /// <summary>
    /// The set parameter service.
    /// </summary>
    private ISupportSetParameters? _setParameters;

    /// <summary>
    /// The execute command service.
    /// </summary>
    private ISupportExecuteCommand? _executeCommand;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="logger">logger reference.</param>
    public ControlApiHandlerParameter(ILogger logger)
    {
      _logger = logger;
      _logger.Debug()?.Invoke("");
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="loggerFactory">logger factory reference.</param>
    public ControlApiHandlerParameter(ILoggerFactory? loggerFactory)
      : this(loggerFactory?.CreateLogger<ControlApiHandlerParameter>()!)
    {
      _logger.Debug()?.Invoke("");
    }

    /// <summary>
    /// The topic of the form.
    /// </summary>
    public string Topic => "PARAMETER";

    /// <summary>
    /// The on response action vom form.
    /// </summary>
    /// <remarks>The action to supply a response to the caller registers in the hander manager.</remarks>
    public Action<ControlApiRequest, JsonObject?> OnResponse { get; set; } = default!;

    /// <summary>
    /// Initialize the needed aspects.
    /// </summary>
    /// <param name="localDeviceHost">local device host reference.</param>
    /// <remarks>This is invoked from the handler manager when local device host is available.</remarks>
    public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
    {
      _logger.Debug()?.Invoke("");

      _localDeviceHost = localDeviceHost;
      // Removing the handler before adding it keeps a repeated call from subscribing twice, so
      // each state change reaches this handler once.
      _localDeviceHost.ServicesLifecycleStateChanged -= LocalDeviceHostServicesLifecycleStateChanged;
      _localDeviceHost.ServicesLifecycleStateChanged += LocalDeviceHostServicesLifecycleStateChanged;
      // The current state is applied at once, because the host may already be open and no change
      // event would follow to fetch the services.
      LocalDeviceHostServicesLifecycleStateChanged(_localDeviceHost.ServicesLifecycleState);
    }

    /// <summary>
    /// Uninitialize the needed aspects.
    /// </summary>
    /// <remarks>This is invoked from the handler manager when local device host is not available any more.</remarks>
    public void UninitializeDependencies()
    {
      _logger.Debug()?.Invoke("");
      if (_localDeviceHost != null)
      {
        _localDeviceHost.ServicesLifecycleStateChanged -= LocalDeviceHostServicesLifecycleStateChanged;
      }
      // After this point only state events from a newly given host reach the handler.
      _localDeviceHost = null;

      _provideParameterInformation = null;

      _setParameters = null;

      _subscribeParametersNotify = null;

      _executeCommand = null;
    }

    /// <summary>
    /// Uninitialize received data.
    /// </summary>
    /// <remarks>This is invoked from the handler manager when a websocket connection or a reset of a form is established.</remarks>
    public void UninitializeData()
    {
      _logger.Debug()?.Invoke("subscriberId = " + _subscriberId);
      // Both the pushed and the polled registrations are dropped, since one subscriber id may hold
      // entries in both after a mix of parameters.
      _subscribeParametersNotify?.RemoveSubscriberNonPoll(_subscriberId);
      _subscribeParametersNotify?.RemoveSubscriberPoll(_subscriberId);
    }

    /// <summary>
    /// Process an incoming request.
    /// </summary>
    /// <param name="request">request to process.</param>
    /// <remarks>The handler manager matches requests for this handler's topic. The handler ensures to cause a response.</remarks>
    public void ProcessRequest(ControlApiRequest request)
    {
      // The lifecycle state is logged with each request, because a missing service leads to an
      // error or to silence depending on the command.
      _logger.Debug()?.Invoke($"services = {_localDeviceHost?.ServicesLifecycleState} request = {request}");
      try
      {
        switch (request.Command)
        {
          case "GET_PARAMETER_INFO":
            ProcessGetParameterInfo(request);
            break;
          case "SET_PARAMETER":
            ProcessSetParameter(request);
            break;
          case "SUBSCRIBE_PARAMETER":
            ProcessSubscribeParameter(request);
            break;
          case "UNSUBSCRIBE_PARAMETER":
            ProcessUnsubscribeParameter(request);
            break;
          case "SUBSCRIBE_PARAMETERS":
            ProcessSubscribeParameters(request);
            break;
          case "UNSUBSCRIBE_PARAMETERS":
            ProcessUnsubscribeParameters(request);
            break;
          case "EXEC_PARAMETER":
            ProcessExecuteCommand(request);
            break;
          default:
            ((IControlApiHandler)this).RespondError(request, "unsupported command = " + request.Command, false);
            break;
        }
      }
      catch (Exception ex)
      {
        // Any exception from parsing or from a service, such as a missing mandatory property,
        // becomes a single error response carrying the message.
        _logger.Error()?.Invoke($"exception = {ex.Message} request = {request}");
        ((IControlApiHandler)this).RespondError(request, ex.Message, false);
      }
    }

    /// <summary>
    /// Local device host services lifecycle state changed.
    /// </summary>
    /// <param name="state">lifecycle state.</param>
    private void LocalDeviceHostServicesLifecycleStateChanged(LocalDeviceHostDefinitions.LifecycleState state)
    {
      // All four services are swapped under one lock, so a state change never leaves some of them
      // from the old state and some from the new.
      lock (_syncLock)
      {
        _logger.Debug()?.Invoke($"state = {state}");
        // The services are taken only while the host is Initialized; in any other state they are cleared,
        // and commands then report that a service is unavailable or do nothing.
        if (state == LocalDeviceHostDefinitions.LifecycleState.Initialized)
        {
          _provideParameterInformation = _localDeviceHost?.Services?.GetService<ISupportParameterInformation>();
          _subscribeParametersNotify = _localDeviceHost?.Services?.GetService<SubscribeParametersNotify>();
          _setParameters = _localDeviceHost?.Services?.GetService<ISupportSetParameters>();
          _executeCommand = _localDeviceHost?.Services?.GetService<ISupportExecuteCommand>();
        }
        else
        {
          _provideParameterInformation = null;
          _subscribeParametersNotify = null;
          _setParameters = null;
          _executeCommand = null;
        }
      }
    }

    /// <summary>
    /// Process GET_PARAMETER_INFO.
    /// </summary>
    /// <param name="request">The API request.</param>
    private void ProcessGetParameterInfo(ControlApiRequest request)
    {
      string asset = request.InfoAsset;
      string path = request.InfoPath;
      if (_provideParameterInformation is not ISupportParameterInformation provideParameterInformation)
      {
        ((IControlApiHandler)this).RespondError(request, "Parameter information service is not available", false);
        return;
      }
      JsonElement parameterInformation = provideParameterInformation.GetParameterInformation(asset, path);
      // An Undefined element means the service knows no such parameter, and that is reported as an
      // error instead of an empty answer.
      if (parameterInformation.ValueKind == JsonValueKind.Undefined)
      {
        ((IControlApiHandler)this).RespondError(request, "No parameter information for asset = " + asset + " path = " + path, false);
        return;
      }
      JsonObject response = ControlApiHandlerParameterJson.CreateGetParameterInfo(request, parameterInformation);
      ((IControlApiHandler)this).Respond(request, response, false);
    }

    /// <summary>
    /// Process SET_PARAMETER.
    /// </summary>
    /// <param name="request">The API request.</param>
    private void ProcessSetParameter(ControlApiRequest request)
    {
      string asset = request.InfoAsset;
      var parameter = request.Parameter;
      // No response is sent on success, and the request is dropped without a word when the set
      // service is missing.
      _setParameters?.SetParameter(asset, parameter);
    }

    /// <summary>
    /// Process SUBSCRIBE_PARAMETER.
    /// </summary>
    /// <param name="request">The API request.</param>
    private void ProcessSubscribeParameter(ControlApiRequest request)
    {
      if (_provideParameterInformation is not ISupportParameterInformation provideParameterInformation)
      {
        ((IControlApiHandler)this).RespondError(request, "Parameter information service is not available", true);
        return;
      }
      string asset = request.InfoAsset;
      string path = request.InfoPath;
      string format = request.Format;
      // The "poll" flag of the parameter decides the registry, and unsubscribe checks the same
      // flag, so both must agree or the entry stays behind.
      if (provideParameterInformation.HasFlag(asset, path, "poll"))
      {
        // The callbacks hold on to the original request, so every later publish is tied to this
        // subscription's request.
        _subscribeParametersNotify?.SubscribeParameterPoll(new SubscribeInfo(_subscriberId, asset, path, format,
          (value) => { ProcessValueChanged(request, asset, path, format, value); },
          (attribute, value) => { ProcessAttributeChanged(request, asset, path, format, attribute, value); }));
      }
      else
      {
        _subscribeParametersNotify?.SubscribeParameterNonPoll(new SubscribeInfo(_subscriberId, asset, path, format,
          (value) => { ProcessValueChanged(request, asset, path, format, value); },
          (attribute, value) => { ProcessAttributeChanged(request, asset, path, format, attribute, value); }));
      }
    }

    /// <summary>
    /// Process UNSUBSCRIBE_PARAMETER.
    /// </summary>
    /// <param name="request">The API request.</param>
    private void ProcessUnsubscribeParameter(ControlApiRequest request)
    {
      if (_provideParameterInformation is not ISupportParameterInformation provideParameterInformation)
      {
        ((IControlApiHandler)this).RespondError(request, "Parameter information service is not available", true);
        return;
      }
      string asset = request.InfoAsset;
      string path = request.InfoPath;
      string format = request.Format;
      // The same flag is asked again here; if it changed since subscribing, the removal goes to
      // the other registry.
      if (provideParameterInformation.HasFlag(asset, path, "poll"))
      {
        _subscribeParametersNotify?.UnsubscribeParameterPoll(new UnsubscribeInfo(_subscriberId, asset, path, format));
      }
      else
      {
        _subscribeParametersNotify?.UnsubscribeParameterNonPoll(new UnsubscribeInfo(_subscriberId, asset, path, format));
      }
    }

    /// <summary>
    /// Process SUBSCRIBE_PARAMETERS.
    /// </summary>
    /// <param name="request">The API request.</param>
    private void ProcessSubscribeParameters(ControlApiRequest request)
    {
      if (_provideParameterInformation is not ISupportParameterInformation provideParameterInformation)
      {
        ((IControlApiHandler)this).RespondError(request, "Parameter information service is not available", true);
        return;
      }
      JsonElement parameters = request.Parameters;
      // A non-array "parameters" value is ignored and gets no response.
      if (parameters.ValueKind != JsonValueKind.Array)
      {
        return;
      }
      var parametersNonPoll = new List<SubscribeInfo>();
      var parametersPoll = new List<SubscribeInfo>();
      foreach (JsonElement parameter in parameters.EnumerateArray())
      {
        // One bad entry throws before any subscription is made, because the lists are only handed
        // over after the loop.
        var parameterInfo = parameter.GetMandatoryProperty(ControlApiHandlerParameterJson.PropertyInfo);
        string asset = parameterInfo.GetMandatoryPropertyStringNonEmpty(ControlApiHandlerParameterJson.PropertyAsset);
        string path = parameterInfo.GetMandatoryPropertyStringNonEmpty("path");
        // Format is read from the entry itself, while asset and path come from its "idInfo"
        // object.
        string format = parameter.GetMandatoryPropertyStringNonEmpty("format");
        if (provideParameterInformation.HasFlag(asset, path, "poll"))
        {
          parametersPoll.Add(new SubscribeInfo(_subscriberId, asset, path, format,
            (value) => { ProcessValueChanged(request, asset, path, format, value); },
            (attribute, value) => { ProcessAttributeChanged(request, asset, path, format, attribute, value); }));
        }
        else
        {
          parametersNonPoll.Add(new SubscribeInfo(_subscriberId, asset, path, format,
          (value) => { ProcessValueChanged(request, asset, path, format, value); },
          (attribute, value) => { ProcessAttributeChanged(request, asset, path, format, attribute, value); }));
        }
      }
      // Empty lists are skipped, so a service is never called with nothing to do.
      if (parametersPoll.Count > 0)
      {
        _subscribeParametersNotify?.SubscribeParametersPoll(parametersPoll);
      }
      if (parametersNonPoll.Count > 0)
      {
        _subscribeParametersNotify?.SubscribeParametersNonPoll(parametersNonPoll);
      }
    }

    /// <summary>
    /// Process UNSUBSCRIBE_PARAMETERS.
    /// </summary>
    /// <param name="request">The API request.</param>
    private void ProcessUnsubscribeParameters(ControlApiRequest request)
    {
      if (_provideParameterInformation is not ISupportParameterInformation provideParameterInformation)
      {
        ((IControlApiHandler)this).RespondError(request, "Parameter information service is not available", true);
        return;
      }
      // This mirrors the subscribe path, including the per-entry check of the "poll" flag.
      JsonElement parameters = request.Parameters;
      if (parameters.ValueKind != JsonValueKind.Array)
      {
        return;
      }
      var parametersNonPoll = new List<UnsubscribeInfo>();
      var parametersPoll = new List<UnsubscribeInfo>();
      foreach (var parameter in parameters.EnumerateArray())
      {
        var parameterInfo = parameter.GetMandatoryProperty(ControlApiHandlerParameterJson.PropertyInfo);
        string asset = parameterInfo.GetMandatoryPropertyStringNonEmpty(ControlApiHandlerParameterJson.PropertyAsset);
        string path = parameterInfo.GetMandatoryPropertyStringNonEmpty("path");
        string format = parameter.GetMandatoryPropertyStringNonEmpty("format");
        if (provideParameterInformation.HasFlag(asset, path, "poll"))
        {
          parametersPoll.Add(new UnsubscribeInfo(_subscriberId, asset, path, format));
        }
        else
        {
          parametersNonPoll.Add(new UnsubscribeInfo(_subscriberId, asset, path, format));
        }
      }
      if (parametersPoll.Count > 0)
      {
        _subscribeParametersNotify?.UnsubscribeParametersPoll(parametersPoll);
      }
      if (parametersNonPoll.Count > 0)
      {
        _subscribeParametersNotify?.UnsubscribeParametersNonPoll(parametersNonPoll);
      }
    }

    /// <summary>
    /// Process EXEC_PARAMETER.
    /// </summary>
    /// <param name="request">The API request.</param>
    private void ProcessExecuteCommand(ControlApiRequest request)
    {
      string command = request.ExecCommand;
      string asset = request.InfoAsset;
      string path = request.InfoPath;
      var arguments = request.Arguments;
      // Arguments are passed through the sanitizer before they are put into the command info.
      ControlApiExtensions.SanitizeCommandArguments(command, arguments);
      // The request's command id goes along with the command, and nothing is answered here when
      // the service is missing.
      _executeCommand?.ExecuteCommand(asset, new CommandInfo
      {
        Path = path,
        Command = command,
        Arguments = arguments,
        RequestId = request.CommandId,
      });
    }

    /// <summary>
    /// Process parameter value changed.
    /// </summary>
    /// <param name="request">request.</param>
    /// <param name="asset">asset identifier.</param>
    /// <param name="path">data point path.</param>
    /// <param name="format">data point format.</param>
    /// <param name="value">data point value.</param>
    private void ProcessValueChanged(ControlApiRequest request, string asset,
      string path, string format, JsonElement value)
    {
      // Called from the subscription service for each pushed or polled value change.
      _logger.Debug()?.Invoke($"asset = {asset} path = {path} format = {format} value = {value}");
      var response = ControlApiHandlerParameterJson.CreateValueChanged(request, asset, path, format, value);
      ((IControlApiHandler)this).Respond(request, response, true);
    }

    /// <summary>
    /// Process parameter attribute changed.
    /// </summary>
    /// <param name="request">request.</param>
    /// <param name="asset">asset identifier.</param>
    /// <param name="path">data point path.</param>
    /// <param name="format">data point format.</param>
    /// <param name="attribute">attribute name.</param>
    /// <param name="value">attribute value.</param>
    private void ProcessAttributeChanged(ControlApiRequest request, string asset,
      string path, string format, string attribute, JsonElement value)
    {
      _logger.Debug()?.Invoke($"asset = {asset} path = {path} format = {format} attribute = {attribute} value = {value}");
      var response = ControlApiHandlerParameterJson.CreateAttributeChanged(request, asset, path, format, attribute, value);
      ((IControlApiHandler)this).Respond(request, response, true);
    }
  }

  /// <summary>
  /// Some internals of the parameter messages.
  /// </summary>
  public static class ControlApiHandlerParameterJson
  {
    /// <summary>
    /// Topic.
    /// </summary>
    public const string Topic = "PARAMETER";

    /// <summary>
    /// Command GET_PARAMETER_INFO.
    /// </summary>
    public const string CommandGetParameterInfo = "GET_PARAMETER_INFO";

    /// <summary>
    /// Command GET_PARAMETER.
    /// </summary>
    public const string CommandGetParameter = "GET_PARAMETER";

    /// <summary>
    /// Command GET_PARAMETERS.
    /// </summary>
    public const string CommandGetParameters = "GET_PARAMETERS";

    /// <summary>
    /// Command SET_PARAMETER.
    /// </summary>
    public const string CommandSetParameter = "SET_PARAMETER";

    /// <summary>
    /// Command SET_PARAMETERS.
    /// </summary>
    public const string CommandSetParameters = "SET_PARAMETERS";

    /// <summary>
    /// Command SET_PARAMETERS_BY_PATH.
    /// </summary>
    public const string CommandSetParametersByPath = "SET_PARAMETERS_BY_PATH";

    /// <summary>
    /// Command SUBSCRIBE_PARAMETER.
    /// </summary>
    public const string CommandSubscribeParameter = "SUBSCRIBE_PARAMETER";

    /// <summary>
    /// Command SUBSCRIBE_PARAMETERS.
    /// </summary>
    public const string CommandSubscribeParameters = "SUBSCRIBE_PARAMETERS";

    /// <summary>
    /// Command UNSUBSCRIBE_PARAMETER.
    /// </summary>
    public const string CommandUnsubscribeParameter = "UNSUBSCRIBE_PARAMETER";

    /// <summary>
    /// Command UNSUBSCRIBE_PARAMETERS.
    /// </summary>
    public const string CommandUnsubscribeParameters = "UNSUBSCRIBE_PARAMETERS";

    /// <summary>
    /// Command EXEC_PARAMETER.
    /// </summary>
    public const string CommandExecParameter = "EXEC_PARAMETER";

    /// <summary>
    /// Command EXEC_PARAMETERS.
    /// </summary>
    public const string CommandExecParameters = "EXEC_PARAMETERS";

    /// <summary>
    /// PARAMETERS tag.
    /// </summary>
    public const string PropertyParameters = "parameters";

    /// <summary>
    /// INFO tag.
    /// </summary>
    public const string PropertyInfo = "idInfo";

    /// <summary>
    /// ASSET tag.
    /// </summary>
    public const string PropertyAsset = "assetId";

    /// <summary>
    /// EXEC_COMMAND tag.
    /// </summary>
    public const string PropertyExecCommand = "execCommand";

    /// <summary>
    /// ARGUMENTS tag.
    /// </summary>
    public const string PropertyArguments = "args";

    /// <summary>
    /// ATTRIBUTE tag.
    /// </summary>
    public const string PropertyAttribute = "attribute";

    /// <summary>
    /// HCONTROL_INFO tag.
    /// </summary>
    public const string PropertyHControlInfo = "hcontrolInfo";

    /// <summary>
    /// Accessors on the API request message.
    /// </summary>
    /// <param name="request">request to yield values for.</param>
    extension(ControlApiRequest request)
    {
      /// <summary>
      /// Retrieve the parameters from the API request message.
      /// </summary>
      public JsonElement Parameters
        => request.Data.GetMandatoryProperty(PropertyParameters);

      /// <summary>
      /// Retrieve the info from the API request message.
      /// </summary>
      public JsonElement Info => request.Data.GetMandatoryProperty(PropertyInfo);

      /// <summary>
      /// Retrieve the info.asset from the API request message.
      /// </summary>
      public string InfoAsset =>
        request.Info.GetMandatoryPropertyStringNonEmpty(ControlApiHandlerParameterJson.PropertyAsset);

      /// <summary>
      /// Retrieve the info.path from the API request message.
      /// </summary>
      public string InfoPath => request.Info.GetMandatoryPropertyStringNonEmpty("path");

      /// <summary>
      /// Retrieve the parameter from the API request message.
      /// </summary>
      public ParameterInfo Parameter
        => new ParameterInfo(request.InfoPath, request.Format, request.ValueElement);

      /// <summary>
      /// Retrieve the exec command from the API request message.
      /// </summary>
      public string ExecCommand =>
        request.Data.GetMandatoryPropertyStringNonEmpty(PropertyExecCommand);

      /// <summary>
      /// Retrieve the arguments from the API request message.
      /// </summary>
      public JsonObject Arguments =>
        request.Data.GetOptionalProperty(PropertyArguments).ExtractCommandArguments();
    }

    /// <summary>
    /// Create GET_PARAMETER_INFO.
    /// </summary>
    /// <param name="request">connected request.</param>
    /// <param name="parameterInformation">parameter information.</param>
    public static JsonObject CreateGetParameterInfo(ControlApiRequest request, JsonElement parameterInformation)
    {
      // The OK response comes with a "data" object, which the following lines fill.
      JsonObject root = request.CreateOkResponse(true);
      JsonObject data = root.GetMandatoryPropertyAsObject("data");
      // The request's "idInfo" is echoed back so the client can match the answer to the parameter.
      data[PropertyInfo] = request.Data.GetMandatoryProperty(PropertyInfo).AsNode();
      data[PropertyHControlInfo] = parameterInformation.GetMandatoryProperty("data").GetMandatoryProperty(PropertyHControlInfo).AsNode();
      // "_enabled" and the "dis" flag are taken out of the control info before it goes to the
      // client.
      data.GetMandatoryPropertyAsObject(PropertyHControlInfo).Remove("_enabled");
      // If "dis" was the only flag, the whole "_flags" array goes away with it, as RemoveArrayItem
      // deletes arrays that end up empty.
      data.GetMandatoryPropertyAsObject(PropertyHControlInfo).RemoveArrayItem("_flags", "dis");
      return root;
    }

    /// <summary>
    /// Create VALUE_CHANGE publish from value.
    /// </summary>
    /// <param name="request">request.</param>
    /// <param name="asset">asset identifier.</param>
    /// <param name="path">data point path.</param>
    /// <param name="format">data point format.</param>
    /// <param name="value">data point value.</param>
    public static JsonObject CreateValueChanged(ControlApiRequest request, string asset,
      string path, string format, JsonElement value)
    {
      // The false flag passed to CreateOkResponse here differs from the true used for
      // GET_PARAMETER_INFO, and all of "data" is replaced below.
      JsonObject root = request.CreateOkResponse(false);
      root["data"] = new JsonObject
      {
        ["command"] = "PARAM_PUBLISH",
        ["publishType"] = "VALUE_CHANGE",
        [PropertyInfo] = new JsonObject
        {
          [PropertyAsset] = asset,
          ["path"] = path,
        },
        ["format"] = format,
        ["value"] = value.AsNode(),
      };
      return root;
    }

    /// <summary>
    /// Create ATTRIBUTE_CHANGE publish from value.
    /// </summary>
    /// <param name="request">request.</param>
    /// <param name="asset">asset identifier.</param>
    /// <param name="path">data point path.</param>
    /// <param name="format">data point format.</param>
    /// <param name="attribute">attribute name.</param>
    /// <param name="value">attribute value.</param>
    public static JsonObject CreateAttributeChanged(ControlApiRequest request, string asset,
      string path, string format, string attribute, JsonElement value)
    {
      JsonObject root = request.CreateOkResponse(false);
      root["data"] = new JsonObject
      {
        ["command"] = "PARAM_PUBLISH",
        ["publishType"] = "ATTRIBUTE_CHANGE",
        [PropertyInfo] = new JsonObject
        {
          [PropertyAsset] = asset,
          ["path"] = path,
        },
        ["format"] = format,
        [PropertyAttribute] = attribute,
        [PropertyHControlInfo] = new JsonObject
        {
          [AttributeNameToControlApi(attribute)] = value.AsNode(),
        },
      };
      return root;
    }

    /// <summary>
    /// Translate attribute name to vontrol api.
    /// </summary>
    /// <param name="attribute">attribute name.</param>
    /// <returns>translted attribute name.</returns>
    private static string AttributeNameToControlApi(string attribute)
    {
      // Only "Disconnected" is renamed, to "_disconnected"; all other names pass through as they
      // are.
      switch(attribute)
      {
        case "Disconnected":
          return "_disconnected";
      }
      return attribute;
    }

    /// <summary>
    /// Remove item from an array in root object.
    /// </summary>
    /// <param name="root">root object to remove item in.</param>
    /// <param name="array">array to remove item from.</param>
    /// <param name="item">item to remove.</param>
    private static void RemoveArrayItem(this JsonObject root, string array, string item)
    {
      JsonArray? arrayInstance = root.GetOptionalPropertyAsArray(array);
      if (arrayInstance == null)
      {
        return;
      }
      // Only the first match is removed, and the loop stops at once, because the array cannot be
      // enumerated further after it has changed.
      foreach (JsonNode? node in arrayInstance)
      {
        // The match ignores case, so "DIS" or "Dis" is removed as well.
        if (node is JsonValue value && string.Equals(value.ToString(), item, StringComparison.OrdinalIgnoreCase))
        {
          arrayInstance.Remove(node);
          break;
        }
      }
      // An empty array is dropped altogether instead of being left in as [].
      if (arrayInstance.Count == 0)
      {
        root.Remove(array);
      }
    }
  }
}
