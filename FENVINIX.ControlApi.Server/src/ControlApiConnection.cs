using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;


namespace FENVINIX.ControlApi.Server
{

/// <summary>
/// Routes JSON requests by topic to handlers on a background reader, and sends handler responses
/// through a second channel that groups them into batches.
/// </summary>
public class ControlApiConnection
{
	public ControlApiConnection(ILogger logger)
	{
		_logger = logger;
		// The logger may be null when built from a null factory; the null-conditional Debug() call
		// is what guards against that here.
		_logger.Debug()?.Invoke("");
	}

	public ControlApiConnection(ILoggerFactory loggerFactory) : this(loggerFactory?.CreateLogger<ControlApiConnection>())
	{
		_logger.Debug()?.Invoke("");
	}


	// Event callbacks
	public Func<JsonObject, Task> OnResponse { get; set; }


	// Set handlers for commands to be used.
	public void SetHandlers(IEnumerable<IControlApiHandler> handlers)
	{
		// Holds the lock so a concurrent RemoveHandlers cannot tear down the channels while
		// handlers are being wired to them.
		lock (_syncLock)
		{
			_logger.Debug()?.Invoke("");

			// Fire on background thread
			InitializeProcessing ();

			foreach (var handler in handlers)
			{
				// Every handler response goes into the response channel, so it is batched with the
				// others and never sent on the handler's thread.
				handler.OnResponse = (request, response) => SendResponse(response);
				// A second handler with the same topic replaces the first; the replaced one keeps
				// its OnResponse and is not uninitialized.
				_handlers[handler.Topic] = handler;

				_logger.Debug()?.Invoke($"handler added : topic = {handler.Topic} Id = {Id}");
			}
		}
	}

	// Reset handlers for command to preset default handlers.
	public IControlApiHandler[] RemoveHandlers()
	{
		// The channels are completed before handlers are detached, so queued requests are drained
		// (up to one second) while handlers can still respond.
		lock (_syncLock)
		{
			_logger.Debug()?.Invoke("");

			// Fire on background thread
			UninitializeProcessing ();

			// The handlers are copied first because the dictionary is cleared before the loop
			// runs.
			var handlers = _handlers.Values.ToArray ();
			_handlers.Clear ();

			foreach (var handler in handlers)
			{
				handler.OnResponse = null;
				handler.UninitializeData ();

				_logger.Debug()?.Invoke($"handler removed : topic = {handler.Topic} Id = {Id}");
			}

			return handlers;
		}
	}


	// Control request processing.
	public void ProcessRequest(JsonElement request)
	{
		try
		{
			// Before SetHandlers or after RemoveHandlers the channel is null, and the request is
			// dropped silently.
			_channelRequests?.Writer.TryWrite(request);
		}
		catch (Exception exception)
		{
			_logger.Error()?.Invoke($"exception = {exception.Message}");
			SendErrorResponse(exception.Message);
		}
	}


	// For stream/websocket.
	public void ProcessRequest(ReadOnlySpan<byte> data)
	{
		try
		{
			// A parse failure lands in the catch block, and the client gets a 500 response without
			// a commandId.
			var request = JsonElement.Parse(data);
			_channelRequests?.Writer.TryWrite(request);
		}
		catch (Exception exception)
		{
			_logger.Error()?.Invoke($"exception = {exception.Message}");
			SendErrorResponse(exception.Message);
		}
	}


	// Send Wellcome on connect (for websocket)
	public void SendWelcomeResponse()
	{
		_logger.Information()?.Invoke("connectionId = " + Id);

		var response = new JsonObject
		{
			{ "connectionId", Id }
		};

		SendResponse(response);
	}


	private void SendResponse(JsonObject response)
	{
		_logger.Debug()?.Invoke("response = " + response.ToJsonString());

		// Responses written while no response channel exists are dropped.
		_channelResponses?.Writer.TryWrite(response);
	}

	private void SendErrorResponse(string error)
	{
		_logger.Error()?.Invoke("error = " + error);

		var response = ControlApiConnectionJson.SetErrorResponse(new(), error);

		SendResponse(response);
	}


	private void InitializeProcessing()
	{
		_logger.Debug()?.Invoke("");

		// Each channel is created only when missing, so repeated SetHandlers calls reuse the
		// running tasks.
		if (_channelRequests == null)
		{
			_channelRequests = Channel.CreateUnbounded<JsonElement>();
			_taskRequests = Task.Run(async () =>
			{
				// Reads the field once, because UninitializeProcessing may set it to null while
				// this task is running.
				var channel = _channelRequests;
				if (channel == null) return;

				_logger.Debug()?.Invoke("Start processing requests");

				// Requests are handled one at a time in arrival order; the loop ends once the
				// writer is completed and the channel is drained.
				await foreach (var item in channel.Reader.ReadAllAsync().ConfigureAwait(false))
				{
					try
					{
						InternalProcessRequest(item);
					}
					catch (Exception exception)
					{
						// A request missing a mandatory field gets the same 500 response as a
						// parse failure, and the loop goes on.
						_logger.Error()?.Invoke($"exception = {exception.Message}");
						SendErrorResponse(exception.Message);
					}
				}

				_logger.Debug()?.Invoke("Finish processing requests");
			});
		}

		if (_channelResponses == null)
		{
			_channelResponses = Channel.CreateUnbounded<JsonObject>();
			_taskResponses = Task.Run(async () =>
			{
				var channel = _channelResponses;
				if (channel == null) return;

				_logger.Debug()?.Invoke("Start processing responses");

				// Add some latency to collect multiple responses.
				var bufferSize = 50;
				var responses = new List<JsonObject>(bufferSize);
				var timeInterval = TimeSpan.FromMilliseconds(5);
				// The collection window is 15 ms, polled every 5 ms, or shorter if 50 responses
				// fill the buffer; anything beyond 50 waits for the next round.
				var intervalBuffer = timeInterval * 3;

				while (await channel.Reader.WaitToReadAsync().ConfigureAwait(false))
				{
					var timeEnd = DateTime.UtcNow + intervalBuffer;

					// Purge all the data in the time interval.
					while (DateTime.UtcNow < timeEnd)
					{
						// Collect and put to buffer all the data there.
						while (channel.Reader.TryRead(out var response))
						{
							responses.Add(response);

							if (responses.Count >= bufferSize) break;
						}

						// Break when the data size reached to the limit.
						if (responses.Count >= bufferSize) break;

						await Task.Delay(timeInterval).ConfigureAwait(false);
					}

					// The send is awaited before the next window begins, so batches reach
					// OnResponse in order and never overlap.
					await InternalSendResponses(responses).ConfigureAwait(false);
					responses.Clear();
				}

				_logger.Debug()?.Invoke("Finish processing responses");
			});
		}
	}
		
	private void UninitializeProcessing()
	{
		_logger.Debug()?.Invoke("Start");

		_channelRequests?.Writer.Complete();
		// Waits at most one second; if it times out the task is abandoned, and it may still call
		// handlers after they are detached.
		var taskRequestsCompleted = _taskRequests?.Wait(TimeSpan.FromSeconds(1)) ?? true;
		_channelRequests = null;
		_taskRequests = null;

		_channelResponses?.Writer.Complete();
		var taskResponsesCompleted = _taskResponses?.Wait(TimeSpan.FromSeconds(1)) ?? true;
		_channelResponses = null;
		_taskResponses = null;

		_logger.Debug()?.Invoke($"Finish taskRequestsCompleted = {taskRequestsCompleted} taskResponsesCompleted = {taskResponsesCompleted}");
	}


	/// <summary>
	/// Exceptions thrown here (a missing topic or messages property, for example) are caught by
	/// the request loop; those of a batched message are caught per message.
	/// </summary>
	private void InternalProcessRequest(JsonElement jsonPayload)
	{
		// When batched, all the messages are ensured to have same topic.
		if (jsonPayload.IsBatched)
		{
			var messages = jsonPayload.Messages;
			_logger.Debug()?.Invoke($"bundle beg >> start = {jsonPayload.Start} length = {jsonPayload.Length} messages = {messages.GetArrayLength()}");

			for (var i = 0; i < messages.GetArrayLength(); i++)
			{
				// Each message is routed by its own topic, so the same-topic rule is not enforced
				// here.
				try
				{
					InternalProcessRequestSingle(messages[i]);
				}
				catch (Exception exception)
				{
					// A message missing its topic gets the 500 response, and the rest of the
					// batch is still handled.
					_logger.Error()?.Invoke($"exception = {exception.Message}");
					SendErrorResponse(exception.Message);
				}
			}

			_logger.Debug()?.Invoke($"bundle end >> start = {jsonPayload.Start} length = {jsonPayload.Length} messages = {messages.GetArrayLength()}");
		}

		else
		{
			InternalProcessRequestSingle(jsonPayload);
		}
	}


	private void InternalProcessRequestSingle(JsonElement request)
	{
		// Check handler.
		var topic = request.Topic;
		if (_handlers.TryGetValue(request.Topic, out var handler))
		{
			// Only the PARAMETER topic gets the specialised request type.
			ControlApiRequest requestObject = 
				string.Equals(topic, "PARAMETER", StringComparison.Ordinal) ? new ControlApiRequestParameter(request)
				: new ControlApiRequest(request);

			handler.ProcessRequest (requestObject);
		}
		else
		{
			_logger.Error()?.Invoke($"unknown topic = {request.Topic} request = {request}");
		}
	}


	/// <summary>
	/// An empty list sends nothing. One response is sent as it is. Two or more are wrapped in a
	/// "batched" envelope carrying this connection's Id.
	/// </summary>
	private Task InternalSendResponses(List<JsonObject> responses)
	{
		_logger.Debug()?.Invoke($"responses = {responses.Count}");

		// Single response object.
		if (responses.Count == 1)
		{
			return OnResponse?.Invoke(responses[0]) ?? Task.CompletedTask;
		}

		// Batch responses.
		else if (responses.Count > 1)
		{
			var response = new JsonObject
			{
				["connectionId"] = Id,
				["type"] = "batched",
				["messages"] = new JsonArray(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(responses))
			};

			return OnResponse?.Invoke(response) ?? Task.CompletedTask;
		}
		return Task.CompletedTask;
	}


	public string Id { get; set; }


	private readonly ILogger _logger;

	private readonly Dictionary<string, IControlApiHandler> _handlers = [];
	private readonly object _syncLock = new();


	private Channel<JsonElement> _channelRequests;
	private Task _taskRequests;
	private Channel<JsonObject> _channelResponses;
	private Task _taskResponses;
}

}
