/*
 * Holds the JSON property names of the control protocol, and extension members that read them from
 * an incoming JsonElement or ControlApiRequest. A request carries a topic, while a batched request
 * carries a messages array instead. A response is an object with connectionId, commandId and topic
 * copied from the request, a status of 200 or 500, and a data object holding the echoed command
 * and a value or message. The Create methods build a fresh response. The Set methods stamp status
 * and payload onto one already built, adding data when it is absent.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using FENVINIX.Foundation;


namespace FENVINIX.ControlApi.Server
{

public static class ControlApiConnectionJson
{
	// Reserved command keys
	public const string PropertyConnectionId = "connectionId";

	public const string PropertyType = "type";
	public const string PropertyTypeBatched = "batched";

	public const string PropertyMessages = "messages";

	public const string PropertyStart = "start";
	public const string PropertyLength = "length";

	public const string PropertyTopic = "topic";

	public const string PropertyData = "data";

	public const string PropertyCommandId = "commandId";
	public const string PropertyCommand = "command";
	public const string PropertyPath = "path";
	public const string PropertyFormat = "format";
	public const string PropertyValue = "value";
	public const string PropertyStatus = "status";
	public const string PropertyMessage = "message";

	public const string PropertyPublishType = "publishType";


	/// <summary>
	/// Type is optional, so a request without a type compares unequal to "batched" and is handled
	/// as a single message. Topic and Messages use the mandatory getters, whose failures the
	/// request loop answers with 500 responses.
	/// </summary>
	extension(JsonElement request)
	{
		public string Type => request.GetOptionalPropertyString(PropertyType);
		public bool IsBatched => string.Equals(request.Type, PropertyTypeBatched, StringComparison.Ordinal);

		public JsonElement Messages => request.GetMandatoryProperty(PropertyMessages);

		public string Start => request.GetOptionalPropertyString(PropertyStart);
		public string Length => request.GetOptionalPropertyString(PropertyLength);


		public string Topic => request.GetMandatoryPropertyStringNonEmpty(PropertyTopic);
	}

	extension(ControlApiRequest request)
	{
		public string Format => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyFormat);
		public string ValueString => request.Data.GetOptionalPropertyString(PropertyValue);
		public JsonElement ValueElement => request.Data.GetOptionalProperty(PropertyValue);
		public JsonNode ValueNode => request.ValueElement.AsNode();
	}


	/// <summary>
	/// The echoed command gets an AT_ prefix: a GetClient request yields data.command =
	/// "AT_GetClient". With data false, the response has no data object until a Set method adds
	/// one.
	/// </summary>
	public static JsonObject CreateResponse(ControlApiRequest request, bool data = true)
	{
		var response = new JsonObject()
		{
			[PropertyConnectionId] = request.ConnectionId,

			[PropertyCommandId] = request.CommandId,

			[PropertyTopic] = request.Topic
		};

		if (data)
		{
			response[PropertyData] = new JsonObject()
			{
				[PropertyCommand] = $"AT_{request.Command}"
			};
		}

		return response;
	}

	public static JsonObject CreateOkResponse(this ControlApiRequest request, bool data = true)
	{
		var response = CreateResponse(request, data);
		return SetOkResponse(response);
	}

	public static JsonObject CreateOkResponse(ControlApiRequest request, JsonNode value, bool data = true)
	{
		var response = CreateResponse(request, data);
		return SetOkResponse(response, value);
	}

	public static JsonObject SetOkResponse(JsonObject response)
	{
		response[PropertyStatus] = 200;
		return response;
	}

	/// <summary>
	/// The ??= keeps an existing data object, so the echoed command stays beside the value. A null
	/// value is still written as an explicit value: null.
	/// </summary>
	public static JsonObject SetOkResponse(JsonObject response, JsonNode value)
	{
		response[PropertyStatus] = 200;
		response[PropertyData] ??= new JsonObject();
		response[PropertyData][PropertyValue] = value;

		return response;
	}

	public static JsonObject CreateErrorResponse(ControlApiRequest request, string message, bool data = true)
	{
		var response = CreateResponse(request, data);
		return SetErrorResponse(response, message);
	}

	/// <summary>
	/// Also used on an empty object for parse failures. That gives
	/// {"status":500,"data":{"message":...}} with no connectionId or commandId.
	/// </summary>
	public static JsonObject SetErrorResponse(JsonObject response, string message, bool data = true)
	{
		response[PropertyStatus] = 500;
		response[PropertyData] ??= new JsonObject();
	   response[PropertyData][PropertyMessage] = message;

		return response;
	}
}

}
