using FENVINIX.Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.ControlApi.Server
{
  /// <summary>
  /// This is the form handling the provider projects aspects of the control api for the server.
  /// </summary>
  public class ControlApiHandlerProjectsManager : IControlApiHandler
  {
    /// <summary>
    /// The session logger.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Lock for synchronization.
    /// </summary>
    private readonly object _syncLock = new object();

    /// <summary>
    /// Projects manager reference.
    /// </summary>
    private IProjectsManager? _projectsManager;

    /// <summary>
    /// Subscribe request.
    /// </summary>
    private ControlApiRequest? _subscribe;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="logger">logger reference.</param>
    public ControlApiHandlerProjectsManager(ILogger logger)
    {
      _logger = logger;
      _logger.Debug()?.Invoke("");
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="loggerFactory">logger factory reference.</param>
    public ControlApiHandlerProjectsManager(ILoggerFactory? loggerFactory)
      : this(loggerFactory?.CreateLogger<ControlApiHandlerProjectsManager>()!)
    {
      _logger.Debug()?.Invoke("");
    }

    /// <summary>
    /// The topic of the form.
    /// </summary>
    public string Topic => "PROJECTS_MANAGER";

    /// <summary>
    /// The on response action vom form.
    /// </summary>
    /// <remarks>The action to supply a response to the caller registers in the hander manager.</remarks>
    public Action<ControlApiRequest, JsonObject?> OnResponse { get; set; } = default!;

    /// <summary>
    /// Initialize the needed aspects.
    /// </summary>
    /// <param name="localDeviceHost">local device host reference.</param>
    /// <remarks>This is invoked from the handler manager when local device host is available.</remarks>
    public void InitializeDependencies(ILocalDeviceHost localDeviceHost)
    {
      _logger.Debug()?.Invoke("");

      // With no projects manager service, every command does nothing and no change events come
      // through.
      _projectsManager = localDeviceHost.Services?.GetService<IProjectsManager>();
      if (_projectsManager != null)
      {
        // Subscribing is not guarded against a repeat here; a second call without uninitializing
        // first would send every event twice.
        _projectsManager.Created += ProjectsManagerCreated;
      }
      if (_projectsManager != null)
      {
        _projectsManager.Deleted += ProjectsManagerDeleted;
      }
    }

    /// <summary>
    /// Uninitialize the needed aspects.
    /// </summary>
    /// <remarks>This is invoked from the handler manager when local device host is not available any more.</remarks>
    public void UninitializeDependencies()
    {
      _logger.Debug()?.Invoke("");
      if (_projectsManager != null)
      {
        _projectsManager.Created -= ProjectsManagerCreated;
      }
      if (_projectsManager != null)
      {
        _projectsManager.Deleted -= ProjectsManagerDeleted;
      }
      _projectsManager = null;
    }

    /// <summary>
    /// Uninitialize received data.
    /// </summary>
    /// <remarks>This is invoked from the handler manager when a websocket connection or a reset of a form is established.</remarks>
    public void UninitializeData()
    {
      _logger.Debug()?.Invoke("");
      // Only the subscription is cleared; the event handlers stay attached, and NotifyChanged
      // sends nothing without a subscriber.
      _subscribe = null;
    }

    /// <summary>
    /// Process an incoming request.
    /// </summary>
    /// <param name="request">request to process.</param>
    /// <remarks>The handler manager matches requests for this handler's topic. The handler ensures to cause a response.</remarks>
    public void ProcessRequest(ControlApiRequest request)
    {
      _logger.Debug()?.Invoke($"request = {request}");
      try
      {
        switch (request.Command)
        {
          // The manager commands give no response of their own; results reach the client only
          // through the created and deleted events while a subscription exists.
          case "Create":
            _projectsManager?.Create();
            break;
          case "Delete":
          {
            string id = request.Id;
            _projectsManager?.Delete(id);
            break;
          }
          case "Duplicate":
          {
            string id = request.Id;
            _projectsManager?.Duplicate(id);
            break;
          }
          case "Import":
            _projectsManager?.Import();
            break;
          case "Export":
          {
            string id = request.Id;
            _projectsManager?.Export(id);
            break;
          }
          case "Subscribe":
            // A new Subscribe replaces any older one, and later notifications use the newest
            // request.
            _subscribe = request;
            // Existing projects are sent right away as "current" entries, one message for each
            // project.
            NotifyCurrent();
            break;
          case "Unsubscribe":
            _subscribe = null;
            break;
          default:
            ((IControlApiHandler)this).RespondError(request, "unknown command = " + request.Command, false);
            break;
        }
      }
      catch (Exception ex)
      {
        _logger.Error()?.Invoke($"exception = {ex.Message} request = {request}");
        ((IControlApiHandler)this).RespondError(request, ex.Message, false);
      }
    }

    /// <summary>
    /// Notify subscribers about current projects.
    /// </summary>
    private void NotifyCurrent()
    {
      _logger.Debug()?.Invoke("");
      if (_subscribe == null)
      {
        return;
      }
      if (_projectsManager == null)
      {
        return;
      }
      foreach (string id in _projectsManager.Current)
      {
        NotifyChanged(id, "current");
      }
    }

    /// <summary>
    /// Notify subscribers about projects change.
    /// </summary>
    /// <param name="id">project identifier.</param>
    /// <param name="type">event type.</param>
    private void NotifyChanged(string id, string type)
    {
      _logger.Debug()?.Invoke("id = " + id + " type = " + type);
      // Events that arrive while nobody is subscribed are dropped and are not replayed later.
      if (_subscribe == null)
      {
        return;
      }
      JsonObject response = ControlApiHandlerProjectsManagerJson.CreateChanged(_subscribe, id, type);
      ((IControlApiHandler)this).Respond(_subscribe, response, true);
    }

    /// <summary>
    /// Projects manager created project.
    /// </summary>
    /// <param name="id">project identifier.</param>
    private void ProjectsManagerCreated(string id)
    {
      NotifyChanged(id, "created");
    }

    /// <summary>
    /// Projects manager deleted project.
    /// </summary>
    /// <param name="id">project identifier.</param>
    private void ProjectsManagerDeleted(string id)
    {
      NotifyChanged(id, "deleted");
    }
  }
}
