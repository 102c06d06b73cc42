/*
 * Names the CONFIGURATION_MANAGER topic, its commands and data fields. It reads client, state and
 * persistent from a request's data with the mandatory getters, and builds the change notifications
 * sent to subscribers.
 */
using System.Text.Json.Nodes;

using FENVINIX.Foundation;

namespace FENVINIX.ControlApi.Server
{

public static class ControlApiHandlerConfigurationManagerJson
{
	public const string Topic = "CONFIGURATION_MANAGER";

	public const string CommandGetClient = "GetClient";
	public const string CommandSetClient = "SetClient";
	public const string CommandGetPersistent = "GetPersistent";
	public const string CommandSetPersistent = "SetPersistent";

	public const string CommandSubscribeClient = "SubscribeClient";
	public const string CommandUnsubscribeClient = "UnsubscribeClient";
	public const string CommandSubscribePersistent = "SubscribePersistent";
	public const string CommandUnsubscribePersistent = "UnsubscribePersistent";

	public const string PropertyClient = "client";
	public const string PropertyState = "state";
	public const string PropertyPersistent = "persistent";


	extension(ControlApiRequest request)
	{
		public string Client => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyClient);
		public string State => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyState);
		public bool Persistent => request.Data.GetMandatoryPropertyBool(PropertyPersistent);
	}


	/// <summary>
	/// Builds on an OK response to the stored subscribe request with data included, so the result
	/// has status 200 plus that request's connectionId, commandId and topic. The command is then
	/// set explicitly to AT_SubscribeClient.
	/// </summary>
	public static JsonObject CreateChangedClient(ControlApiRequest request, string client, string state, JsonNode value)
	{
		var response = ControlApiConnectionJson.CreateOkResponse(request);

		response["data"]["command"] = "AT_SubscribeClient";
		response["data"][PropertyClient] = client;
		response["data"][PropertyState] = state;
		// The value is cloned because the caller's node may already have a parent or be reused for
		// other notifications.
		response["data"]["value"] = value?.DeepClone();

		return response;
	}

	public static JsonObject CreateChangedPersistent(ControlApiRequest request, string state, JsonNode value)
	{
		var response = ControlApiConnectionJson.CreateOkResponse(request);

		response["data"]["command"] = "AT_SubscribePersistent";
		response["data"][PropertyState] = state;
		response["data"]["value"] = value?.DeepClone();

		return response;
	}
}

}
