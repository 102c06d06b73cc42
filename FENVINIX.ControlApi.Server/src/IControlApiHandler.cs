using System.Text.Json.Nodes;

using FENVINIX.Foundation;


namespace FENVINIX.ControlApi.Server
{

// All the handlers are required to post response by OnResponse event on async manner.
// IControlApiHandler must be kept as simple as possible because it is bridge interface between Router (plugin) and Handler (plugin) without sharing assemblies.
// This means I must be passing simple arguments only like standard types, or interfaces defined in the base library.
public interface IControlApiHandler
{
	/// <summary>
	/// The routing key, compared with ordinal matching.
	/// </summary>
	string Topic { get; }

	// Event callbacks
	Action<ControlApiRequest, JsonObject> OnResponse { get; set; }


	// Initialization / Uninitialization events are fired in the contexts of getting the handler set to / removed from the router.
	void InitializeDependencies(ILocalDeviceHost localDeviceHost);
	void UninitializeDependencies();
	// Data are cleaned upon initialize and uninitialize.
	void UninitializeData();


	void ProcessRequest(ControlApiRequest request);
	void ProcessRequests(IEnumerable<ControlApiRequest> requests) { foreach (var request in requests) ProcessRequest(request); }


	/// <summary>
	/// Async responses (subscription pushes) drop commandId so the client does not mistake them for
	/// replies to a pending command.
	/// </summary>
	void Respond(ControlApiRequest request, JsonObject response, bool async)
	{
		if (async)
		{
			response.Remove(ControlApiConnectionJson.PropertyCommandId);
		}

		OnResponse?.Invoke(request, response);
	}

	void RespondOk(ControlApiRequest request, bool async = false)
	{
		Respond(request, ControlApiConnectionJson.CreateOkResponse (request), async);
	}

	void RespondOk(ControlApiRequest request, JsonNode value, bool async = false)
	{
		Respond(request, ControlApiConnectionJson.CreateOkResponse(request, value), async);
	}

	void RespondError(ControlApiRequest request, string message, bool async = false)
	{
		Respond(request, ControlApiConnectionJson.CreateErrorResponse(request, message), async);
	}
}

}
