// Stand-in for the WatsonWebsocket package, which is not served here. Only the members that
// 001 ControlApiWebSocketServer calls, written from those callers.
using System.Net;
using System.Net.WebSockets;

namespace WatsonWebsocket;

public class ClientMetadata
{
    internal ClientMetadata(IPEndPoint endPoint, WebSocket webSocket)
    {
        EndPoint = endPoint;
        WebSocket = webSocket;
    }

    public Guid Guid { get; } = Guid.NewGuid();

    internal IPEndPoint EndPoint { get; }
    internal WebSocket WebSocket { get; }
    // One send at a time per client.
    internal SemaphoreSlim SendLock { get; } = new(1, 1);

    public override string ToString() => $"[{EndPoint}] {Guid}";
}

public class ConnectionEventArgs(ClientMetadata client) : EventArgs
{
    public ClientMetadata Client { get; } = client;
}

public class DisconnectionEventArgs(ClientMetadata client) : EventArgs
{
    public ClientMetadata Client { get; } = client;
}

public class MessageReceivedEventArgs(ClientMetadata client, ArraySegment<byte> data) : EventArgs
{
    public ClientMetadata Client { get; } = client;
    public ArraySegment<byte> Data { get; } = data;
}
