/*
 * Starts the MauiHost program once per test collection in a temporary folder and gives tests a
 * WebSocket client for its Control API. InitializeAsync writes devices.json and an application
 * configuration that carries a free loopback port. It then starts the host through StartHost and
 * waits for its Initialized state line. DisposeAsync stops the host with SIGTERM through Stop and
 * deletes the folder. ApiClient connects to that port and runs a background loop that adds every
 * incoming message to a locked list, flattening batched envelopes, so that Next, Request and Push
 * can wait for the first matching message and remove it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;

namespace FENVINIX.Tests.App;

/// <summary>
/// Tests marked with the "Program" collection share one ProgramFixture instance, and so one host
/// process and one port. DisableParallelization keeps this collection from running alongside any
/// other collection.
/// </summary>
[CollectionDefinition("Program", DisableParallelization = true)]
public class ProgramCollection : ICollectionFixture<ProgramFixture>;

/// <summary>
/// The program started once for the "Program" collection as the README starts it (the MauiHost in a
/// temporary working folder, with two stand-in devices), in a session of its own so that tests may start
/// further hosts beside it; stopped with SIGTERM (the host treats it as Ctrl+C).
/// </summary>
public sealed class ProgramFixture : IAsyncLifetime
{
    /// <summary>
    /// Each fixture instance gets a fresh folder when it is constructed; DisposeAsync deletes it
    /// recursively after the host has stopped.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("fenvinix-program-").FullName;
    /// <summary>
    /// The port is chosen once at construction and written into the application configuration
    /// before the host starts; ApiClient.Connect must be given this value.
    /// </summary>
    public int Port { get; } = FreePort();
    /// <summary>
    /// Null until InitializeAsync has started the host.
    /// </summary>
    public Process Host { get; private set; }

    /// <summary>
    /// Written to devices.json in Folder, and StartHost points FENVINIX_STANDIN_DEVICES at that
    /// file. There are two devices, amp-1 and mixer-1. Each has a configuration/device/name
    /// parameter plus one parameter of its own: an integer Gain ranging 0..10 with default 3, or a
    /// boolean Mute with default false.
    /// </summary>
    public const string Devices = """
        [ { "discovery": { "_id": "amp-1", "_name": "Amp", "_ip": "127.0.0.1", "_port": 4197, "_className": "Amplifier", "_model": "A1" },
            "storage": { "configuration": { ".kind": "obj", "device": { ".kind": "obj",
                "name": { ".kind": "param", ".type": "string", ".access": "rw", ".default": "Amp" } } },
              "Gain": { ".kind": "param", ".type": "integer", ".access": "rw", ".min": 0, ".max": 10, ".default": 3 } } },
          { "discovery": { "_id": "mixer-1", "_name": "Mixer", "_ip": "127.0.0.1", "_port": 4198, "_className": "Mixer", "_model": "M1" },
            "storage": { "configuration": { ".kind": "obj", "device": { ".kind": "obj",
                "name": { ".kind": "param", ".type": "string", ".access": "rw", ".default": "Mixer" } } },
              "Mute": { ".kind": "param", ".type": "boolean", ".access": "rw", ".default": false } } } ]
        """;

    /// <summary>
    /// POSIX kill from libc, which Stop uses to send a numbered signal to the host process. It
    /// returns 0 on success, and SetLastError keeps errno readable after a failure.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public async Task InitializeAsync()
    {
        // The devices file is written before the host starts, because StartHost passes its path to
        // the host process.
        File.WriteAllText(Path.Combine(Folder, "devices.json"), Devices);
        // For Port 50123 this writes {"ControlApi":{"Port":50123}}, so the host listens where
        // ApiClient.Connect will look.
        File.WriteAllText(Path.Combine(Folder, ConfigurationExtensions.FileConfigApplication), "{\"ControlApi\":{\"Port\":" + Port + "}}");
        // ownSession true runs the host under setsid, which gives it a session of its own apart
        // from the test runner's.
        Host = StartHost(Folder, true);
        // The first state line must report Initialized. ReadLine returns null if stdout ends
        // before such a line, and the assertion then fails.
        Assert.StartsWith("MauiHost: state = Initialized", await ReadLine(Host, "MauiHost: state"));
    }

    public async Task DisposeAsync()
    {
        // The host was started on this folder, so it is stopped before the folder is deleted.
        await Stop(Host);
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// Builds the command "dotnet MauiHost.dll &lt;folder&gt;", prefixed with setsid when
    /// ownSession is true. In that case the file name is setsid and the argument list is [dotnet,
    /// .../MauiHost.dll, folder]. When DOTNET_HOST_PATH is set, its value replaces the plain dotnet
    /// name. Stdin and stdout are redirected, so the caller owns the returned Process and reads its
    /// output through ReadLine.
    /// </summary>
    public static Process StartHost(string folder, bool ownSession = false)
    {
        var info = new ProcessStartInfo(ownSession ? "setsid" : Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Under setsid, the dotnet host moves from the file name to the first argument.
        if (ownSession) info.ArgumentList.Add(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MauiHost.dll"));
        info.ArgumentList.Add(folder);
        // Each started host gets the devices file of its own folder through this environment
        // variable.
        info.Environment["FENVINIX_STANDIN_DEVICES"] = Path.Combine(folder, "devices.json");
        return Process.Start(info);
    }

    /// <summary>SIGTERM, then the host's last state line.</summary>
    public static async Task<string> Stop(Process host)
    {
        // Signal 15 is SIGTERM. kill returns -1 when the signal could not be sent, and that fails
        // the assertion.
        Assert.Equal(0, kill(host.Id, 15));
        // Reads up to the next state line after the signal and returns it, so tests can check the
        // final state; the result is null if stdout ends first.
        var line = await ReadLine(host, "MauiHost: state");
        // The wait for exit is bounded by the default 30 seconds and throws
        // OperationCanceledException when that time runs out.
        await host.WaitForExitAsync(Timeout());
        return line;
    }

    /// <summary>
    /// Discards stdout lines that do not start with the prefix, then returns the first one that
    /// does, or null at end of output. Each read has its own 30 second token, so a silent host
    /// fails with OperationCanceledException instead of hanging.
    /// </summary>
    public static async Task<string> ReadLine(Process process, string prefix)
    {
        string line;
        while ((line = await process.StandardOutput.ReadLineAsync(Timeout())) != null && !line.StartsWith(prefix)) { }
        return line;
    }

    /// <summary>
    /// Binds port 0 on loopback so the OS assigns a free port, reads the assigned number, and
    /// releases the port for the host to bind later.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Each call makes a new token that cancels after the given number of seconds, 30 by default.
    /// </summary>
    public static CancellationToken Timeout(int seconds = 30) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;
}

/// <summary>
/// A Control API client on loopback: replies are matched by commandId, everything else is kept as a push.
/// Batched messages are unwrapped.
/// </summary>
public sealed class ApiClient : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Holds messages the receive loop has added but no Next call has claimed yet. The loop and
    /// every waiter lock on this list.
    /// </summary>
    private readonly List<JsonElement> _received = [];
    /// <summary>
    /// Released once per added message and awaited by Next between scans. A count left over from
    /// messages already taken only causes one more scan.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private Task _receiving;
    /// <summary>
    /// Incremented atomically on each Send, so one client's ids run "1", "2", "3" and so on.
    /// </summary>
    private int _commandId;

    /// <summary>
    /// The first message that has a connectionId but no topic; Connect takes it out of the received
    /// list.
    /// </summary>
    public JsonElement Welcome { get; private set; }

    public static async Task<ApiClient> Connect(int port)
    {
        var client = new ApiClient();
        await client._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), ProgramFixture.Timeout());
        // The loop is not awaited and runs until a close frame or a WebSocketException. It must be
        // started before the welcome is awaited, because Next only sees messages the loop has
        // added.
        client._receiving = client.ReceiveLoop();
        client.Welcome = await client.Next(m => m.TryGetProperty("connectionId", out _) && !m.TryGetProperty("topic", out _));
        return client;
    }

    /// <summary>Sends a request and returns its id; pushes for it come without one.</summary>
    public async Task<string> Send(string topic, object data)
    {
        // For example, the third Send on a client produces commandId "3".
        var id = Interlocked.Increment(ref _commandId).ToString();
        // data is serialized from the given object, so new { command = "Subscribe" } becomes
        // {"command":"Subscribe"}.
        var request = new JsonObject { ["connectionId"] = "test", ["topic"] = topic, ["commandId"] = id, ["data"] = JsonSerializer.SerializeToNode(data) };
        await _socket.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()), WebSocketMessageType.Text, true, ProgramFixture.Timeout());
        return id;
    }

    /// <summary>Sends a request and waits for the reply that carries its id.</summary>
    public async Task<JsonElement> Request(string topic, object data)
    {
        var id = await Send(topic, data);
        // Matches on commandId alone, so pushes, which carry none, stay in the list for Push.
        return await Next(m => m.TryGetProperty("commandId", out var c) && c.GetString() == id);
    }

    /// <summary>Waits for (and takes) the first received message that matches.</summary>
    public async Task<JsonElement> Next(Func<JsonElement, bool> match, int seconds = 30)
    {
        // A single deadline covers the whole wait, across every rescan, rather than each wakeup
        // separately.
        var timeout = ProgramFixture.Timeout(seconds);
        while (true)
        {
            lock (_received)
            {
                // Finding and removing the match under one lock means two waiters can never take
                // the same message.
                var index = _received.FindIndex(m => match(m));
                if (index >= 0)
                {
                    var message = _received[index];
                    _received.RemoveAt(index);
                    return message;
                }
            }
            // Waits for another arrival and then rescans. When the deadline passes, WaitAsync
            // throws OperationCanceledException, which tests use to show that no matching message
            // arrived.
            await _signal.WaitAsync(timeout);
        }
    }

    /// <summary>Waits for a push whose data.command is the given one and that matches.</summary>
    public Task<JsonElement> Push(string command, Func<JsonElement, bool> match = null, int seconds = 30) =>
        Next(m => !m.TryGetProperty("commandId", out _) && m.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object &&
            d.TryGetProperty("command", out var c) && c.GetString() == command && (match?.Invoke(d) ?? true), seconds);

    /// <summary>
    /// Gathers the frames of each WebSocket message into one buffer at the running count, parses
    /// the result as JSON, and hands the parsed messages to waiters.
    /// </summary>
    private async Task ReceiveLoop()
    {
        // 1 << 20 is 1,048,576 bytes. The buffer is reused for every message, and count restarts
        // at 0 for each one.
        var buffer = new byte[1 << 20];
        while (_socket.State == WebSocketState.Open)
        {
            int count = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                // A WebSocketException ends the loop quietly, without adding anything.
                try { result = await _socket.ReceiveAsync(buffer.AsMemory(count), CancellationToken.None); }
                catch (WebSocketException) { return; }
                count += result.Count;
            } while (!result.EndOfMessage);
            // A close frame ends the loop before any parsing.
            if (result.MessageType == WebSocketMessageType.Close) return;
            var message = JsonDocument.Parse(buffer.AsMemory(0, count)).RootElement;
            // A batched envelope is split into its messages array, so each inner message is
            // matched on its own. A batch of two adds two entries and releases the semaphore
            // twice.
            var messages = message.TryGetProperty("type", out var type) && type.GetString() == "batched"
                ? message.GetProperty("messages").EnumerateArray().ToArray() : [message];
            lock (_received) _received.AddRange(messages);
            _signal.Release(messages.Length);
        }
    }

    /// <summary>
    /// Sends a NormalClosure close only while the socket is still open, and disposes the socket in
    /// either case.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, ProgramFixture.Timeout());
        _socket.Dispose();
    }
}
