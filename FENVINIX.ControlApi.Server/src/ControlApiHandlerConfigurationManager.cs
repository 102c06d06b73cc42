/*
 * Serves the CONFIGURATION_MANAGER topic by routing each request's command to a
 * ConfigurationManager taken from the host's services. Get commands answer with a copy of the
 * stored value. Set commands write through and reply only on error. Subscribe commands store the
 * request, so later change events from the manager are sent back as notifications tagged with that
 * request's connection and topic. InitializeDependencies attaches the event handlers and
 * UninitializeDependencies detaches them, while UninitializeData drops the stored subscriptions.
 */
using System.Text.Json.Nodes;

using FENVINIX.Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;


namespace FENVINIX.ControlApi.Server
{

public class ControlApiHandlerConfigurationManager : IControlApiHandler
{
	public ControlApiHandlerConfigurationManager(ILogger logger)
	{
		_logger = logger;
		_logger.Debug()?.Invoke("");
	}

	public ControlApiHandlerConfigurationManager(ILoggerFactory loggerFactory) : this(loggerFactory?.CreateLogger<ControlApiHandlerConfigurationManager>())
	{
		_logger.Debug()?.Invoke("");
	}


	// IControlApiHandler
	public string Topic => ControlApiHandlerConfigurationManagerJson.Topic;
	public Action<ControlApiRequest, JsonObject> OnResponse { get; set; }


	// IControlApiHandler
	public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
	{
		_logger.Debug()?.Invoke("");

		// With no services or no registered ConfigurationManager, the field stays null. Get
		// commands then reply with a null value, and Set commands do nothing.
		_configurationManager = localDeviceHost.Services?.GetService<ConfigurationManager>();

		if (_configurationManager != null)
		{
			// Removing before adding keeps a single subscription if InitializeDependencies runs
			// again, so one change does not produce duplicate notifications.
			_configurationManager.ChangedClient -= ConfigurationManagerChangedClient;
			_configurationManager.ChangedClient += ConfigurationManagerChangedClient;
			_configurationManager.ChangedPersistent -= ConfigurationManagerChangedPersistent;
			_configurationManager.ChangedPersistent += ConfigurationManagerChangedPersistent;
		}
	}

	public void UninitializeDependencies()
	{
		_logger.Debug()?.Invoke("");

		if (_configurationManager != null)
		{
			_configurationManager.ChangedClient -= ConfigurationManagerChangedClient;
			_configurationManager.ChangedPersistent -= ConfigurationManagerChangedPersistent;
		}

		_configurationManager = null;
	}

	public void UninitializeData()
	{
		_logger.Debug()?.Invoke("");

		_subscribeClient = null;
		_subscribePersistent = null;
	}

	public void ProcessRequest(ControlApiRequest request)
	{
		_logger.Debug()?.Invoke($"request = {request}");

		try
		{
			switch (request.Command)
			{
			case ControlApiHandlerConfigurationManagerJson.CommandGetClient:
				{
					// The stored node is deep-cloned because a JsonNode can belong to only one
					// parent. Without the clone, attaching it to the response would fail or tie
					// the response to the manager's data. async false keeps the commandId so the
					// caller can match the reply.
					var value = _configurationManager?.GetClient(request.Client, request.State, request.Persistent);
					((IControlApiHandler)this).RespondOk(request, value?.DeepClone(), false);
					break;
				}
			case ControlApiHandlerConfigurationManagerJson.CommandSetClient:
				{
					_configurationManager?.SetClient(request.Client, request.State, request.ValueNode, request.Persistent);
					break;
				}
			case ControlApiHandlerConfigurationManagerJson.CommandGetPersistent:
				{
					var value = _configurationManager?.GetPersistent(request.State);
					((IControlApiHandler)this).RespondOk(request, value?.DeepClone(), false);
					break;
				}
			case ControlApiHandlerConfigurationManagerJson.CommandSetPersistent:
				{
					_configurationManager?.SetPersistent(request.State, request.ValueNode);
					break;
				}
			case ControlApiHandlerConfigurationManagerJson.CommandSubscribeClient:
				{
					// Only one subscriber per kind is held: a later SubscribeClient replaces the
					// earlier request. The latest request's connectionId and topic are reused for
					// every notification.
					_subscribeClient = request;
					break;
				}
			case ControlApiHandlerConfigurationManagerJson.CommandUnsubscribeClient:
				{
					_subscribeClient = null;
					break;
				}
			case ControlApiHandlerConfigurationManagerJson.CommandSubscribePersistent:
				{
					_subscribePersistent = request;
					break;
				}
			case ControlApiHandlerConfigurationManagerJson.CommandUnsubscribePersistent:
				{
					_subscribePersistent = null;
					break;
				}
			default:
				{
					((IControlApiHandler)this).RespondError(request, $"unknown command = {request.Command}", false);
					break;
				}
			}
		}
		catch (Exception exception)
		{
			// An exception from a field accessor or from the manager is answered with status 500
			// and the exception message, keeping the commandId because async is false.
			_logger.Error()?.Invoke($"exception = {exception.Message} request = {request}");
			((IControlApiHandler)this).RespondError(request, exception.Message, false);
		}
   }


	private void ConfigurationManagerChangedClient(string client, string state, JsonNode value)
	{
		_logger.Debug()?.Invoke($"client = {client} state = {state} value = {value?.ToJsonString()}");

		// Events arriving with no subscription are ignored. With async true, Respond removes the
		// commandId, so a notification carries the subscriber's connectionId and topic but no
		// commandId.
		if (_subscribeClient == null) return;

		var response = ControlApiHandlerConfigurationManagerJson.CreateChangedClient(_subscribeClient, client, state, value);
		((IControlApiHandler)this).Respond(_subscribeClient, response, true);
	}

	private void ConfigurationManagerChangedPersistent(string state, JsonNode value)
	{
		_logger.Debug()?.Invoke($"state = {state} value = {value?.ToJsonString()}");

		if (_subscribePersistent == null) return;

		var response = ControlApiHandlerConfigurationManagerJson.CreateChangedPersistent(_subscribePersistent, state, value);
		((IControlApiHandler)this).Respond(_subscribePersistent, response, true);
	}


	private readonly ILogger _logger;

	private ConfigurationManager _configurationManager;


	private ControlApiRequest _subscribeClient;
	private ControlApiRequest _subscribePersistent;
}

}
