using System;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using FENVINIX.ControlApi.Server;

namespace FENVINIX.ControlApp;

/// <summary>
/// The state half of the APPLICATION topic handler: its logger, lock, host and the two subscription
/// requests the notifications answer.
/// </summary>
public partial class ControlAppControlApiHandler
{
    private readonly object _syncLock;

    private readonly ILogger _logger;

    private ControlApp _controlApp;

    private ControlApiRequest _subscribeFileTransferRequest;

    private ControlApiRequest _subscribeDeploymentRequest;

    public Action<ControlApiRequest, JsonObject> OnResponse { get; set; }
}
