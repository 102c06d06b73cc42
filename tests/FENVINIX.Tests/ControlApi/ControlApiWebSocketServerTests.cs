/*
 * Runs a ControlApiWebSocketServer on loopback with one ControlApiHandlerLogger per connection and
 * talks to it through a plain ClientWebSocket. InitializeAsync sets the create and dispose
 * callbacks, starts the server, then connects. The callbacks record the connection id in two
 * TaskCompletionSources, so tests can compare it with the id in the welcome and the id seen at
 * disconnect. Each test takes the welcome with Receive first. Receive reads whole messages into a
 * queue and unwraps batched envelopes, so replies are checked one at a time in arrival order.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FENVINIX.ControlApi.Server;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace FENVINIX.Tests.ControlApi;

/// <summary>
/// The Control API over WebSocket on loopback, wired as ControlApp wires it, with the LOGGER handler.
/// </summary>
public sealed class ControlApiWebSocketServerTests : IAsyncLifetime
{
    private readonly ControlApiWebSocketServer _server = new(NullLoggerFactory.Instance);
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test code off the thread that completes
    /// the source inside the server's callback.
    /// </summary>
    private readonly TaskCompletionSource<string> _created = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<string> _disposed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ClientWebSocket _client = new();
    /// <summary>
    /// Holds parsed messages that have been read off the socket but not yet returned; it is filled
    /// one socket message or one batch at a time.
    /// </summary>
    private readonly Queue<JsonElement> _received = new();

    public async Task InitializeAsync()
    {
        // Both callbacks are set before Start, so the client's connection already goes through
        // them.
        _server.OnCreateConnection = () =>
        {
            var handler = new ControlApiHandlerLogger(NullLoggerFactory.Instance);
            handler.InitializeDependencies(null);
            var connection = new ControlApiConnection(NullLoggerFactory.Instance) { Id = Guid.NewGuid().ToString() };
            connection.SetHandlers([handler]);
            // TrySetResult keeps the first connection's id; any later connection leaves it
            // unchanged.
            _created.TrySetResult(connection.Id);
            return connection;
        };
        _server.OnDisposeConnection = connection =>
        {
            // Handlers are detached from the connection first, and then each one is uninitialized.
            foreach (var handler in connection.RemoveHandlers()) handler.UninitializeDependencies();
            _disposed.TrySetResult(connection.Id);
        };
        _server.Start();
        // ControlApiPort is read only after Start has run.
        await _client.ConnectAsync(new Uri($"ws://127.0.0.1:{_server.ControlApiPort}/"), Timeout());
    }

    public Task DisposeAsync()
    {
        _client.Dispose();
        _server.Stop();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Connect_ReceivesWelcomeWithConnectionId()
    {
        var welcome = await Receive();

        // The welcome's connectionId must equal the id the create callback assigned, which ties
        // the welcome to that connection.
        Assert.Equal(await _created.Task, welcome.GetProperty("connectionId").GetString());
    }

    [Fact]
    public async Task LoggerRequest_GetsOkReply()
    {
        // Discards the welcome, so the next Receive returns the reply.
        await Receive();
        await Send("""{"connectionId":"c","topic":"LOGGER","commandId":"1","data":{"command":"GetLogLevel"}}""");

        var reply = await Receive();

        Assert.Equal(200, reply.GetProperty("status").GetInt32());
        Assert.Equal("1", reply.GetProperty("commandId").GetString());
        // The reply's command is the requested name with an AT_ prefix, so GetLogLevel comes back
        // as AT_GetLogLevel.
        Assert.Equal("AT_GetLogLevel", reply.GetProperty("data").GetProperty("command").GetString());
    }

    /// <summary>
    /// The three requests lack, in order, a command name, a topic, and the messages array of a
    /// batched envelope. Each gets status 500, and a later valid request on the same socket still
    /// gets 200 with its own commandId "2".
    /// </summary>
    [Theory]
    [InlineData("""{"connectionId":"c","topic":"LOGGER","commandId":"1","data":{"command":""}}""")]
    [InlineData("""{"connectionId":"c","commandId":"1","data":{"command":"GetLogLevel"}}""")]
    [InlineData("""{"connectionId":"c","type":"batched"}""")]
    public async Task MissingMandatoryField_GetsErrorReply_AndConnectionKeepsServing(string request)
    {
        await Receive();
        await Send(request);

        Assert.Equal(500, (await Receive()).GetProperty("status").GetInt32());

        await Send("""{"connectionId":"c","topic":"LOGGER","commandId":"2","data":{"command":"GetLogLevel"}}""");
        var reply = await Receive();
        Assert.Equal(200, reply.GetProperty("status").GetInt32());
        Assert.Equal("2", reply.GetProperty("commandId").GetString());
    }

    [Fact]
    public async Task BatchedMessageMissingTopic_GetsErrorReply_AndTheRestOfTheBatchIsServed()
    {
        await Receive();
        // The first inner message has no topic, and the second is valid. The expected replies, in
        // order, are 500 for the first and 200 with commandId "2" for the second.
        await Send("""{"connectionId":"c","type":"batched","messages":[{"connectionId":"c","commandId":"1","data":{"command":"GetLogLevel"}},{"connectionId":"c","topic":"LOGGER","commandId":"2","data":{"command":"GetLogLevel"}}]}""");

        Assert.Equal(500, (await Receive()).GetProperty("status").GetInt32());
        var reply = await Receive();
        Assert.Equal(200, reply.GetProperty("status").GetInt32());
        Assert.Equal("2", reply.GetProperty("commandId").GetString());
    }

    [Fact]
    public async Task Disconnect_ReachesOnDisposeConnection()
    {
        await Receive();
        await _client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, Timeout());

        // WaitAsync limits the wait for the dispose callback to five seconds, and the disposed id
        // must match the created one.
        Assert.Equal(await _created.Task, await _disposed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// A fresh five-second token for each socket operation.
    /// </summary>
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;

    private Task Send(string json) => _client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, Timeout());

    // Replies may arrive one by one or in a "batched" envelope; both are unwrapped here.
    private async Task<JsonElement> Receive()
    {
        // The socket is read only when the queue is empty. One socket message may queue several
        // replies, and later calls return those without reading.
        while (_received.Count == 0)
        {
            var buffer = new byte[65536];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                // Frames are appended to the stream until EndOfMessage, so a reply split across
                // frames is parsed as one message.
                result = await _client.ReceiveAsync(buffer, Timeout());
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var json = JsonDocument.Parse(message.ToArray()).RootElement;
            if (json.TryGetProperty("type", out var type) && type.GetString() == "batched")
            {
                foreach (var item in json.GetProperty("messages").EnumerateArray()) _received.Enqueue(item);
            }
            else
            {
                _received.Enqueue(json);
            }
        }
        return _received.Dequeue();
    }
}
