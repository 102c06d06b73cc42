/*
 * Runs a WebSocket server that maps each connected client, keyed by its Guid, to a
 * ControlApiConnection made by OnCreateConnection. Start binds a port and hooks the server events.
 * Each incoming message is handed to that client's connection, whose replies are sent back to the
 * same client. On disconnect the connection is unregistered and passed to OnDisposeConnection.
 * _syncLock guards the server field, the port and the connection dictionary.
 */
using FENVINIX.Foundation;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using WatsonWebsocket;

namespace FENVINIX.ControlApi.Server
{
    public class ControlApiWebSocketServer
    {
        private readonly ILogger _logger;
        // property
        public int? ControlApiPort { get; private set; }
        /// <summary>
        /// Without this factory, connecting clients are not registered, so their messages are
        /// dropped.
        /// </summary>
        public Func<ControlApiConnection> OnCreateConnection { get; set; }
        public Action<ControlApiConnection> OnDisposeConnection { get; set; }

        // variable
        private WatsonWsServer _webSocketServer;
        private readonly object _syncLock = new object();

        // connection
        private readonly Dictionary<Guid, ControlApiConnection> _connections = new Dictionary<Guid, ControlApiConnection>();

        public ControlApiWebSocketServer(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke("");
        }

        public ControlApiWebSocketServer(ILoggerFactory loggerFactory) : this(loggerFactory?.CreateLogger<ControlApiWebSocketServer>())
        {
            _logger.Debug()?.Invoke("");
        }

        /// <summary>
        /// A running server is stopped first; the lock is reentrant, so calling Stop while holding
        /// it is allowed.
        /// </summary>
        public void Start(IPAddress ip = null, int? port = null)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("ip = " + ip + " port = " + port);
                if (_webSocketServer != null)
                {
                    Stop();
                }

                var address = ip ?? IPAddress.Loopback;
                // An explicit port is tried first, and after a failure FindAvailablePort supplies
                // the next one. Example: Start(null, 8080) tries loopback:8080; if starting
                // throws, it asks for another port and retries until FindAvailablePort returns
                // null.
                ControlApiPort = port ?? address.FindAvailablePort(_logger);
                while (ControlApiPort != null)
                {
                    _logger.Debug()?.Invoke($"starting : address = {address} port = {ControlApiPort}");
                    try
                    {
                        _webSocketServer = new WatsonWsServer(address.ToString(), ControlApiPort.Value, false);
                        _webSocketServer.Start();
                        break;
                    }
                    catch (Exception caughtException)
                    {
                        _logger.Error()?.Invoke($"exception = {caughtException.Message} address = {address} port = {ControlApiPort}");
                    }

                    // Resetting here means that when the loop ends through break, both the port
                    // and the server are set, and otherwise the port is null and no server is
                    // kept.
                    _webSocketServer = null;
                    ControlApiPort = address.FindAvailablePort(_logger);
                }

                // Event handlers are attached only to a server that started; if no port worked,
                // ControlApiPort stays null and nothing listens.
                if (ControlApiPort is int)
                {
                    _logger.Debug()?.Invoke($"started : address = {address} port = {ControlApiPort}");
                    _webSocketServer.ClientConnected += (sender, arguments) => { OnClientConnected(arguments); };
                    _webSocketServer.ClientDisconnected += (sender, arguments) => { OnClientDisconnected(arguments); };
                    _webSocketServer.MessageReceived += (sender, arguments) => { OnMessageReceived(arguments); };
                    _webSocketServer.ServerStopped += (sender, arguments) => { OnServerStopped(); };
                }
                else
                {
                    _logger.Debug()?.Invoke("unable to start");
                }
            }
        }

        public void Stop()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("");
                // Clearing the port first lets callers see a stopped server through ControlApiPort
                // being null.
                ControlApiPort = null;
                _webSocketServer?.Stop();
                _webSocketServer = null;
            }
        }

        private void OnClientConnected(ConnectionEventArgs arguments)
        {
            _logger.Debug()?.Invoke($"client = {arguments.Client}");
            if (OnCreateConnection is not Func<ControlApiConnection> onCreateConnection)
            {
                return;
            }

            // The factory runs outside the lock; only the wiring and registration below take it.
            var connection = onCreateConnection();
            lock (_syncLock)
            {
                // Replies are sent as text to this client's Guid. Once the server is gone, they
                // complete at once without sending.
                connection.OnResponse = response => _webSocketServer?.SendAsync(arguments.Client.Guid, response.ToJsonString(), WebSocketMessageType.Text) ?? Task.CompletedTask;
                // Dictionary.Add throws if this Guid is already registered.
                _connections.Add(arguments.Client.Guid, connection);
            }

            // The welcome goes out only after registration, so the connection is already in the
            // dictionary when it is sent.
            connection.SendWelcomeResponse();
        }

        private void OnClientDisconnected(DisconnectionEventArgs arguments)
        {
            _logger.Debug()?.Invoke($"client = {arguments.Client}");
            // The lookup and the removal take the lock, because connects and disconnects change
            // the dictionary on other threads.
            ControlApiConnection connection;
            lock (_syncLock)
            {
                if (!_connections.TryGetValue(arguments.Client.Guid, out connection))
                {
                    return;
                }
                _connections.Remove(arguments.Client.Guid);
                // Nulling OnResponse drops the send delegate that targets this client's Guid.
                connection.OnResponse = null;
            }

            // The dispose callback runs after the lock is released, and only for connections that
            // were registered.
            if (OnDisposeConnection is Action<ControlApiConnection> onDisposeConnection)
            {
                onDisposeConnection(connection);
            }
        }

        private void OnMessageReceived(MessageReceivedEventArgs arguments)
        {
            // Messages from clients with no registered connection are dropped. The lookup takes
            // the lock because connects and disconnects change the dictionary on other threads.
            ControlApiConnection connection;
            lock (_syncLock)
            {
                if (!_connections.TryGetValue(arguments.Client.Guid, out connection))
                {
                    return;
                }
            }

            // Request processing runs outside the lock, so a slow request does not hold up
            // connects, disconnects or lookups for other messages.
            connection.ProcessRequest(arguments.Data.AsSpan());
        }

        private void OnServerStopped()
        {
            _logger.Debug()?.Invoke("");
        }
    }
}
