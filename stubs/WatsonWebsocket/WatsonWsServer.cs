// Stand-in for the WatsonWebsocket package, which is not served here. Only the members that
// 001 ControlApiWebSocketServer calls, written from those callers: a plain WebSocket server
// (TcpListener, HTTP upgrade by hand, WebSocket.CreateFromStream). No SSL.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace WatsonWebsocket;

public class WatsonWsServer
{
    private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private readonly IPEndPoint _endPoint;
    private readonly ConcurrentDictionary<Guid, ClientMetadata> _clients = new();
    private TcpListener _listener;
    private CancellationTokenSource _cancel;

    public WatsonWsServer(string listenerIp, int port, bool ssl)
    {
        // Asking for SSL throws in this stub, while WatsonWebsocket itself can serve secure (wss)
        // connections when ssl is true.
        if (ssl) throw new NotSupportedException("ssl");
        // The listener address must be a literal IP address here, since IPAddress.Parse throws on
        // a host name, while WatsonWebsocket also takes host names such as "localhost" for its
        // listener.
        _endPoint = new IPEndPoint(IPAddress.Parse(listenerIp), port);
    }

    public event EventHandler<ConnectionEventArgs> ClientConnected;
    public event EventHandler<DisconnectionEventArgs> ClientDisconnected;
    public event EventHandler<MessageReceivedEventArgs> MessageReceived;
    public event EventHandler ServerStopped;

    /// <summary>
    /// Binds synchronously, so a port in use throws here; clients are then accepted in the
    /// background.
    /// </summary>
    public void Start()
    {
        var listener = new TcpListener(_endPoint);
        listener.Start();
        _listener = listener;
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        _ = Task.Run(() => AcceptLoop(listener, token));
    }

    /// <summary>
    /// Closes the listener and aborts the clients without waiting; their disconnect events and
    /// ServerStopped are raised from other threads.
    /// </summary>
    public void Stop()
    {
        if (_listener == null) return;
        _cancel.Cancel();
        _listener.Stop();
        _listener = null;
        foreach (var client in _clients.Values)
        {
            client.WebSocket.Abort();
        }
        _ = Task.Run(() => ServerStopped?.Invoke(this, EventArgs.Empty));
    }

    public async Task<bool> SendAsync(Guid guid, string data, WebSocketMessageType type)
    {
        if (!_clients.TryGetValue(guid, out var client)) return false;

        await client.SendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await client.WebSocket.SendAsync(Encoding.UTF8.GetBytes(data), type, true, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            client.SendLock.Release();
        }
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient tcpClient;
            try
            {
                tcpClient = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => ClientLoop(tcpClient, token));
        }
    }

    private async Task ClientLoop(TcpClient tcpClient, CancellationToken token)
    {
        using var _ = tcpClient;
        ClientMetadata client = null;
        try
        {
            var stream = tcpClient.GetStream();
            var key = await ReadUpgradeKey(stream, token).ConfigureAwait(false);
            if (key == null)
            {
                await stream.WriteAsync("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), token).ConfigureAwait(false);
                return;
            }

            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + WebSocketGuid)));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n\r\n"), token).ConfigureAwait(false);

            var webSocket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
            client = new ClientMetadata((IPEndPoint)tcpClient.Client.RemoteEndPoint, webSocket);
            _clients[client.Guid] = client;
            ClientConnected?.Invoke(this, new ConnectionEventArgs(client));

            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (!token.IsCancellationRequested)
            {
                var result = await webSocket.ReceiveAsync(buffer, token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await client.SendLock.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, token).ConfigureAwait(false);
                    }
                    finally
                    {
                        client.SendLock.Release();
                    }
                    break;
                }

                // Fragments are gathered until the end of the message.
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    var data = new ArraySegment<byte>(message.ToArray());
                    message.SetLength(0);
                    MessageReceived?.Invoke(this, new MessageReceivedEventArgs(client, data));
                }
            }
        }
        catch (Exception)
        {
            // A dropped or aborted client ends here.
        }
        finally
        {
            if (client != null && _clients.TryRemove(client.Guid, out var _))
            {
                client.WebSocket.Dispose();
                ClientDisconnected?.Invoke(this, new DisconnectionEventArgs(client));
            }
        }
    }

    /// <summary>
    /// Reads the HTTP request head and returns its Sec-WebSocket-Key, or null if it is no
    /// WebSocket upgrade.
    /// </summary>
    private static async Task<string> ReadUpgradeKey(NetworkStream stream, CancellationToken token)
    {
        var head = new List<byte>();
        var one = new byte[1];
        // Byte by byte, so nothing after the head is consumed; the head is limited to 16 KB.
        while (head.Count < 16384)
        {
            if (await stream.ReadAsync(one, token).ConfigureAwait(false) == 0) return null;
            head.Add(one[0]);
            if (head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n')
            {
                string key = null;
                var upgrade = false;
                foreach (var line in Encoding.ASCII.GetString(head.ToArray()).Split("\r\n"))
                {
                    var colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    var name = line[..colon].Trim();
                    var value = line[(colon + 1)..].Trim();
                    if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
                    if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase)) upgrade = value.Equals("websocket", StringComparison.OrdinalIgnoreCase);
                }
                return upgrade ? key : null;
            }
        }
        return null;
    }
}
