/*
 * Hosts the local device and drives its whole lifecycle. It builds a layered stack of JSON
 * storage, then the device, then a dependency-injection container of services, and tears that
 * stack down in reverse order. It also runs a loopback Control API WebSocket server, and every
 * connection gets handlers bound back to this object. Deployment files, from network file transfer
 * or sideloaded locally, are routed by name and then applied through the same teardown and
 * rebuild, as are the logs, device, panel and factory reset levels. Window lifecycle events start
 * everything when the first window is created and stop it when the last one is destroyed, with
 * _syncLock serialising the mutating paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FENVINIX.ControlApi.Server;
using FENVINIX.Foundation;
using FENVINIX.HControl;
using FENVINIX.Maui;

using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;

using Sentry;

namespace FENVINIX.ControlApp;

/// <summary>
/// Tracks four separate lifecycle axes: the host (LifecycleState), storage, device and services,
/// plus device I/O. Most methods below check the predecessor axis before acting. Storage must be
/// Initialized before the device, and the device before services. The lock is a Monitor lock and is
/// reentrant, so nested calls such as Initialize into InitializeStorage, or Reset into
/// HandleResetLevelDevice, take it again on the same thread without blocking.
/// </summary>
public class ControlApp :
    ILocalDeviceHost, // LOCAL DEVICE HOST ****
    ILocalDeviceHostSupport // LOCAL DEVICE HOST SUPPORT ****
{
    /// <summary>
    /// Created in InitializeControlApi and set back to null in UninitializeControlApi, so a null
    /// value means the server is not running and ControlApiPort reports null.
    /// </summary>
    private ControlApiWebSocketServer _controlApiWebSocketServer;

    /// <summary>
    /// The loopback port the Control API WebSocket server listens on, null while it is not running.
    /// </summary>
    public int? ControlApiPort => _controlApiWebSocketServer?.ControlApiPort;

    /// <summary>
    /// Runs near the end of Initialize, after storage, device and services exist, so the first
    /// connection already sees a built host. The server is told to call CreateControlApiConnection
    /// for each new client and DisposeControlApiConnection when a client goes away.
    /// </summary>
    void InitializeControlApi()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"count = {_controlApiConnections.Count}");

            // The optional persistent setting fixes the port; without it the server takes a free one.
            int? port = ConfigurationManager.GetPersistent("ControlApi/Port") is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<int>(out var number) ? number : null;

            _controlApiWebSocketServer = new ControlApiWebSocketServer(_loggerFactory)
            {
                OnCreateConnection = CreateControlApiConnection,
                OnDisposeConnection = DisposeControlApiConnection
            };
            // Binding to IPAddress.Loopback means only processes on this machine can open a
            // connection.
            _controlApiWebSocketServer.Start(System.Net.IPAddress.Loopback, port);

            // Reads the port back from the server after Start, so the log shows the port actually
            // in use even when null was passed in.
            _logger.Information()?.Invoke($"Control API : address = {System.Net.IPAddress.Loopback} port = {_controlApiWebSocketServer.ControlApiPort}");
        }
    }
    /// <summary>
    /// Stopping the server comes first so no new connection is created while the existing ones are
    /// being released. The two callbacks are then cleared so the stopped server no longer points
    /// back into this object.
    /// </summary>
    void UninitializeControlApi()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"count = {_controlApiConnections.Count}");

            // The null check lets this run when Initialize failed before the server was created,
            // or when it is called a second time.
            if (_controlApiWebSocketServer != null)
            {
                _controlApiWebSocketServer.Stop();
                _controlApiWebSocketServer.OnCreateConnection = null;
                _controlApiWebSocketServer.OnDisposeConnection = null;
                _controlApiWebSocketServer = null;
            }

            // Each tracked connection gives up its handlers through RemoveHandlers, and every
            // returned handler drops the host reference it got in CreateControlApiConnection.
            foreach (var elem in _controlApiConnections)
            {
                foreach (var elemH in elem.RemoveHandlers())
                {
                    elemH.UninitializeDependencies();
                }
            }
        }
    }

    /// <summary>
    /// Builds one connection with a fresh set of ten handlers. Each handler is bound to this host
    /// through InitializeDependencies before the connection holds it. It is called by the WebSocket
    /// server for each client and by CreateControlApiConnectionForJavaScript for the in-app web
    /// view, so both kinds of client see the same API surface.
    /// </summary>
    ControlApiConnection CreateControlApiConnection()
    {
        lock (_syncLock)
        {
            // A new Guid string per connection, used as the connection Id and in the start and
            // finish log lines.
            var id = Guid.NewGuid().ToString();
            _logger.Debug()?.Invoke($"Start >> id = {id} count = {_controlApiConnections.Count}");

            // Every handler shares the same logger factory and is given this object as its host.
            // Adding an API area means creating the handler here, binding it, and adding it to the
            // SetHandlers list below.
            var handlerLogger = new ControlApiHandlerLogger(_loggerFactory);
            handlerLogger.InitializeDependencies(this);

            var handlerLocalDeviceHost = new ControlApiHandlerLocalDeviceHost(_loggerFactory);
            handlerLocalDeviceHost.InitializeDependencies(this);

            var handlerLocalDeviceHostSupport = new ControlApiHandlerLocalDeviceHostSupport(_loggerFactory);
            handlerLocalDeviceHostSupport.InitializeDependencies(this);

            var handlerConfigurationManager = new ControlApiHandlerConfigurationManager(_loggerFactory);
            handlerConfigurationManager.InitializeDependencies(this);

            var handlerWindowsManager = new ControlApiHandlerWindowsManager(_loggerFactory);
            handlerWindowsManager.InitializeDependencies(this);

            var handlerStaticRoutes = new ControlApiHandlerStaticRoutes(_loggerFactory);
            handlerStaticRoutes.InitializeDependencies(this);

            var handlerDiscovery = new ControlApiHandlerDiscovery(_loggerFactory);
            handlerDiscovery.InitializeDependencies(this);

            var handlerParameter = new ControlApiHandlerParameter(_loggerFactory);
            handlerParameter.InitializeDependencies(this);

            var handlerEventLog = new ControlApiHandlerEventLog(_loggerFactory);
            handlerEventLog.InitializeDependencies(this);

            var handlerControlApp = new ControlAppControlApiHandler(_loggerFactory);
            handlerControlApp.InitializeDependencies(this);

            var connection = new ControlApiConnection(_loggerFactory) { Id = id };

            // The handlers are passed in this order. On disposal, whatever RemoveHandlers returns
            // is uninitialized, so nothing handed over here needs separate cleanup code.
            connection.SetHandlers([
                handlerLogger,
                    handlerLocalDeviceHost,
                    handlerLocalDeviceHostSupport,
                    handlerConfigurationManager,
                    handlerWindowsManager,
                    handlerStaticRoutes,
                    handlerDiscovery,
                    handlerParameter,
                    handlerEventLog,
                    handlerControlApp
                    ]);

            // Kept in the list so UninitializeControlApi can release the handlers of connections
            // that are still open at shutdown.
            _controlApiConnections.AddLast(connection);

            _logger.Debug()?.Invoke($"Finish >> id = {connection.Id} count = {_controlApiConnections.Count}");
            return connection;
        }
    }

    /// <summary>
    /// Counterpart of CreateControlApiConnection. LinkedList.Remove only returns false when the
    /// connection is not in the list, so a connection that is no longer tracked does not throw at
    /// that step.
    /// </summary>
    void DisposeControlApiConnection(ControlApiConnection controlApiConnection)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"Start >> id = {controlApiConnection.Id} count = {_controlApiConnections.Count}");

            // Removal happens before the handlers are released, so the finish log line shows the
            // reduced count.
            _controlApiConnections.Remove(controlApiConnection);

            foreach (var elemH in controlApiConnection.RemoveHandlers())
            {
                elemH.UninitializeDependencies();
            }

            _logger.Debug()?.Invoke($"Finish >> id = {controlApiConnection.Id} count = {_controlApiConnections.Count}");
        }
    }

    /// <summary>
    /// Every open connection, in creation order. All reads and writes happen under _syncLock.
    /// </summary>
    readonly LinkedList<ControlApiConnection> _controlApiConnections = new();

    // JavaScript Helper Methods *****
    public ControlApiConnectionForJavaScript CreateControlApiConnectionForJavaScript(IJSRuntime javaScriptRuntime)
    {
        // Takes the lock that CreateControlApiConnection takes again. Reentrancy on the same
        // thread makes the nested lock immediate.
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"count = {_controlApiConnections.Count}");

            // The wrapper pairs the JavaScript runtime with a newly registered connection. The
            // caller must hand the same wrapper back to DisposeControlApiConnectionForJavaScript
            // so its connection leaves the list and its handlers are released.
            return new ControlApiConnectionForJavaScript(javaScriptRuntime,
                CreateControlApiConnection()
                );
        }
    }

    public void DisposeControlApiConnectionForJavaScript(ControlApiConnectionForJavaScript controlApiConnection)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"count = {_controlApiConnections.Count}");

            // Only the inner Connection is disposed here. The wrapper itself is not disposed by
            // this method.
            DisposeControlApiConnection(controlApiConnection.Connection);
        }
    }

    // APP *****
    public const string AssetsFolder = "Assets";
    /// <summary>
    /// Holds the files of the currently deployed panel. IsPanelAvailable, LoadPanel,
    /// UpdateInternalsPanel and InitializeServicesData all read from this folder.
    /// </summary>
    public const string ActivePanelFolder = "ActivePanel";
    /// <summary>
    /// Staging folder for extracting a deployment archive. ExtractFullDeploymentArchive deletes it
    /// in its finally block, and panel and factory resets delete it as well.
    /// </summary>
    public const string TemporaryPanelFolder = "TemporaryPanel";

    // API ****
    readonly object _syncLock = new();
    /// <summary>
    /// The application-level provider. It supplies the logger factory and the logging reload and
    /// traffic-dump settings. It is separate from Services, which is rebuilt on every reset.
    /// </summary>
    readonly IServiceProvider _hostServices;
    readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Replaced on every InitializeLogging call, so other code should not cache it.
    /// </summary>
    ILogger _logger;
    /// <summary>
    /// Created in Initialize. OnWindowLifecycle tests it again when a mobile app resumes.
    /// </summary>
    NetworkProbe _networkProbe;
    /// <summary>
    /// This monitor and the exception monitor below are recreated by every InitializeLogging call,
    /// and the previous instance is uninitialized first so two never run at once.
    /// </summary>
    ResourceMonitor _resourceMonitor;
    ExceptionMonitor _exceptionMonitor;
    /// <summary>
    /// Non-null only between InitializeDevice and UninitializeDevice. InitializeDevice throws if it
    /// is already set.
    /// </summary>
    ILocalDevice _localDevice;
    /// <summary>
    /// A JsonModel over MyStorage.json. It is non-null only between InitializeStorage and
    /// UninitializeStorage, and most handlers below dereference it directly.
    /// </summary>
    IStorage _localStorage;
    /// <summary>
    /// Has no initializer, so it starts at the enum's default value until StartDeviceIo or
    /// DriverIoContinue changes it.
    /// </summary>
    LocalDeviceHostDefinitions.DeviceIoState _deviceIoState;
    /// <summary>
    /// These three files form a chain. The template is built from the two asset files, the storage
    /// file is built from the template plus preserved values, and the descriptor is generated from
    /// the storage file. Whenever one is rebuilt, the ones after it are rebuilt too.
    /// </summary>
    public const string FileStorageTemplate = "MyTemplate.json";
    public const string FileStorage = "MyStorage.json";
    public const string FileDescriptor = "MyDescriptor.json";
    /// <summary>
    /// Passed to StorageExtensions.SetClassName when the template is built.
    /// </summary>
    public const string ClassNamePrefix = "fenvinix.control";
    public ConfigurationManager ConfigurationManager { get; }
    public MauiWindowsManager WindowsManager { get; }
    /// <summary>
    /// Each property name has a matching full path. Full paths go to single-argument calls such as
    /// SetString and CopyPath. Parent path plus property name go to calls such as SetJson and
    /// Remove. For example, StoragePathControlPanelActivePage is "/Control/Panel/Active Page".
    /// </summary>
    public const string StoragePropertyControl = @"Control";
    public const string StoragePathControl = @"/" + StoragePropertyControl;
    public const string StoragePropertyPanel = @"Panel";
    public const string StoragePathControlPanel = StoragePathControl + @"/" + StoragePropertyPanel;
    public const string StoragePropertyPanelName = @"Panel Name";
    public const string StoragePathControlPanelPanelName = StoragePathControlPanel + @"/" + StoragePropertyPanelName;
    public const string StoragePropertyProjectName = @"Project Name";
    public const string StoragePathControlPanelProjectName = StoragePathControlPanel + @"/" + StoragePropertyProjectName;
    public const string StoragePropertyActivePage = @"Active Page";
    public const string StoragePathControlPanelActivePage = StoragePathControlPanel + @"/" + StoragePropertyActivePage;
    public const string StoragePropertySettings = @"Settings";
    /// <summary>
    /// Settings paths are carried over by UpdateStorageFile when storage is regenerated, so user
    /// choices for password, lock, masthead, fit and zoom survive a rebuild of the template.
    /// </summary>
    public const string StoragePathControlSettings = StoragePathControl + @"/" + StoragePropertySettings;
    public const string StoragePropertyAdminPassword = @"Admin Password";
    public const string StoragePathControlSettingsAdminPassword = StoragePathControlSettings + @"/" + StoragePropertyAdminPassword;
    public const string StoragePropertyLockPanel = @"Lock Panel";
    public const string StoragePathControlSettingsLockPanel = StoragePathControlSettings + @"/" + StoragePropertyLockPanel;
    public const string StoragePropertyHideMasthead = @"Hide Masthead";
    public const string StoragePathControlSettingsHideMasthead = StoragePathControlSettings + @"/" + StoragePropertyHideMasthead;
    public const string StoragePropertyFitHorizontally = @"Fit Horizontally";
    public const string StoragePathControlSettingsFitHorizontally = StoragePathControlSettings + @"/" + StoragePropertyFitHorizontally;
    public const string StoragePropertyFitVertically = @"Fit Vertically";
    public const string StoragePathControlSettingsFitVertically = StoragePathControlSettings + @"/" + StoragePropertyFitVertically;
    public const string StoragePropertyZoom = @"Zoom";
    public const string StoragePathControlSettingsZoom = StoragePathControlSettings + @"/" + StoragePropertyZoom;

    /// <summary>
    /// Only logging, configuration and window management are set up here. Storage, device and
    /// services wait for the first window's Created event in OnWindowLifecycle.
    /// </summary>
    public ControlApp(IServiceProvider hostServices)
    {
        _hostServices = hostServices;

        _loggerFactory = _hostServices.GetService<ILoggerFactory>();
        // Logging is set up first so that every later step can write through _logger.
        InitializeLogging();

        _logger.Debug()?.Invoke("");

        ConfigurationManager = new ConfigurationManager(_loggerFactory);
        // The handler is attached before InitializeConfiguration runs. It reacts only to the lock
        // step timeout path.
        ConfigurationManager.ChangedPersistent += ConfigurationManagerChangedPersistent;
        InitializeConfiguration();

        // WindowsManager calls CreateWindowCore to build every window. Its WindowLifecycle event
        // drives Initialize and Uninitialize.
        WindowsManager = new MauiWindowsManager(_loggerFactory)
        {
            CreateWindowCore = CreateWindowCore
        };
        WindowsManager.WindowLifecycle += OnWindowLifecycle;
    }

    // ILocalDeviceHost *****
    string _displayName = "FENVINIX Control";

    /// <summary>
    /// The setter raises DisplayNameChanged only when the text actually changes. Window titles
    /// follow it through the subscription in CreateWindowCore.
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        private set
        {
            if (value == _displayName) return;
            _displayName = value;
            DisplayNameChanged?.Invoke(_displayName);
        }
    }
    public event Action<string> DisplayNameChanged;

    LocalDeviceHostDefinitions.LifecycleState _lifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitialized;
    /// <summary>
    /// The host-level state. Initialize and Uninitialize move it through the Initializing and
    /// Uninitializing phases to Initialized or Uninitialized, or to a Failed state. The setter
    /// raises LifecycleStateChanged only on a real change.
    /// </summary>
    public LocalDeviceHostDefinitions.LifecycleState LifecycleState
    {
        get => _lifecycleState;
        private set
        {
            if (value == _lifecycleState) return;
            _lifecycleState = value;
            LifecycleStateChanged?.Invoke(_lifecycleState);
        }
    }
    public event Action<LocalDeviceHostDefinitions.LifecycleState> LifecycleStateChanged;

    /// <summary>
    /// Raised after a full deployment and, through Task.Run, after device, panel and factory
    /// resets, so the front end can reload its view of the rebuilt host.
    /// </summary>
    public event Action ReloadFrontEnd;

    /// <summary>
    /// Static because it runs before Initialize, from OnWindowLifecycle on the first window and
    /// from the factory reset. The checks below cascade along the template, storage and descriptor
    /// chain. A missing template rebuilds all three files, a missing storage file rebuilds storage
    /// and descriptor, and a missing descriptor rebuilds only the descriptor.
    /// </summary>
    public static async Task InitializeAssets(ILogger logger)
    {
        logger.Debug()?.Invoke("");
        // On the first launch of a new build, the Assets folder is wiped so the build's bundled
        // JSON files are copied fresh by the next block.
        if (VersionTracking.Default.IsFirstLaunchForCurrentBuild)
        {
            FileSystemExtensions.DeleteDirectory(AssetsFolder, logger);
        }

        // If the folder or either asset file is missing, both assets are copied again and all
        // three derived files are regenerated, because the template depends on both assets.
        if (!Directory.Exists(AssetsFolder) ||
            !File.Exists(Path.Combine(AssetsFolder, "blank.json")) ||
            !File.Exists(Path.Combine(AssetsFolder, "control.json"))
            )
        {
            FileSystemExtensions.CreateDirectory(AssetsFolder, logger);
            // The awaits use ConfigureAwait(false), so their continuations do not need to resume
            // on the calling thread. Both callers block on the returned task with Wait().
            await MauiExtensions.CopyAssetAsync("blank.json", Path.Combine(AssetsFolder, "blank.json"), false, logger).ConfigureAwait(false);
            await MauiExtensions.CopyAssetAsync("control.json", Path.Combine(AssetsFolder, "control.json"), false, logger).ConfigureAwait(false);
            UpdateStorageTemplateFile(logger);
            UpdateStorageFile(logger);
            UpdateDescriptorFile(logger);
        }

        // These later checks catch a derived file deleted on its own while the assets were intact.
        if (!File.Exists(FileStorageTemplate))
        {
            UpdateStorageTemplateFile(logger);
            UpdateStorageFile(logger);
            UpdateDescriptorFile(logger);
        }
        if (!File.Exists(FileStorage))
        {
            UpdateStorageFile(logger);
            UpdateDescriptorFile(logger);
        }
        if (!File.Exists(FileDescriptor))
        {
            UpdateDescriptorFile(logger);
        }
    }

    /// <summary>
    /// Runs from the constructor and again after device, panel and factory resets, so logger
    /// configuration changes written to disk take effect without restarting the app.
    /// </summary>
    public void InitializeLogging()
    {
        _logger.Information()?.Invoke("");
        // The class logger is created here, and the separate "Application" logger below feeds the
        // app info, version, system event and monitor output.
        _logger = _loggerFactory.CreateLogger<ControlApp>();
        _logger.Information()?.Invoke("");

        var logger = _loggerFactory.CreateLogger("Application");
        logger.LogAppInfo();
        HControlExtensions.LogVersion(logger);

        if (OperatingSystem.IsWindows())
        {
            // The Windows system events hook is only set up when running on Windows.
            WindowsSystemEventsExtensions.Initialize(logger);
        }

        _resourceMonitor?.Uninitialize();
        _resourceMonitor = new ResourceMonitor(logger);
        _resourceMonitor.Initialize();

        _exceptionMonitor?.Uninitialize();
        _exceptionMonitor = new ExceptionMonitor(logger);
        _exceptionMonitor.Initialize();

        // Passes a dedicated "HControl" category logger to the HControl library.
        HControlExtensions.SetLogger(_loggerFactory.CreateLogger("HControl"));
    }

    /// <summary>
    /// Loads the application configuration from its file. It is called from the constructor and,
    /// with reset set to true, from the factory reset. Changes made here are not saved; they reach
    /// disk at the next ConfigurationManager.Save, for example in SetEula or when the last window
    /// is destroyed.
    /// </summary>
    public void InitializeConfiguration(bool reset = false)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"reset = {reset}");
            ConfigurationManager.Load(ConfigurationExtensions.FileConfigApplication);
            // On a reset or on the first launch of a new build, the EULA answer is reset.
            // Unpackaged builds are marked as accepted. Packaged builds are marked as not
            // accepted, so the user is asked again after each update. The acceptance timestamp is
            // cleared in both cases.
            if (reset || VersionTracking.Default.IsFirstLaunchForCurrentBuild)
            {
                if (AppInfo.Current.PackagingModel == AppPackagingModel.Unpackaged)
                {
                    ConfigurationManager.SetPersistent("Application/Eula/Accepted", JsonExtensions.ValueTrue.DeepClone());
                }
                else
                {
                    ConfigurationManager.SetPersistent("Application/Eula/Accepted", JsonExtensions.ValueFalse.DeepClone());
                }
                ConfigurationManager.SetPersistent("Application/Eula/Timestamp", null);
            }
        }
    }

    /// <summary>
    /// Builds the whole host. Any exception from a step is logged, sent to Sentry and turns into
    /// FailedToInitialize; it is not rethrown, so OnWindowLifecycle continues either way. The guard
    /// rejects only an already Initialized host. A retry after a failure reaches InitializeStorage,
    /// which throws unless storage went back to Uninitialized.
    /// </summary>
    public void Initialize()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            if (LifecycleState == LocalDeviceHostDefinitions.LifecycleState.Initialized)
            {
                throw new InvalidOperationException();
            }

            try
            {
                LifecycleState = LocalDeviceHostDefinitions.LifecycleState.Initializing;

                _networkProbe = new NetworkProbe(_logger);
                _networkProbe.Initialize();

                // The order is required: InitializeDevice throws unless storage is Initialized,
                // and InitializeServices throws unless the device is Initialized.
                InitializeStorage();
                InitializeDevice();
                InitializeServices();

                // Logged only after services exist, because LocalEventLog is resolved from the
                // Services container.
                Services?.GetService<LocalEventLog>()?.LogApplicationStarted(MauiExtensions.GetVersionString());

                InitializeControlApi();

                // Uses the panel name saved in storage by the last deployment. For example, a
                // stored panel name "Lobby" makes DisplayName the base title followed by " -
                // Lobby". An empty name keeps the base title.
                if (!String.IsNullOrEmpty(GetPanelName())) DisplayName = "FENVINIX Control - " + GetPanelName();

                LifecycleState = LocalDeviceHostDefinitions.LifecycleState.Initialized;
            }
            catch (Exception e)
            {
                LifecycleState = LocalDeviceHostDefinitions.LifecycleState.FailedToInitialize;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");

                SentrySdk.CaptureException(e);
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    /// <summary>
    /// Tears the host down in reverse order. Failures become FailedToUninitialize, are logged and
    /// sent to Sentry, and are not rethrown.
    /// </summary>
    public void Uninitialize()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            try
            {
                LifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitializing;

                // The exit event is logged first, while the Services container and its event log
                // still exist.
                Services?.GetService<LocalEventLog>()?.LogApplicationExiting(MauiExtensions.GetVersionString());

                _networkProbe?.Uninitialize();
                _networkProbe = null;

                // The Control API goes down before services, so connection handlers release this
                // host while the services they may reach are still in place.
                UninitializeControlApi();

                // The order services, device, storage mirrors Initialize. Each layer is removed
                // before the one it depends on.
                UninitializeServices();
                UninitializeDevice();
                UninitializeStorage();

                LifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitialized;
            }
            catch (Exception e)
            {
                LifecycleState = LocalDeviceHostDefinitions.LifecycleState.FailedToUninitialize;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");

                SentrySdk.CaptureException(e);
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    /// <summary>
    /// Of all persistent configuration changes, only the lock step timeout triggers a device reset.
    /// StartDeviceIo copies that timeout into the discovery service, so the new value needs a
    /// rebuilt device to be used.
    /// </summary>
    void ConfigurationManagerChangedPersistent(string state, System.Text.Json.Nodes.JsonNode value)
    {
        _logger.Debug()?.Invoke($"state = {state} value = {value}");

        if (String.Equals(state, ConfigurationExtensions.PathNetworkLockStepTimeout))
        {
            HandleResetLevelDevice();
        }
    }

    // DEPLOYMENT ***** 
    public event Action FileTransferBegin;
    /// <summary>
    /// Progress is an integer percentage from 0 to 100, computed in FileTransferBlock.
    /// </summary>
    public event Action<int> FileTransferProgress;
    public event Action<string> FileTransferEnd;
    public event Action DeploymentBegin;
    public event Action DeploymentEnd;
    /// <summary>
    /// Set by ProcessDeploymentErrorCore and by a failed full deployment. Cleared by successful
    /// full and presets deployments. A parameter synchronization leaves it unchanged.
    /// </summary>
    public string DeploymentError { get; private set; }

    /// <summary>
    /// The presence of CPVData.json in the active panel folder is the single test for whether a
    /// panel is deployed. The same test chooses the Running or Idle device state after deployments
    /// and resets.
    /// </summary>
    public bool IsPanelAvailable()
    {
        _logger.Debug()?.Invoke("");
        return File.Exists(Path.Combine(ActivePanelFolder, "CPVData.json"));
    }

    /// <summary>
    /// Returns the raw JSON text of the panel file, or null when no panel is deployed.
    /// </summary>
    public string LoadPanel()
    {
        _logger.Debug()?.Invoke("");
        if (!IsPanelAvailable()) return null;
        return File.ReadAllText(Path.Combine(ActivePanelFolder, "CPVData.json"));
    }

    public bool IsPresetsAvailable()
    {
        _logger.Debug()?.Invoke("");
        return File.Exists(Path.Combine(ActivePanelFolder, "$.presets.data.json"));
    }

    /// <summary>
    /// Returns the raw text of the presets data file in the active panel folder, or null when the
    /// file does not exist.
    /// </summary>
    public string LoadPresets()
    {
        _logger.Debug()?.Invoke("");
        if (!IsPresetsAvailable()) return null;
        return File.ReadAllText(Path.Combine(ActivePanelFolder, "$.presets.data.json"));
    }

    /// <summary>
    /// Called from InitializeDevice after the device exists, so incoming file transfers reach
    /// FileTransferPutFile and FileTransferBlock.
    /// </summary>
    void InitializeDeployment()
    {
        _logger.Debug()?.Invoke("");

        _localDevice.FileTransferService.PutFileCallback = FileTransferPutFile;
        _localDevice.FileTransferService.BlockCallback = FileTransferBlock;
    }

    void UninitializeDeployment()
    {
        _logger.Debug()?.Invoke("");
        // Returns early because UninitializeDevice may run when the device was never created, for
        // example after InitializeDevice failed.
        if (_localDevice == null) return;

        _localDevice.FileTransferService.PutFileCallback = null;
        _localDevice.FileTransferService.BlockCallback = null;
    }

    /// <summary>
    /// A transfer in the "begin" state marks storage as Loading and raises FileTransferBegin. A
    /// transfer in the "end" state is handed on 50 ms later, on a thread-pool continuation, so this
    /// callback returns to the transfer service before the long deployment runs. Any other state is
    /// only logged.
    /// </summary>
    void FileTransferPutFile(FileTransferInfo info)
    {
        _logger.Debug()?.Invoke($"{info}");
        if (info.State == "begin")
        {
            _localStorage.SetConfigurationDeviceState("Loading");
            FileTransferBegin?.Invoke();
        }
        else if (info.State == "end")
        {
            Task.Delay(50).ContinueWith(_ =>
            {
                FileTransferEnd?.Invoke(string.Empty);
                // ProcessDeployment takes _syncLock itself, so the delayed continuation is
                // serialised with resets and other deployments.
                ProcessDeployment(info.Path, info.Error, false);
            });
        }
    }

    void FileTransferBlock(FileTransferBlockInfo info)
    {
        _logger.Debug()?.Invoke($"{info}");
        // The percentage is scaled by 100, truncated toward zero and clamped. For example, 0.456
        // becomes 45, a slightly overshooting 1.2 becomes 100, and a negative value becomes 0.
        FileTransferProgress?.Invoke(Math.Clamp((int)(info.Percentage.Value * 100), 0, 100));
    }

    /// <summary>
    /// Routes one deployment file. A non-empty error wins regardless of the file name. Otherwise
    /// the whole name is compared, ignoring case, so "Presets.JSON" is a presets deployment, while
    /// a name that includes a folder, such as "upload/presets.json", falls through to a full
    /// archive deployment.
    /// </summary>
    void ProcessDeployment(string file, string error, bool sideload)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"file = {file} error = {error} sideload = {sideload}");

            if (!String.IsNullOrEmpty(error))
            {
                ProcessDeploymentError(file, error, sideload);
                return;
            }

            if (String.Equals(file, "parameter_sync.json", StringComparison.OrdinalIgnoreCase))
            {
                ProcessDeploymentParametersSynchronization(file, sideload);
                return;
            }

            if (String.Equals(file, "presets.json", StringComparison.OrdinalIgnoreCase))
            {
                ProcessDeploymentPresets(file, sideload);
                return;
            }

            ProcessDeploymentFull(file, sideload);
        }
    }

    /// <summary>
    /// Rebuilds the device and services around clearing out the failed deployment. DeploymentBegin
    /// and ResetChanged Started come first, and ResetChanged Complete and DeploymentEnd come last,
    /// so the UI sees one bracketed operation. Storage stays loaded throughout, so UpdateInternals
    /// inside the core can write to it.
    /// </summary>
    void ProcessDeploymentError(string file, string error, bool sideload)
    {
        _logger.Debug()?.Invoke($"file = {file} error = {error} sideload = {sideload}");

        DeploymentBegin?.Invoke();

        ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Deployment, Foundation.LocalDeviceHostDefinitions.ResetPhase.Started);

        _localStorage.SetConfigurationDeviceState("Processing");

        // Services are removed before the device because InitializeServices registers the device
        // instance in the container.
        UninitializeServices();
        UninitializeDevice();

        ProcessDeploymentErrorCore(file, error);

        // A file received over the network is deleted after processing. A sideloaded file belongs
        // to the caller and is kept.
        if (!sideload)
        {
            FileSystemExtensions.DeleteFile(file, _logger);
        }

        InitializeDevice();
        InitializeServices();

        // The core has just deleted the active panel folder, so this normally resolves to Idle.
        _localStorage.SetConfigurationDeviceState(IsPanelAvailable() ? "Running" : "Idle");

        if (sideload)
        {
            Services?.GetService<LocalEventLog>()?.LogDeploymentError(error);
        }
        else
        {
            Services?.GetService<LocalEventLog>()?.LogDeploymentError(error);
        }

        ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Deployment, Foundation.LocalDeviceHostDefinitions.ResetPhase.Complete);
        DeploymentEnd?.Invoke();
    }

    /// <summary>
    /// Keeps a timestamped copy of the rejected file in the Logs folder. The name is the local time
    /// formatted as yyyy-MM-dd-HH-mm-ss-FFF followed by the original file name. FFF omits trailing
    /// zero digits. It then removes any panel so storage matches an empty device.
    /// </summary>
    void ProcessDeploymentErrorCore(string file, string error)
    {
        _logger.Debug()?.Invoke($"file = {file} error = {error}");

        FileSystemExtensions.CopyFile(file,
            Path.Combine(Directory.GetCurrentDirectory(), "Logs", $"{DateTime.Now:yyyy-MM-dd-HH-mm-ss-FFF} {Path.GetFileName(file)}"), _logger);

        FileSystemExtensions.DeleteDirectory(ActivePanelFolder, _logger);
        FileSystemExtensions.DeleteDirectory(TemporaryPanelFolder, _logger);

        // Both flags are true, so panel name, project name, active page and presets in storage are
        // reset to their "no panel" values to match the deleted folders.
        UpdateInternals(true, true);

        DeploymentError = error;
    }

    /// <summary>
    /// Unlike the other deployment kinds, this applies new parameter values while services and the
    /// device keep running. It raises no DeploymentBegin or ResetChanged events; it only switches
    /// storage to Synchronizing and back.
    /// </summary>
    void ProcessDeploymentParametersSynchronization(string file, bool sideload)
    {
        _logger.Debug()?.Invoke($"file = {file} sideload = {sideload}");

        _localStorage.SetConfigurationDeviceState("Synchronizing");

        ProcessDeploymentParametersSynchronizationCore(file);

        if (!sideload)
        {
            FileSystemExtensions.DeleteFile(file, _logger);
        }

        _localStorage.SetConfigurationDeviceState(IsPanelAvailable() ? "Running" : "Idle");

        if (sideload)
        {
            Services?.GetService<LocalEventLog>()?.LogParametersSynchronizationSideloaded();
        }
        else
        {
            Services?.GetService<LocalEventLog>()?.LogParametersSynchronization();
        }
    }

    /// <summary>
    /// The incoming file replaces ActivePanel/parameter_sync.json before SyncParameters reads it
    /// from there. The active folder is created first in case no panel was ever deployed.
    /// </summary>
    void ProcessDeploymentParametersSynchronizationCore(string file)
    {
        _logger.Debug()?.Invoke($"file = {file}");

        FileSystemExtensions.CopyFile(file,
            Path.Combine(Directory.GetCurrentDirectory(), "Logs", $"{DateTime.Now:yyyy-MM-dd-HH-mm-ss-FFF} {Path.GetFileName(file)}"), _logger);

        FileSystemExtensions.CreateDirectory(ActivePanelFolder, _logger);

        FileSystemExtensions.DeleteFile(Path.Combine(ActivePanelFolder, "parameter_sync.json"), _logger);
        FileSystemExtensions.CopyFile(file, Path.Combine(ActivePanelFolder, "parameter_sync.json"), _logger);
        _localStorage.SyncParameters(Path.Combine(ActivePanelFolder, "parameter_sync.json"), _logger);
    }

    /// <summary>
    /// Same bracketing and teardown as the error and full paths, but only the presets are replaced.
    /// The panel files and the panel storage entries stay as they are.
    /// </summary>
    void ProcessDeploymentPresets(string file, bool sideload)
    {
        _logger.Debug()?.Invoke($"file = {file} sideload = {sideload}");

        DeploymentBegin?.Invoke();

        ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Deployment, Foundation.LocalDeviceHostDefinitions.ResetPhase.Started);

        _localStorage.SetConfigurationDeviceState("Processing");

        UninitializeServices();
        UninitializeDevice();

        ProcessDeploymentPresetsCore(file);

        if (!sideload)
        {
            FileSystemExtensions.DeleteFile(file, _logger);
        }

        InitializeDevice();
        InitializeServices();

        _localStorage.SetConfigurationDeviceState(IsPanelAvailable() ? "Running" : "Idle");

        if (sideload)
        {
            Services?.GetService<LocalEventLog>()?.LogPresetsDeploymentSideloaded();
        }
        else
        {
            Services?.GetService<LocalEventLog>()?.LogPresetsDeployment();
        }

        ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Deployment, Foundation.LocalDeviceHostDefinitions.ResetPhase.Complete);
        DeploymentEnd?.Invoke();
    }

    /// <summary>
    /// The incoming file is always stored as Presets.json. A preset-set command passes a randomly
    /// named file, and this rename makes it the name UpdateInternalsPresets and
    /// ExtractFullDeploymentArchive use.
    /// </summary>
    void ProcessDeploymentPresetsCore(string file)
    {
        _logger.Debug()?.Invoke($"file = {file}");

        FileSystemExtensions.CopyFile(file,
            Path.Combine(Directory.GetCurrentDirectory(), "Logs", $"{DateTime.Now:yyyy-MM-dd-HH-mm-ss-FFF} {Path.GetFileName(file)}"), _logger);

        FileSystemExtensions.CreateDirectory(ActivePanelFolder, _logger);

        FileSystemExtensions.DeleteFile(Path.Combine(ActivePanelFolder, "Presets.json"), _logger);
        FileSystemExtensions.CopyFile(file, Path.Combine(ActivePanelFolder, "Presets.json"), _logger);

        // With isPanel false, only the presets entries are rebuilt, and the panel name, project
        // and active page stay as they are. The version, fingerprint and descriptor are still
        // refreshed.
        UpdateInternals(false, true);

        DeploymentError = null;
    }

    /// <summary>
    /// The full archive path. The success result only changes which event log entry is written; the
    /// rebuild, the state update and the Complete and End events happen either way. Of the
    /// deployment paths, only this one raises ReloadFrontEnd, because the panel shown by the front
    /// end may have changed.
    /// </summary>
    void ProcessDeploymentFull(string file, bool sideload)
    {
        _logger.Debug()?.Invoke($"file = {file} sideload = {sideload}");

        DeploymentBegin?.Invoke();

        ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Deployment, Foundation.LocalDeviceHostDefinitions.ResetPhase.Started);

        _localStorage.SetConfigurationDeviceState("Processing");

        UninitializeServices();
        UninitializeDevice();

        var success = ProcessDeploymentFullCore(file);

        if (!sideload)
        {
            FileSystemExtensions.DeleteFile(file, _logger);
        }

        InitializeDevice();
        InitializeServices();

        _localStorage.SetConfigurationDeviceState(IsPanelAvailable() ? "Running" : "Idle");

        if (success)
        {
            if (sideload)
            {
                Services?.GetService<LocalEventLog>()?.LogFullDeploymentSideloaded(GetPanelName(), GetPanelProject());
            }
            else
            {
                Services?.GetService<LocalEventLog>()?.LogFullDeployment(GetPanelName(), GetPanelProject());
            }
        }
        else
        {
            _logger.Debug()?.Invoke($"error processing deployment file = {file}");

            if (sideload)
            {
                Services?.GetService<LocalEventLog>()?.LogDeploymentError("Error processing deployment file");
            }
            else
            {
                Services?.GetService<LocalEventLog>()?.LogDeploymentError("Error processing deployment file");
            }
        }

        ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Deployment, Foundation.LocalDeviceHostDefinitions.ResetPhase.Complete);
        DeploymentEnd?.Invoke();

        ReloadFrontEnd?.Invoke();
    }

    /// <summary>
    /// UpdateInternals runs even after a failed extraction, so storage reflects whatever the active
    /// folder now holds. After a failure that folder has been deleted, so storage records no panel.
    /// </summary>
    bool ProcessDeploymentFullCore(string file)
    {
        _logger.Debug()?.Invoke($"file = {file}");

        var success = ExtractFullDeploymentArchive(file);
        UpdateInternals(true, true);

        if (!success)
        {
            DeploymentError = "Error processing deployment file";
            return success;
        }

        DeploymentError = null;

        // Applies the archive's parameter values only after a successful extraction. The file is
        // optional in the archive, so it may not exist at this path.
        _localStorage.SyncParameters(Path.Combine(ActivePanelFolder, "parameter_sync.json"), _logger);

        return success;
    }

    /// <summary>
    /// Replaces the active panel with the contents of a zip archive, staging through the temporary
    /// folder. CPVData.json and ParameterDescriptor.json are required. ActionGroups.json,
    /// Presets.json and parameter_sync.json are copied when present. Any other entry stays in the
    /// staging folder and is deleted with it. Returns true on success. On any exception the active
    /// folder is removed, so a partial panel is never left behind.
    /// </summary>
    bool ExtractFullDeploymentArchive(string file)
    {
        void HandleFile(DateTime timestamp, string fileName)
        {
            _logger.Debug()?.Invoke($"{fileName} = {new FileInfo(Path.Combine(TemporaryPanelFolder, fileName)).Length}");
            // File.Copy without overwrite works here because the active folder has just been
            // created empty.
            File.Copy(Path.Combine(TemporaryPanelFolder, fileName), Path.Combine(ActivePanelFolder, fileName));
        };

        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("path = " + file);

            try
            {
                var timestamp = DateTime.Now;

                _logger.Debug()?.Invoke("step 1 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));

                // Both folders are cleared first, so a leftover staging folder from an interrupted
                // run cannot mix old files into this extraction.
                FileSystemExtensions.DeleteDirectory(ActivePanelFolder, _logger);
                FileSystemExtensions.DeleteDirectory(TemporaryPanelFolder, _logger);

                _logger.Debug()?.Invoke("step 2 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));

                Directory.CreateDirectory(TemporaryPanelFolder);
                _logger.Debug()?.Invoke("step 3 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));

                // The archive is archived into Logs before extraction. If that copy throws, the
                // exception is handled like any other extraction failure.
                File.Copy(file, Path.Combine(Directory.GetCurrentDirectory(), "Logs", $"{timestamp:yyyy-MM-dd-HH-mm-ss-FFF} {Path.GetFileName(file)}"));
                // ExtractToDirectory throws if an entry would overwrite an existing file. The
                // staging folder was just created empty, so only duplicate entries inside the
                // archive itself can collide.
                ZipFile.ExtractToDirectory(file, TemporaryPanelFolder);

                Directory.CreateDirectory(ActivePanelFolder);
                _logger.Debug()?.Invoke("step 4 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));

                if (File.Exists(Path.Combine(TemporaryPanelFolder, "CPVData.json")))
                {
                    HandleFile(timestamp, "CPVData.json");
                }
                else
                {
                    // This message reaches only the error log through the catch below. The caller
                    // sees a false result and reports a generic deployment error.
                    throw new Exception("Deployment archive must contain the CPVData.json");
                }

                if (File.Exists(Path.Combine(TemporaryPanelFolder, "ParameterDescriptor.json")))
                {
                    HandleFile(timestamp, "ParameterDescriptor.json");
                }
                else
                {
                    throw new Exception("Deployment archive must contain the ParameterDescriptor.json");
                }

                if (File.Exists(Path.Combine(TemporaryPanelFolder, "ActionGroups.json")))
                {
                    HandleFile(timestamp, "ActionGroups.json");
                }

                if (File.Exists(Path.Combine(TemporaryPanelFolder, "Presets.json")))
                {
                    HandleFile(timestamp, "Presets.json");
                }

                if (File.Exists(Path.Combine(TemporaryPanelFolder, "parameter_sync.json")))
                {
                    HandleFile(timestamp, "parameter_sync.json");
                }

                _logger.Debug()?.Invoke("step 5 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));

                return true;
            }
            catch (Exception e)
            {
                _logger.Error()?.Invoke($"exception = {e.Message} stack = {e.StackTrace}");
                _logger.Error()?.Invoke("exception 1 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));

                // Removes the active folder, which may be partly filled, so IsPanelAvailable
                // reports no panel after a failed deployment.
                FileSystemExtensions.DeleteDirectory(ActivePanelFolder, _logger);

                _logger.Error()?.Invoke("exception 2 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));

                return false;
            }
            finally
            {
                _logger.Debug()?.Invoke("finally 1 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));

                // Runs on success and failure alike, so the staging folder never outlives this
                // call.
                FileSystemExtensions.DeleteDirectory(TemporaryPanelFolder, _logger);

                _logger.Debug()?.Invoke("finally 2 : active panel folder = " + Directory.Exists(ActivePanelFolder) + " " +
                    "temporary panel folder = " + Directory.Exists(TemporaryPanelFolder));
            }
        }
    }

    /// <summary>
    /// Brings storage in line with the files in the active panel folder. The fingerprint and last
    /// deployed timestamp are cleared, a new random version is written so clients can tell the
    /// content changed, and the descriptor file is regenerated from the updated storage.
    /// </summary>
    void UpdateInternals(bool isPanel, bool isPresets)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            if (isPanel) UpdateInternalsPanel();
            if (isPresets) UpdateInternalsPresets();

            _localStorage.SetConfigurationDeviceFingerprint(string.Empty);
            _localStorage.SetConfigurationDeviceLastDeployedTimestamp(string.Empty);
            _localStorage.SetVersion(Guid.NewGuid().ToString());
            _localStorage.CreateDescriptorFromStorage(FileDescriptor, _logger);
        }
    }

    /// <summary>
    /// Chooses between the panel and no-panel updates based on whether CPVData.json exists.
    /// </summary>
    void UpdateInternalsPanel()
    {
        // Copies panel information from the deployed files into storage. The active page
        // definition comes from ParameterDescriptor.json. It is stored when it converts to a
        // definition, removed when the conversion returns null, and left unchanged when the
        // descriptor has no object at that path. The panel and project names come from
        // CPVData.json and default to empty.
        void HavePanel()
        {
            _logger.Debug()?.Invoke("");

            var descriptorCache = new Foundation.ParameterInformationCache(_logger);
            descriptorCache.InitializeData(Path.Combine(ActivePanelFolder, "ParameterDescriptor.json"));
            var information = descriptorCache.GetParameterInformation("$", StoragePathControlPanelActivePage);
            if (information.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var active = ControlApiExtensions.DefinitionControlApiToHControl(information);
                if (active != null)
                {
                    _localStorage.SetJson(StoragePathControlPanel, StoragePropertyActivePage, active);
                }
                else
                {
                    _localStorage.Remove(StoragePathControlPanel, StoragePropertyActivePage);
                }
            }

            var panelData = JsonExtensions.LoadElementFromFile(Path.Combine(ActivePanelFolder, "CPVData.json"), _logger);

            var panelName = panelData.GetOptionalPropertyString("panelName") ?? string.Empty;
            _localStorage.SetString(StoragePathControlPanelPanelName, panelName);

            var projectName = panelData.GetOptionalPropertyString("projectName") ?? string.Empty;
            _localStorage.SetString(StoragePathControlPanelProjectName, projectName);

            // The bindings are extracted using the descriptor cache and written to
            // panel_bindings.json. InitializeServicesData later passes that file to
            // SubscribeParametersNotifyActivePage.
            var bindings = panelData.ExtractBindings(descriptorCache, _logger);

            FileSystemExtensions.DeleteFile(Path.Combine(ActivePanelFolder, "panel_bindings.json"), _logger);
            JsonExtensions.SaveToFile(Path.Combine(ActivePanelFolder, "panel_bindings.json"), bindings, _logger);

            // For example, a panel named "Lobby" sets the title to the base name followed by " -
            // Lobby". An empty name leaves only the base name.
            DisplayName = String.IsNullOrEmpty(panelName) ? "FENVINIX Control" : "FENVINIX Control - " + panelName;
        }

        // Clears the panel entries so storage no longer names a panel that is gone, and restores
        // the base title.
        void NoPanel()
        {
            _logger.Debug()?.Invoke("");

            _localStorage.SetString(StoragePathControlPanelPanelName, string.Empty);
            _localStorage.SetString(StoragePathControlPanelProjectName, string.Empty);
            _localStorage.Remove(StoragePathControlPanel, StoragePropertyActivePage);

            DisplayName = @"FENVINIX Control";
        }

        _logger.Debug()?.Invoke("");

        if (File.Exists(Path.Combine(ActivePanelFolder, "CPVData.json")))
        {
            HavePanel();
        }
        else
        {
            NoPanel();
        }
    }

    void UpdateInternalsPresets()
    {
        // Builds the auxiliary presets tree from Presets.json, then derives the public /Presets
        // tree from that auxiliary tree. These are the two storage paths that PresetCache receives
        // in InitializeServicesData.
        void HavePresets()
        {
            _logger.Debug()?.Invoke("");

            var presetAuxiliary = StorageExtensions.CreateAuxiliaryPresetsStorage(Path.Combine(ActivePanelFolder, "Presets.json"));
            _localStorage.SetJson("/Auxiliary", "Presets", presetAuxiliary);

            var presets = StorageExtensions.CreatePresetsStorage(presetAuxiliary);
            _localStorage.SetJson("/", "Presets", presets);
        }

        // With no presets file, the auxiliary tree is removed and /Presets is set to an empty root
        // node, not deleted, so the path still exists.
        void NoPresets()
        {
            _logger.Debug()?.Invoke("");

            _localStorage.Remove("/Auxiliary", "Presets");
            _localStorage.SetJson("/", "Presets", StorageExtensions.CreatePresetsRootNode());
        }

        _logger.Debug()?.Invoke("");

        if (File.Exists(Path.Combine(ActivePanelFolder, "Presets.json")))
        {
            HavePresets();
        }
        else
        {
            NoPresets();
        }
    }

    // ILocalDeviceHostSupport ******
    public ILocalDevice Device => _localDevice;

    LocalDeviceHostDefinitions.LifecycleState _deviceLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitialized;
    /// <summary>
    /// The device layer's state. The setter raises DeviceLifecycleStateChanged only on a real
    /// change.
    /// </summary>
    public LocalDeviceHostDefinitions.LifecycleState DeviceLifecycleState
    {
        get => _deviceLifecycleState;
        private set
        {
            if (value == _deviceLifecycleState) return;
            _deviceLifecycleState = value;
            DeviceLifecycleStateChanged?.Invoke(_deviceLifecycleState);
        }
    }
    public event Action<LocalDeviceHostDefinitions.LifecycleState> DeviceLifecycleStateChanged;

    /// <summary>
    /// Set to Starting and then Running or FailedToStart by StartDeviceIo. DriverIoContinue later
    /// sets Stopped or StoppedUnexpectedly. The setter raises its event only when the value
    /// changes.
    /// </summary>
    public LocalDeviceHostDefinitions.DeviceIoState DeviceIoState
    {
        get => _deviceIoState;
        private set
        {
            if (value == _deviceIoState) return;
            _deviceIoState = value;
            DeviceIoStateChanged?.Invoke(_deviceIoState);
        }
    }
    public event Action<LocalDeviceHostDefinitions.DeviceIoState> DeviceIoStateChanged;

    /// <summary>
    /// Creates the device over the current storage and registers all callback groups. The checks
    /// throw InvalidOperationException unless storage is up and no device exists. Failures are
    /// rethrown after setting FailedToInitialize, so a reset or deployment stops at this step.
    /// Device I/O is not started here; that is StartDeviceIo's job.
    /// </summary>
    public void InitializeDevice()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            if (StorageLifecycleState != LocalDeviceHostDefinitions.LifecycleState.Initialized)
            {
                throw new InvalidOperationException();
            }
            if (_localStorage == null)
            {
                throw new InvalidOperationException();
            }
            if (DeviceLifecycleState == LocalDeviceHostDefinitions.LifecycleState.Initialized)
            {
                throw new InvalidOperationException();
            }
            if (_localDevice != null)
            {
                throw new InvalidOperationException();
            }

            try
            {
                DeviceLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Initializing;

                _localDevice = new LocalDevice(_loggerFactory);
                _localDevice.Initialize(_localStorage);
                // Whether raw driver traffic is dumped comes from the host logging settings and is
                // read again each time the device is rebuilt.
                _localDevice.Driver.DumpTraffic = _hostServices.GetLogging().IsDumpTraffic();

                // Each Initialize* call assigns delegates on the new device or its discovery and
                // file transfer services. The matching Uninitialize* calls in UninitializeDevice
                // clear them.
                InitializeSecurity();
                InitializeExecute();
                InitializeReboot();
                InitializeIdentify();
                InitializeSetIp();

                InitializeDeployment();

                DeviceLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Initialized;
            }
            catch (Exception e)
            {
                DeviceLifecycleState = LocalDeviceHostDefinitions.LifecycleState.FailedToInitialize;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");
                throw;
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    /// <summary>
    /// Does no precondition checks. Each Uninitialize* helper returns early when the device is
    /// null, so this also runs after a failed InitializeDevice. The callbacks are detached before
    /// the device itself is uninitialized.
    /// </summary>
    public void UninitializeDevice()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            try
            {
                DeviceLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitializing;

                UninitializeSecurity();
                UninitializeExecute();
                UninitializeReboot();
                UninitializeIdentify();
                UninitializeSetIp();

                UninitializeDeployment();

                _localDevice?.Uninitialize();
                _localDevice = null;

                DeviceLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitialized;
            }
            catch (Exception e)
            {
                DeviceLifecycleState = LocalDeviceHostDefinitions.LifecycleState.FailedToUninitialize;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");
                throw;
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    /// <summary>
    /// Stores non-redundant mode, clears both redundant interface settings and saves the
    /// application configuration immediately. Listeners are chosen in StartDeviceIo, so the change
    /// is used at the next start.
    /// </summary>
    public void SetNetworkModeNonRedundant()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            ConfigurationManager.SetPersistent(ConfigurationExtensions.PathNetworkMode, System.Text.Json.Nodes.JsonValue.Create(ConfigurationExtensions.NetworkModeNonRedundant));
            ConfigurationManager.SetPersistent(ConfigurationExtensions.PathNetworkRedundantPrimary, null);
            ConfigurationManager.SetPersistent(ConfigurationExtensions.PathNetworkRedundantSecondary, null);
            ConfigurationManager.Save(ConfigurationExtensions.FileConfigApplication);
        }
    }

    /// <summary>
    /// Stores redundant mode with the two given values, which StartDeviceIo later passes to
    /// AddListenersRedundant, and saves immediately.
    /// </summary>
    public void SetNetworkModeRedundant(string primary, string secondary)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            ConfigurationManager.SetPersistent(ConfigurationExtensions.PathNetworkMode, System.Text.Json.Nodes.JsonValue.Create(ConfigurationExtensions.NetworkModeRedundant));
            ConfigurationManager.SetPersistent(ConfigurationExtensions.PathNetworkRedundantPrimary, System.Text.Json.Nodes.JsonValue.Create(primary));
            ConfigurationManager.SetPersistent(ConfigurationExtensions.PathNetworkRedundantSecondary, System.Text.Json.Nodes.JsonValue.Create(secondary));
            ConfigurationManager.Save(ConfigurationExtensions.FileConfigApplication);
        }
    }

    /// <summary>
    /// Starts network I/O on an initialized device. Missing storage or device throws. A call while
    /// I/O is Starting or Running returns without doing anything, so repeated calls are harmless.
    /// Other failures are caught, recorded as FailedToStart with an empty device state, and not
    /// rethrown.
    /// </summary>
    public void StartDeviceIo()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            if (StorageLifecycleState != LocalDeviceHostDefinitions.LifecycleState.Initialized)
            {
                throw new InvalidOperationException();
            }
            if (_localStorage == null)
            {
                throw new InvalidOperationException();
            }
            if (DeviceLifecycleState != LocalDeviceHostDefinitions.LifecycleState.Initialized)
            {
                throw new InvalidOperationException();
            }
            if (_localDevice == null || _localDevice.Driver == null || _localDevice.DiscoveryService == null)
            {
                throw new InvalidOperationException();
            }

            if (DeviceIoState == LocalDeviceHostDefinitions.DeviceIoState.Starting ||
                DeviceIoState == LocalDeviceHostDefinitions.DeviceIoState.Running)
            {
                return;
            }

            try
            {
                DeviceIoState = LocalDeviceHostDefinitions.DeviceIoState.Starting;

                // The transport is configured before listeners are added: no TLS, controller mode,
                // and the lock step timeout from configuration.
                _localDevice.Driver.TlsLevel = DeviceDefinitions.TlsLevel.None;
                _localDevice.DiscoveryService.Mode = DeviceDefinitions.Mode.Controller;
                _localDevice.DiscoveryService.LockStepTimeout = ConfigurationManager.LockStepTimeout;

                // The MAC is used for the host name entry and the interface list for listener
                // selection and the reported interfaces.
                var (mac, interfaces) = _localDevice.Driver.ListInterfaces();

                // The network mode saved by SetNetworkModeNonRedundant or SetNetworkModeRedundant
                // decides how listeners are created.
                if (ConfigurationManager.IsNetworkModeNonRedundant)
                {
                    _localDevice.AddListenersNonRedundant(_logger);
                }
                else
                {
                    _localDevice.AddListenersRedundant(ConfigurationManager.RedundantPrimary,
                        ConfigurationManager.RedundantSecondary,
                        interfaces,
                        _logger);
                }

                var (hostNameDefinitionUpdated, hostNameValueUpdated) = _localStorage.UpdateConfigurationNetworkHostName(mac, _logger);

                var hosts = interfaces.Where(elemI => !String.IsNullOrEmpty(elemI.Ip4) && !String.Equals(elemI.Ip4, "127.0.0.1") && _localDevice.Driver.Listeners.Any(elemL => String.Equals(elemL.Address.ToString(), elemI.Ip4))).ToArray();
                var (interfacesDefinitionUpdated, interfacesValueUpdated) = _localStorage.UpdateConfigurationNetworkInterfaces(hosts, _logger);

                _logger.Debug()?.Invoke($"hostNameDefinitionUpdated = {hostNameDefinitionUpdated} hostNameValueUpdated = {hostNameValueUpdated} interfacesDefinitionUpdated = {interfacesDefinitionUpdated} interfacesValueUpdated = {interfacesValueUpdated}");

                // Only a change to a definition, not just to a value, bumps the version and
                // regenerates the descriptor file, because the descriptor is derived from the
                // storage definitions.
                if (hostNameDefinitionUpdated || interfacesDefinitionUpdated)
                {
                    _localStorage.SetVersion(Guid.NewGuid().ToString());
                    UpdateDescriptorFile(_logger);
                }

                _localStorage.SetConfigurationDeviceState(IsPanelAvailable() ? "Running" : "Idle");

                // The continuation is assigned before StartIo, so DriverIoContinue is registered
                // before the driver begins.
                _localDevice.DriverIoContinue = DriverIoContinue;
                _localDevice.StartIo();

                DeviceIoState = LocalDeviceHostDefinitions.DeviceIoState.Running;

                Services?.GetService<LocalEventLog>()?.LogDiscoveryStarted();
            }
            catch (Exception e)
            {
                // Clearing the device state on failure keeps storage from advertising Running or
                // Idle while I/O never started.
                _localStorage.SetConfigurationDeviceState(string.Empty);

                DeviceIoState = LocalDeviceHostDefinitions.DeviceIoState.FailedToStart;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    /// <summary>
    /// Called with the finished driver task. A successful completion counts as a normal stop. A
    /// faulted or cancelled task counts as unexpected and is also sent to Sentry. It runs without
    /// _syncLock, and storage may already be torn down by then, hence the null-conditional call.
    /// </summary>
    void DriverIoContinue(Task driverIo)
    {
        _logger.Debug()?.Invoke($"begin >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

        _logger.Debug()?.Invoke($"IsCompleted = {driverIo.IsCompleted} IsCompletedSuccessfully = {driverIo.IsCompletedSuccessfully} IsCanceled = {driverIo.IsCanceled} IsFaulted = {driverIo.IsFaulted} Exception = {driverIo.Exception}");

        _localStorage?.SetConfigurationDeviceState(string.Empty);

        if (driverIo.IsCompletedSuccessfully)
        {
            DeviceIoState = LocalDeviceHostDefinitions.DeviceIoState.Stopped;
            Services?.GetService<LocalEventLog>()?.LogDiscoveryStopped();
        }
        else
        {
            DeviceIoState = LocalDeviceHostDefinitions.DeviceIoState.StoppedUnexpectedly;
            Services?.GetService<LocalEventLog>()?.LogDiscoveryStoppedUnexpectedly();
            SentrySdk.CaptureMessage($"IsCompleted = {driverIo.IsCompleted} IsCompletedSuccessfully = {driverIo.IsCompletedSuccessfully} IsCanceled = {driverIo.IsCanceled} IsFaulted = {driverIo.IsFaulted} Exception = {driverIo.Exception}");
        }

        _logger.Debug()?.Invoke($"end >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
    }

    // Reset / Execute Support *****
    void InitializeExecute()
    {
        _logger.Debug()?.Invoke("");

        // Execute routes local commands through this same delegate, so local and remote commands
        // share one path while the device is initialized.
        _localDevice.ExecuteCommandCallback = ExecuteCommandCallback;
    }

    void UninitializeExecute()
    {
        _logger.Debug()?.Invoke("");
        if (_localDevice == null) return;

        _localDevice.ExecuteCommandCallback = null;
    }

    /// <summary>
    /// Parses a raw command string into path, Base64 command and JSON arguments. An invalid string
    /// is only logged. When the device or its callback is null, nothing runs and no error is
    /// reported.
    /// </summary>
    public void Execute(string commandRaw)
    {
        _logger.Debug()?.Invoke($"commandRaw = {commandRaw}");

        if (!ExecuteExtensions.IsValidRawCommand(commandRaw, out var commandPath, out var commandBase64, out var commandJson))
        {
            _logger.Debug()?.Invoke($"Error processing command = \"{commandRaw}\"");
            return;
        }

        _localDevice?.ExecuteCommandCallback?.Invoke(new CommandInfo()
        {
            Path = commandPath,
            Command = commandBase64,
            Arguments = commandJson
        });
    }

    (bool Success, string Error) ExecuteCommandCallback(CommandInfo command)
    {
        // Dispatches a command by path. Reset commands go to Reset, preset commands to get, set,
        // recall or update, and an MD5 checksum of a storage subtree is served at path "/".
        // Everything else, including a preset path with an unrecognised command, falls through to
        // the final "not supported" result.
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"command = {command}");

            if (String.IsNullOrEmpty(command.Path) || String.IsNullOrEmpty(command.Command))
            {
                return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} is not supported");
            }

            // The path match is a case-insensitive substring test, so any path containing
            // configuration/commands is treated as a reset request.
            if (command.Path.Contains("configuration/commands", StringComparison.OrdinalIgnoreCase))
            {
                if (!ExecuteExtensions.IsValidResetCommand(command.Command, command.Arguments, out var level))
                {
                    return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} is not supported");
                }

                // A null level is allowed through; Reset turns it into a factory reset. Any level
                // outside Device, Logs, Panel and Factory, such as Deployment, is refused as not
                // executable now.
                if (level.HasValue &&
                level != Foundation.LocalDeviceHostDefinitions.ResetLevel.Device &&
                level != Foundation.LocalDeviceHostDefinitions.ResetLevel.Logs &&
                level != Foundation.LocalDeviceHostDefinitions.ResetLevel.Panel &&
                level != Foundation.LocalDeviceHostDefinitions.ResetLevel.Factory)
                {
                    return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} cannot be executed at this moment");
                }

                // The reset runs on a thread-pool continuation and takes _syncLock inside Reset.
                // The false argument makes it log as initiated remotely.
                Task.Delay(50).ContinueWith(_ => Reset(level, false)); // ensure acknowledge to requestor

                return (true, "Success");
            }
            if (command.Path.Contains("presets", StringComparison.OrdinalIgnoreCase))
            {
                if (ExecuteExtensions.IsValidPresetGetCommand(command.Command, command.Arguments))
                {
                    if (_localStorage == null)
                    {
                        return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} cannot be executed at this moment");
                    }

                    // The reply carries the synchronization JSON as Base64 of its UTF-8 text. For
                    // example, the text "{}" would become "e30=". A null synchronization means
                    // there are no presets to report.
                    var synchronization = _localStorage.GetPresetsSynchronization();
                    if (synchronization == null)
                    {
                        return (false, $"No presets");
                    }

                    var synchronizationRaw = synchronization.ToJsonString();
                    var synchronizationRawEncode = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(synchronizationRaw));

                    return (true, synchronizationRawEncode);
                }
                else if (ExecuteExtensions.IsValidPresetSetCommand(command.Command, command.Arguments, out var synchronization))
                {
                    // The new presets are written to a random .json file in the current directory
                    // and then applied 50 ms later under the lock as a non-sideloaded presets
                    // deployment, which deletes the file once it is processed.
                    var file = Path.ChangeExtension(Path.GetRandomFileName(), ".json");
                    if (!JsonExtensions.SaveToFile(file, synchronization, _logger))
                    {
                        return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} cannot be executed at this moment");
                    }
                    Task.Delay(50).ContinueWith(_ => { lock (_syncLock) { ProcessDeploymentPresets(file, false); } });

                    return (true, "Success");
                }
                else if (ExecuteExtensions.IsValidPresetRecallCommand(command.Command, command.Arguments, out var collection, out var set, out var preset))
                {
                    // Recall and update both go through PresetCache. It is null while services are
                    // down, for example during a reset, and the command is then refused.
                    var cache = Services?.GetService<PresetCache>();
                    if (cache == null)
                    {
                        return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} cannot be executed at this moment");
                    }

                    var result = cache.ExecuteRecall(collection, set, preset);
                    return ExecuteExtensions.PresetExecuteResultToExecuteResult("recall", collection, set, preset, result);
                }
                else if (ExecuteExtensions.IsValidPresetUpdateCommand(command.Command, command.Arguments, out collection, out set, out preset))
                {
                    var cache = Services?.GetService<PresetCache>();
                    if (cache == null)
                    {
                        return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} cannot be executed at this moment");
                    }

                    var result = cache.ExecuteUpdate(collection, set, preset);
                    return ExecuteExtensions.PresetExecuteResultToExecuteResult("update", collection, set, preset, result);
                }
            }
            else if (String.Equals(command.Path, "/", StringComparison.OrdinalIgnoreCase) &&
                ExecuteExtensions.IsValidChecksumCommand(command.Command, command.Arguments, out var path, out var algorithm))
            {
                // Only MD5 is accepted, compared ignoring case. Any other algorithm, or a path
                // that is not a JSON object in storage, is reported as not supported.
                if (!String.Equals(algorithm, "md5", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} is not supported");
                }

                var node = _localStorage.GetJson(path);
                if (node == null || node.GetValueKind() != System.Text.Json.JsonValueKind.Object)
                {
                    return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} is not supported");
                }

                return StorageExtensions.CalculateChecksum((System.Text.Json.Nodes.JsonObject)node);
            }

            return (false, $"Command = {command.Command} at path = {command.Path} with argument = {command.Arguments?.ToJsonString()} is not supported");
        }
    }

    // Identify *****
    void InitializeIdentify()
    {
        _logger.Debug()?.Invoke("");

        // Registers all four locate and identify callbacks on the discovery service.
        // UninitializeIdentify clears the same four.
        _localDevice.DiscoveryService.LocateReplyCallback = LocateReplyCallback;
        _localDevice.DiscoveryService.LocateRequestCallback = LocateRequestCallback;
        _localDevice.DiscoveryService.IdentifyReplyCallback = IdentifyReplyCallback;
        _localDevice.DiscoveryService.IdentifyRequestCallback = IdentifyRequestCallback;
    }

    void UninitializeIdentify()
    {
        _logger.Debug()?.Invoke("");
        if (_localDevice == null) return;

        _localDevice.DiscoveryService.LocateReplyCallback = null;
        _localDevice.DiscoveryService.LocateRequestCallback = null;
        _localDevice.DiscoveryService.IdentifyReplyCallback = null;
        _localDevice.DiscoveryService.IdentifyRequestCallback = null;
    }

    /// <summary>
    /// Sends one identify request from each listener address and port, carrying the device GUID and
    /// name read from storage and a timeout string of "500". It returns without sending anything
    /// when storage, the device or its listeners are absent.
    /// </summary>
    public void Identify()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            if (_localStorage == null || _localDevice == null)
            {
                return;
            }

            var addresses = _localDevice.Driver?.Listeners;
            if (addresses == null)
            {
                return;
            }

            foreach (var elem in addresses)
            {
                var info = new LocateIdentifyInfo()
                {
                    Id = _localStorage.GetConfigurationDeviceGuid(),
                    Name = _localStorage.GetConfigurationDeviceName(),
                    Timeout = @"500",
                    Ip = elem.Address.ToString(),
                    Port = (ushort)elem.Port,
                    Mac = string.Empty,
                    IsReply = false
                };

                _localDevice.DiscoveryService.SendIdentifyRequest(info);
            }
        }
    }

    /// <summary>
    /// Locate and identify replies are logged and answered with true. Incoming locate and identify
    /// requests are logged and answered with false. What the discovery service does with the result
    /// is decided there.
    /// </summary>
    bool LocateReplyCallback(LocateIdentifyInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    bool LocateRequestCallback(LocateIdentifyInfo info)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"Info = {info}");
            return false;
        }
    }

    bool IdentifyReplyCallback(LocateIdentifyInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    bool IdentifyRequestCallback(LocateIdentifyInfo info)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"Info = {info}");
            return false;
        }
    }

    // Reboot ****
    void InitializeReboot()
    {
        _logger.Debug()?.Invoke("");

        // Registers the two reboot callbacks on the discovery service, and UninitializeReboot
        // clears them.
        _localDevice.DiscoveryService.RebootReplyCallback = RebootReplyCallback;
        _localDevice.DiscoveryService.RebootRequestCallback = RebootRequestCallback;
    }

    void UninitializeReboot()
    {
        _logger.Debug()?.Invoke("");
        if (_localDevice == null) return;

        _localDevice.DiscoveryService.RebootReplyCallback = null;
        _localDevice.DiscoveryService.RebootRequestCallback = null;
    }

    bool RebootReplyCallback(RebootInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    /// <summary>
    /// Marks storage as Rebooting, logs the request, and schedules a device-level reset 50 ms later
    /// on the thread pool. The callback returns true before the device it belongs to is torn down.
    /// </summary>
    bool RebootRequestCallback(RebootInfo info)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"Info = {info}");

            _localStorage.SetConfigurationDeviceState("Rebooting");

            Services?.GetService<LocalEventLog>()?.LogRebootRequestReceived();

            Task.Delay(50).ContinueWith(_ => { HandleResetLevelDevice(); });
            return true;
        }
    }

    // Reset *****
    public event Action<Foundation.LocalDeviceHostDefinitions.ResetLevel, Foundation.LocalDeviceHostDefinitions.ResetPhase> ResetChanged;

    /// <summary>
    /// Runs one reset level and then writes the event log entry through the freshly rebuilt
    /// services. A null level becomes Factory. initiatedLocally true logs a local reset, false logs
    /// a remote one, and null writes no entry. For example, Reset(null, null) does a factory reset
    /// without logging it. A level with no case here, such as Deployment, does nothing.
    /// </summary>
    public void Reset(Foundation.LocalDeviceHostDefinitions.ResetLevel? level, bool? initiatedLocally = null)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"level = {level} state = {LifecycleState} local device state = {DeviceLifecycleState} local storage state = {StorageLifecycleState}");

            level ??= Foundation.LocalDeviceHostDefinitions.ResetLevel.Factory;

            switch (level)
            {
                case Foundation.LocalDeviceHostDefinitions.ResetLevel.Logs:
                    HandleResetLevelRemoveLogs();
                    if (initiatedLocally.GetValueOrDefault())
                    {
                        Services?.GetService<LocalEventLog>()?.LogLogsRemovedInitiatedLocally();
                    }
                    else if (initiatedLocally == false)
                    {
                        Services?.GetService<LocalEventLog>()?.LogLogsRemovedInitiatedRemotely();
                    }
                    break;
                case Foundation.LocalDeviceHostDefinitions.ResetLevel.Device:
                    HandleResetLevelDevice();
                    if (initiatedLocally.GetValueOrDefault())
                    {
                        Services?.GetService<LocalEventLog>()?.LogHControlRestartedInitiatedLocally();
                    }
                    else if (initiatedLocally == false)
                    {
                        Services?.GetService<LocalEventLog>()?.LogHControlRestartedInitiatedRemotely();
                    }
                    break;
                case Foundation.LocalDeviceHostDefinitions.ResetLevel.Panel:
                    HandleResetLevelRemovePanel();
                    if (initiatedLocally.GetValueOrDefault())
                    {
                        Services?.GetService<LocalEventLog>()?.LogPanelRemovedInitiatedLocally();
                    }
                    else if (initiatedLocally == false)
                    {
                        Services?.GetService<LocalEventLog>()?.LogPanelRemovedInitiatedRemotely();
                    }
                    break;
                case Foundation.LocalDeviceHostDefinitions.ResetLevel.Factory:
                    HandleResetLevelFactoryReset();
                    if (initiatedLocally.GetValueOrDefault())
                    {
                        Services?.GetService<LocalEventLog>()?.LogFactoryResetInitiatedLocally();
                    }
                    else if (initiatedLocally == false)
                    {
                        Services?.GetService<LocalEventLog>()?.LogFactoryResetInitiatedRemotely();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Deletes logs and support bundles without touching storage, device or services, so only the
    /// Started and Complete events bracket it.
    /// </summary>
    void HandleResetLevelRemoveLogs()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Logs, Foundation.LocalDeviceHostDefinitions.ResetPhase.Started);

            FileSystemExtensions.RemoveLogs(null, _logger);
            FileSystemExtensions.RemoveSupportBundles(null, _logger);

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Logs, Foundation.LocalDeviceHostDefinitions.ResetPhase.Complete);
        }
    }

    /// <summary>
    /// Rebuilds storage, device and services from the files on disk, reinitializing logging in
    /// between so changed log settings are picked up. The Control API server and its connections
    /// are left running. The front end reload goes through Task.Run, so handlers run on the thread
    /// pool rather than inside this locked call.
    /// </summary>
    void HandleResetLevelDevice()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("Start");

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Device, Foundation.LocalDeviceHostDefinitions.ResetPhase.Started);

            _localStorage.SetConfigurationDeviceState("Rebooting");

            UninitializeServices();
            UninitializeDevice();
            UninitializeStorage();

            InitializeLogging();

            InitializeStorage();
            InitializeDevice();
            InitializeServices();

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Device, Foundation.LocalDeviceHostDefinitions.ResetPhase.Complete);

            _logger.Debug()?.Invoke("Finish");

            Task.Run(() => { ReloadFrontEnd?.Invoke(); });
        }
    }

    /// <summary>
    /// Deletes the panel folders and rebuilds. UpdateInternals runs after storage is back but
    /// before the device, since it only needs storage; it rewrites the panel and presets entries to
    /// their no-panel values and regenerates the descriptor before the device reads them.
    /// </summary>
    void HandleResetLevelRemovePanel()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Panel, Foundation.LocalDeviceHostDefinitions.ResetPhase.Started);

            _localStorage.SetConfigurationDeviceState("Processing");

            UninitializeServices();
            UninitializeDevice();
            UninitializeStorage();

            FileSystemExtensions.DeleteDirectory(ActivePanelFolder, _logger);
            FileSystemExtensions.DeleteDirectory(TemporaryPanelFolder, _logger);

            InitializeLogging();

            InitializeStorage();

            UpdateInternals(true, true);

            InitializeDevice();
            InitializeServices();

            _localStorage.SetConfigurationDeviceState(IsPanelAvailable() ? "Running" : "Idle");

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Panel, Foundation.LocalDeviceHostDefinitions.ResetPhase.Complete);

            Task.Run(() => { ReloadFrontEnd?.Invoke(); });
        }
    }

    /// <summary>
    /// Returns the app to its shipped state. Assets, storage, descriptor, event log, panel folders,
    /// logs and support bundles are deleted, and the logging and application configuration files
    /// are replaced with release defaults. InitializeAssets then rebuilds the asset chain. The
    /// template file is not deleted, so UpdateStorageTemplateFile copies the device GUID from it
    /// and the device keeps its identity.
    /// </summary>
    void HandleResetLevelFactoryReset()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Factory, Foundation.LocalDeviceHostDefinitions.ResetPhase.Started);

            _localStorage.SetConfigurationDeviceState("Rebooting");

            UninitializeServices();
            UninitializeDevice();
            UninitializeStorage();

            FileSystemExtensions.DeleteDirectory(AssetsFolder, _logger);
            FileSystemExtensions.DeleteFile(FileStorage, _logger);
            FileSystemExtensions.DeleteFile(FileDescriptor, _logger);
            FileSystemExtensions.DeleteFile("event.log", _logger);
            FileSystemExtensions.DeleteDirectory(ActivePanelFolder, _logger);
            FileSystemExtensions.DeleteDirectory(TemporaryPanelFolder, _logger);
            FileSystemExtensions.RemoveLogs(null, _logger);
            FileSystemExtensions.RemoveSupportBundles(null, _logger);

            FileSystemExtensions.ReplaceFile(LoggingExtensions.FileConfigNLog, LoggingExtensions.NLogRelease, _logger);
            FileSystemExtensions.ReplaceFile(LoggingExtensions.FileConfigLogging, LoggingExtensions.DefaultsRelease, _logger);
            FileSystemExtensions.ReplaceFile(ConfigurationExtensions.FileConfigApplication, ConfigurationExtensions.DefaultsRelease, _logger);

            // Blocks on the asynchronous asset copy while holding _syncLock, so nothing else that
            // needs the lock runs until the assets exist again.
            InitializeAssets(_logger).Wait();

            _hostServices.ReloadLogging();
            // reset true puts the EULA answer back to its per-packaging default and clears the
            // acceptance timestamp.
            InitializeConfiguration(reset: true);

            InitializeLogging();

            InitializeStorage();
            InitializeDevice();
            InitializeServices();

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Factory, Foundation.LocalDeviceHostDefinitions.ResetPhase.Complete);

            Task.Run(() => { ReloadFrontEnd?.Invoke(); });
        }
    }

    /// <summary>
    /// A lighter device reset that rebuilds only the device and services. Storage and logging stay
    /// as they are and the front end is not reloaded. OnWindowLifecycle uses it when a mobile app
    /// resumes after the network probe fails.
    /// </summary>
    void HandleResetLevelDeviceSoft()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Device, Foundation.LocalDeviceHostDefinitions.ResetPhase.Started);

            _localStorage.SetConfigurationDeviceState("Rebooting");

            UninitializeServices();
            UninitializeDevice();

            InitializeDevice();
            InitializeServices();

            ResetChanged?.Invoke(Foundation.LocalDeviceHostDefinitions.ResetLevel.Device, Foundation.LocalDeviceHostDefinitions.ResetPhase.Complete);
        }
    }

    // Security *****
    void InitializeSecurity()
    {
        _logger.Debug()?.Invoke("");

        // Registers all six security callbacks: verification code, authenticate and StartTLS, each
        // in reply and request form. Every one only logs and returns true.
        _localDevice.DiscoveryService.VerificationCodeReplyCallback = VerificationCodeReplyCallback;
        _localDevice.DiscoveryService.VerificationCodeRequestCallback = VerificationCodeRequestCallback;
        _localDevice.DiscoveryService.AuthenticateReplyCallback = AuthenticateReplyCallback;
        _localDevice.DiscoveryService.AuthenticateRequestCallback = AuthenticateRequestCallback;
        _localDevice.DiscoveryService.StartTlsReplyCallback = StartTlsReplyCallback;
        _localDevice.DiscoveryService.StartTlsRequestCallback = StartTlsRequestCallback;
    }

    void UninitializeSecurity()
    {
        _logger.Debug()?.Invoke("");
        if (_localDevice == null) return;

        _localDevice.DiscoveryService.VerificationCodeReplyCallback = null;
        _localDevice.DiscoveryService.VerificationCodeRequestCallback = null;
        _localDevice.DiscoveryService.AuthenticateReplyCallback = null;
        _localDevice.DiscoveryService.AuthenticateRequestCallback = null;
        _localDevice.DiscoveryService.StartTlsReplyCallback = null;
        _localDevice.DiscoveryService.StartTlsRequestCallback = null;
    }

    bool VerificationCodeReplyCallback(VerificationCodeInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    bool VerificationCodeRequestCallback(VerificationCodeInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    bool AuthenticateReplyCallback(AuthenticateInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    bool AuthenticateRequestCallback(AuthenticateInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    bool StartTlsReplyCallback(StartTlsInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    bool StartTlsRequestCallback(StartTlsInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
        return true;
    }

    // ILocalDeviceHostSupport *****
    public IServiceProvider Services { get; private set; }

    /// <summary>
    /// Services is null outside the window between InitializeServices and UninitializeServices,
    /// which is why most callers use the null-conditional operator. The services state setter
    /// raises its event only on change.
    /// </summary>
    LocalDeviceHostDefinitions.LifecycleState _servicesLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitialized;
    public LocalDeviceHostDefinitions.LifecycleState ServicesLifecycleState
    {
        get => _servicesLifecycleState;
        private set
        {
            if (value == _servicesLifecycleState) return;
            _servicesLifecycleState = value;
            ServicesLifecycleStateChanged?.Invoke(_servicesLifecycleState);
        }
    }
    public event Action<LocalDeviceHostDefinitions.LifecycleState> ServicesLifecycleStateChanged;

    /// <summary>
    /// Builds a new dependency-injection container each time. Storage and the device must already
    /// be initialized, or InvalidOperationException is thrown. Failures are rethrown after setting
    /// FailedToInitialize. Dependencies are wired before data is loaded, so each service's
    /// collaborators are set before InitializeServicesData loads its data.
    /// </summary>
    void InitializeServices()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            if (StorageLifecycleState != LocalDeviceHostDefinitions.LifecycleState.Initialized)
            {
                throw new InvalidOperationException();
            }
            if (_localStorage == null)
            {
                throw new InvalidOperationException();
            }
            if (DeviceLifecycleState != LocalDeviceHostDefinitions.LifecycleState.Initialized)
            {
                throw new InvalidOperationException();
            }
            if (_localDevice == null)
            {
                throw new InvalidOperationException();
            }

            try
            {
                ServicesLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Initializing;

                var services = new ServiceCollection();

                services.AddSingleton(_loggerFactory);
                services.AddSingleton(ConfigurationManager);
                services.AddSingleton<IWindowsManager>(WindowsManager);

                // The concrete ControlApp is registered directly, and the two host interfaces
                // resolve through factories to this same object, so every service sees one host.
                services.AddSingleton(this);
                services.AddSingleton<ILocalDeviceHost>(_ => this);
                services.AddSingleton<ILocalDeviceHostSupport>(_ => this);

                services.AddSingleton(_localStorage);
                services.AddSingleton(_localDevice);

                services.AddSingleton<LocalEventLog>();

                services.AddSingleton<PresetCache>();
                services.AddSingleton<ParameterInformationCache>();
                services.AddSingleton<ParameterInformationDiscovery>();
                services.AddSingleton<SubscriptionCache>();
                services.AddSingleton<SubscriptionCachePoll>();
                services.AddSingleton<SubscribeParametersNotifyActivePage>();
                services.AddSingleton<ActionGroupCache>();
                services.AddSingleton<AssetStorage>();
                services.AddSingleton<SupportExecuteCommandOnLocalDevice>();
                services.AddSingleton<SupportSubscribeParametersOnSubscriptionCache>();

                services.AddSingleton<DiscoveryCache>();

                services.AddSingleton<SupportParameterInformationQueue>();
                // Each interface is registered through a factory that resolves the concrete queue,
                // so, for example, GetService<ISupportSetParameters>() returns the same instance
                // as GetService<SupportSetParametersQueue>(). A plain interface-to-type
                // registration would create a second, unconnected queue.
                services.AddSingleton<ISupportParameterInformation>(serviceProvider => serviceProvider.GetService<SupportParameterInformationQueue>());

                services.AddSingleton<SupportSubscribeParametersQueue>();
                services.AddSingleton<ISupportSubscribeParameters>(serviceProvider => serviceProvider.GetService<SupportSubscribeParametersQueue>());
                services.AddSingleton<SubscribeParametersNotify>();

                services.AddSingleton<SupportSetParametersQueue>();
                services.AddSingleton<ISupportSetParameters>(serviceProvider => serviceProvider.GetService<SupportSetParametersQueue>());

                services.AddSingleton<SupportExecuteCommandQueue>();
                services.AddSingleton<ISupportExecuteCommand>(serviceProvider => serviceProvider.GetService<SupportExecuteCommandQueue>());

                // From here on, GetService creates each singleton on first request and returns the
                // same instance afterwards until Services is replaced.
                Services = services.BuildServiceProvider();

                InitializeServiceDependencies();
                InitializeServicesData();

                ServicesLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Initialized;
            }
            catch (Exception e)
            {
                ServicesLifecycleState = LocalDeviceHostDefinitions.LifecycleState.FailedToInitialize;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");
                throw;
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    /// <summary>
    /// Releases services in two steps. Data and queue handlers are released first, then the
    /// dependencies of the services that received them in InitializeServiceDependencies. When
    /// Services is already null, every call here is skipped through the null-conditional operator.
    /// </summary>
    void UninitializeServices()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            try
            {
                ServicesLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitializing;

                UninitializeServicesData();

                Services?.GetService<LocalEventLog>()?.UninitializeDependencies();
                Services?.GetService<PresetCache>()?.UninitializeDependencies();
                Services?.GetService<SubscribeParametersNotifyActivePage>()?.UninitializeDependencies();
                Services?.GetService<ActionGroupCache>()?.UninitializeDependencies();
                Services?.GetService<AssetStorage>()?.UninitializeDependencies();
                Services?.GetService<SupportSubscribeParametersOnSubscriptionCache>()?.UninitializeDependencies();

                Services?.GetService<DiscoveryCache>()?.UninitializeDependencies();

                Services?.GetService<SubscribeParametersNotify>()?.UninitializeDependencies();

                // Dropping the reference makes the next InitializeServices build a new container,
                // and code using Services?. sees no services in the meantime.
                Services = null;

                ServicesLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitialized;
            }
            catch (Exception e)
            {
                ServicesLifecycleState = LocalDeviceHostDefinitions.LifecycleState.FailedToUninitialize;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");
                throw;
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    /// <summary>
    /// Gives each service that needs collaborators access to the new container. Preset, action
    /// group, discovery and notification services resolve what they need from it.
    /// </summary>
    void InitializeServiceDependencies()
    {
        _logger.Debug()?.Invoke("");

        Services.GetService<AssetStorage>().InitializeDependencies(Services);
        Services.GetService<LocalEventLog>().InitializeDependencies(Services);
        Services.GetService<PresetCache>().InitializeDependencies(Services);
        Services.GetService<ActionGroupCache>().InitializeDependencies(Services);
        Services.GetService<SupportSubscribeParametersOnSubscriptionCache>().InitializeDependencies(Services);
        Services.GetService<DiscoveryCache>().InitializeDependencies(Services);
        Services.GetService<SubscribeParametersNotify>().InitializeDependencies(Services);
        Services.GetService<SubscribeParametersNotifyActivePage>().InitializeDependencies(Services);
    }

    /// <summary>
    /// Connects each queue to its handlers in the order listed, then loads data from the active
    /// panel files. An absent panel file, for example no ActionGroups.json, is passed in the same
    /// way; how each service handles it is left to that service.
    /// </summary>
    void InitializeServicesData()
    {
        _logger.Debug()?.Invoke("");

        Services.GetService<Foundation.SupportParameterInformationQueue>().SetHandlers([
            Services.GetService<Foundation.ParameterInformationCache>(),
            Services.GetService<Foundation.AssetStorage>(),
            Services.GetService<Foundation.ParameterInformationDiscovery>(),
            ]);

        Services.GetService<Foundation.SupportSubscribeParametersQueue>().SetHandlers([
            Services.GetService<Foundation.ActionGroupCache>(),
            Services.GetService<Foundation.AssetStorage>(),
            Services.GetService<Foundation.SupportSubscribeParametersOnSubscriptionCache>(),
            ]);

        Services.GetService<Foundation.SupportSetParametersQueue>().SetHandlers([
            Services.GetService<Foundation.ActionGroupCache>(),
            Services.GetService<Foundation.AssetStorage>(),
            Services.GetService<Foundation.DiscoveryCache>()
            ]);

        Services.GetService<Foundation.SupportExecuteCommandQueue>().SetHandlers([
            Services.GetService<Foundation.SupportExecuteCommandOnLocalDevice>(),
            Services.GetService<Foundation.DiscoveryCache>()
            ]);

        // Loads ParameterDescriptor.json from the active panel into the parameter information
        // cache. The same file feeds the descriptor cache in UpdateInternalsPanel.
        Services.GetService<Foundation.ParameterInformationCache>().InitializeData(Path.Combine(ActivePanelFolder, "ParameterDescriptor.json"));

        // Uses the active page path and the panel_bindings.json file written by
        // UpdateInternalsPanel.
        Services?.GetService<Foundation.SubscribeParametersNotifyActivePage>().InitializeData(
            _localStorage,
            StoragePathControlPanelActivePage,
            Path.Combine(ActivePanelFolder, "panel_bindings.json"));

        // These paths match the ones UpdateInternalsPresets writes, /Auxiliary/Presets and
        // /Presets.
        Services.GetService<Foundation.PresetCache>().InitializeData(_localStorage,
            @"/Auxiliary/Presets", @"/Presets");
        Services.GetService<Foundation.AssetStorage>().InitializeData(@"$", _localStorage);
        Services.GetService<Foundation.ActionGroupCache>().InitializeData([Path.Combine(ActivePanelFolder, "ActionGroups.json")]);

        // Started only after the caches above have their data.
        Services?.GetService<Foundation.SubscribeParametersNotifyActivePage>().Start();

        Services.GetService<Foundation.DiscoveryCache>().InitializeData();
    }

    /// <summary>
    /// Notification is stopped first and the queue handlers removed before the caches release their
    /// data, so nothing is routed to a cache that is shutting down.
    /// </summary>
    void UninitializeServicesData()
    {
        _logger.Debug()?.Invoke("");

        Services?.GetService<Foundation.SubscribeParametersNotify>()?.UninitializeData();

        Services?.GetService<Foundation.SupportParameterInformationQueue>()?.RemoveHandlers();

        Services?.GetService<Foundation.SupportSubscribeParametersQueue>()?.RemoveHandlers();

        Services?.GetService<Foundation.SupportSetParametersQueue>()?.RemoveHandlers();

        Services?.GetService<Foundation.SupportExecuteCommandQueue>()?.RemoveHandlers();

        Services?.GetService<Foundation.DiscoveryCache>()?.UninitializeData();

        Services?.GetService<Foundation.ActionGroupCache>()?.UninitializeData();

        Services?.GetService<Foundation.AssetStorage>()?.UninitializeData();

        Services?.GetService<Foundation.PresetCache>()?.UninitializeData();

        Services?.GetService<Foundation.SubscribeParametersNotifyActivePage>()?.UninitializeData();

        Services?.GetService<Foundation.ParameterInformationCache>()?.UninitializeData();
    }

    void InitializeSetIp()
    {
        // Only logs. InitializeSetIp assigns no callback on the device.
        _logger.Debug()?.Invoke("");
    }

    void UninitializeSetIp()
    {
        _logger.Debug()?.Invoke("");
        if (_localDevice == null) return;
    }

    void SetIpReplyCallback(SetIpInfo info)
    {
        _logger.Debug()?.Invoke($"info = {info}");
    }

    /// <summary>
    /// Writes a set-IP request entry to the event log and answers false.
    /// </summary>
    bool SetIpRequestCallback(SetIpInfo info)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"Info = {info}");

            Services?.GetService<LocalEventLog>()?.LogSetIpRequestReceived();

            return false;
        }
    }

    // ILocalDeviceHostSupport ******
    public IStorage Storage => _localStorage;

    LocalDeviceHostDefinitions.LifecycleState _storageLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitialized;
    /// <summary>
    /// The storage layer's state. InitializeStorage requires it to be Uninitialized, and the device
    /// and services methods require it to be Initialized. The setter raises its event only on
    /// change.
    /// </summary>
    public LocalDeviceHostDefinitions.LifecycleState StorageLifecycleState
    {
        get => _storageLifecycleState;
        private set
        {
            if (value == _storageLifecycleState) return;
            _storageLifecycleState = value;
            StorageLifecycleStateChanged?.Invoke(_storageLifecycleState);
        }
    }
    public event Action<LocalDeviceHostDefinitions.LifecycleState> StorageLifecycleStateChanged;

    /// <summary>
    /// Builds MyTemplate.json by merging control.json and blank.json from Assets. It throws if
    /// either part or the merge result is missing. The device GUID is carried over from any
    /// existing template; on a first run that load gives null. Fresh values are then written for
    /// the descriptor location, a random version, the app version, the device model and the class
    /// name.
    /// </summary>
    public static void UpdateStorageTemplateFile(ILogger logger)
    {
        logger.Debug()?.Invoke("");

        if (!File.Exists(Path.Combine(AssetsFolder, "blank.json")))
        {
            throw new Exception("Error locating storage template file part : " + Path.Combine(AssetsFolder, "blank.json"));
        }
        if (!File.Exists(Path.Combine(AssetsFolder, "control.json")))
        {
            throw new Exception("Error locating storage template file part : " + Path.Combine(AssetsFolder, "control.json"));
        }

        var storage = JsonExtensions.MergeJsonFiles([
            Path.Combine(AssetsFolder, "control.json"),
            Path.Combine(AssetsFolder, "blank.json")]);
        if (storage == null)
        {
            throw new Exception($"Error creating storage template file from : {Path.Combine(AssetsFolder, "control.json")} and {Path.Combine(AssetsFolder, "blank.json")}");
        }

        StorageExtensions.CopyDeviceGuid(FileStorageTemplate.LoadNodeFromFile(logger)?.AsObject(), storage, logger);

        storage.SetPath("/configuration/device/descriptorlocation/.default", FileDescriptor);
        storage.SetPath("version/.default", Guid.NewGuid().ToString());
        storage.SetPath("/configuration/device/version/.default", MauiExtensions.GetVersionString());
        StorageExtensions.SetDeviceModel(storage);
        StorageExtensions.SetClassName(storage, ClassNamePrefix);

        FileSystemExtensions.DeleteFile(FileStorageTemplate, logger);
        // The old template is deleted before writing, and the existence check after the write
        // turns a silent write failure into an exception.
        File.WriteAllText(FileStorageTemplate, storage.ToJsonString());

        if (!File.Exists(FileStorageTemplate))
        {
            throw new Exception("Error saving storage template file : MyTemplate.json at " + Directory.GetCurrentDirectory());
        }
    }

    /// <summary>
    /// Rebuilds MyStorage.json starting from the template. When an existing storage file loads, the
    /// device name, location, fingerprint, deploy timestamp, network settings, presets, control
    /// settings and panel entries listed below are carried into the template before it is written.
    /// The old descriptor is deleted as well, so every caller follows this with
    /// UpdateDescriptorFile.
    /// </summary>
    public static void UpdateStorageFile(ILogger logger)
    {
        logger.Debug()?.Invoke("");

        if (!File.Exists(FileStorageTemplate))
        {
            throw new Exception("Error locating storage template file : MyTemplate.json at " + Directory.GetCurrentDirectory());
        }

        var storageTemplate = FileStorageTemplate.LoadNodeFromFile(logger)?.AsObject();
        if (storageTemplate == null)
        {
            throw new Exception("Error loading storage template file : MyTemplate.json at " + Directory.GetCurrentDirectory());
        }

        // A missing or unreadable storage file yields null, and the template is then written
        // unchanged, which is the first-run case.
        var storage = FileStorage.LoadNodeFromFile(logger)?.AsObject();
        if (storage != null)
        {
            StorageExtensions.CopyDeviceName(storage, storageTemplate, logger);
            storage.CopyPath(storageTemplate, "/configuration/device/location/.default", logger);
            storage.CopyPath(storageTemplate, "/configuration/device/fingerprint/.default", logger);
            storage.CopyPath(storageTemplate, "/configuration/device/lastdeployedtimestamp/.default", logger);
            storage.CopyPath(storageTemplate, "/configuration/network/routes", logger);
            storage.CopyPath(storageTemplate, "/configuration/network/hostname", logger);
            storage.CopyPath(storageTemplate, "/configuration/network/interface", logger);
            storage.CopyPath(storageTemplate, "/Auxiliary/Presets", logger);
            storage.CopyPath(storageTemplate, "/Presets", logger);
            storage.CopyPath(storageTemplate, StoragePathControlSettingsAdminPassword, logger);
            storage.CopyPath(storageTemplate, StoragePathControlSettingsHideMasthead, logger);
            storage.CopyPath(storageTemplate, StoragePathControlSettingsLockPanel, logger);
            storage.CopyPath(storageTemplate, StoragePathControlSettingsFitHorizontally, logger);
            storage.CopyPath(storageTemplate, StoragePathControlSettingsFitVertically, logger);
            storage.CopyPath(storageTemplate, StoragePathControlSettingsZoom, logger);
            storage.CopyPath(storageTemplate, StoragePathControlPanelPanelName, logger);
            storage.CopyPath(storageTemplate, StoragePathControlPanelProjectName, logger);
            storage.CopyPath(storageTemplate, StoragePathControlPanelActivePage, logger);
        }

        FileSystemExtensions.DeleteFile(FileStorage, logger);
        FileSystemExtensions.DeleteFile(FileDescriptor, logger);
        File.WriteAllText(FileStorage, storageTemplate.ToJsonString());

        if (!File.Exists(FileStorage))
        {
            throw new Exception("Error saving storage file : MyStorage.json at " + Directory.GetCurrentDirectory());
        }
    }

    /// <summary>
    /// Regenerates MyDescriptor.json from the storage file on disk, not from the in-memory
    /// JsonModel. It throws if the file is missing, cannot be loaded, or yields no descriptor.
    /// </summary>
    public static void UpdateDescriptorFile(ILogger logger)
    {
        logger.Debug()?.Invoke("");

        if (!File.Exists(FileStorage))
        {
            throw new Exception("Error locating storage file : MyStorage.json at " + Directory.GetCurrentDirectory());
        }

        var storage = FileStorage.LoadNodeFromFile(logger)?.AsObject();
        if (storage == null)
        {
            throw new Exception("Error loading storage file : MyStorage.json at " + Directory.GetCurrentDirectory());
        }

        var descriptor = StorageExtensions.CreateDescriptorFromStorage(storage);
        if (descriptor == null)
        {
            throw new Exception("Error creating descriptor");
        }

        // File.WriteAllText replaces any existing descriptor, so no delete is needed first.
        File.WriteAllText(FileDescriptor, descriptor.ToJsonString());

        if (!File.Exists(FileDescriptor))
        {
            throw new Exception("Error saving descriptor file : MyDescriptor.json at " + Directory.GetCurrentDirectory());
        }
    }

    /// <summary>
    /// Opens the storage model over MyStorage.json. These checks run before the try block, so a
    /// failed check throws without changing StorageLifecycleState. All three files of the template,
    /// storage and descriptor chain must exist, which InitializeAssets ensures on startup.
    /// </summary>
    void InitializeStorage()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            if (StorageLifecycleState != LocalDeviceHostDefinitions.LifecycleState.Uninitialized)
            {
                throw new InvalidOperationException();
            }
            if (_localStorage != null)
            {
                throw new InvalidOperationException();
            }
            if (!File.Exists(FileStorageTemplate))
            {
                throw new Exception("Error locating storage template file : MyTemplate.json at " + Directory.GetCurrentDirectory());
            }
            if (!File.Exists(FileStorage))
            {
                throw new Exception("Error locating storage file : MyStorage.json at " + Directory.GetCurrentDirectory());
            }
            if (!File.Exists(FileDescriptor))
            {
                throw new Exception("Error locating descriptor file : MyDescriptor.json at " + Directory.GetCurrentDirectory());
            }

            try
            {
                StorageLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Initializing;

                _localStorage = new JsonModel(FileStorage, _loggerFactory);

                if (_localStorage == null)
                {
                    throw new Exception("Error creating instance of local storage");
                }

                StorageLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Initialized;
            }
            catch (Exception e)
            {
                StorageLifecycleState = LocalDeviceHostDefinitions.LifecycleState.FailedToInitialize;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");
                throw;
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    /// <summary>
    /// Disposes the model when it implements IDisposable and drops it, so the next
    /// InitializeStorage reloads from disk.
    /// </summary>
    void UninitializeStorage()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");

            try
            {
                StorageLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitializing;

                (_localStorage as IDisposable)?.Dispose();
                _localStorage = null;

                StorageLifecycleState = LocalDeviceHostDefinitions.LifecycleState.Uninitialized;
            }
            catch (Exception e)
            {
                StorageLifecycleState = LocalDeviceHostDefinitions.LifecycleState.FailedToUninitialize;
                _logger?.Error()?.Invoke($"exception >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState} exception = {e}");
                throw;
            }
            finally
            {
                _logger.Debug()?.Invoke($"finally >> state = {LifecycleState} storage = {StorageLifecycleState} device = {DeviceLifecycleState} io = {DeviceIoState} services = {ServicesLifecycleState}");
            }
        }
    }

    // Panel *****
    public string GetPanelName() { return _localStorage.GetString(StoragePathControlPanelPanelName, ""); }
    /// <summary>
    /// This getter and GetPanelName read the values written by UpdateInternalsPanel, with an empty
    /// string as default. Both read _localStorage directly, so they are called only while storage
    /// is initialized, as in Initialize and the deployment log entries.
    /// </summary>
    public string GetPanelProject() { return _localStorage.GetString(StoragePathControlPanelProjectName, ""); }

    // Host API *****
    public void SetEula(bool accepted)
    {
        // Accepting saves the configuration and continues. Declining tears the host down, saves so
        // the declined answer persists, and ends the process with exit code 0.
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"accepted = {accepted}");

            ConfigurationManager.SetEula(accepted, _logger);
            if (accepted)
            {
                ConfigurationManager.Save(ConfigurationExtensions.FileConfigApplication);
            }
            else
            {
                Uninitialize();
                ConfigurationManager.Save(ConfigurationExtensions.FileConfigApplication);
                System.Environment.Exit(0);
            }
        }
    }

    public LocalDeviceHostDefinitions.BuildConfiguration BuildConfiguration =>
        LocalDeviceHostDefinitions.BuildConfiguration.Control;

    /// <summary>
    /// Opening the system settings screen is posted to the main thread, so this call does not wait
    /// for it.
    /// </summary>
    public void ShowSystemSettings()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            MainThread.BeginInvokeOnMainThread(() =>
            {
                AppInfo.Current.ShowSettingsUI();
            });
        }
    }

    /// <summary>
    /// Starts the support bundle work without waiting for it. The zip file is built under
    /// _syncLock. The share sheet is then shown on the main thread outside the lock, so the lock is
    /// not held while the user has the sheet open.
    /// </summary>
    public void ShareInternalsForSupport()
    {
        _logger.Debug()?.Invoke("");

        _ = ShareInternalsForSupportCore();

        async Task ShareInternalsForSupportCore()
        {
            FileInfo file;
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("");

                // Earlier bundles are removed first, so at most the new one is left. The file name
                // starts with the local time in yyyy-MM-dd-hh-mm-ss-fff form; hh is the 12-hour
                // clock.
                FileSystemExtensions.RemoveSupportBundles(null, _logger);
                file = new FileInfo(DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss-fff") + "-fenvinix-control.support.zip");

                _logger.Debug()?.Invoke("Support Package archiving start = " + file.FullName);
                // The bundle holds the asset, panel, staging and Logs folders plus the logging and
                // application configuration, the three storage chain files and the event log.
                ZipArchiveExtensions.Create(file.FullName, [
                    new DirectoryInfo(AssetsFolder),
                    new DirectoryInfo(ActivePanelFolder),
                    new DirectoryInfo(TemporaryPanelFolder),
                    new DirectoryInfo(@"Logs")
                ], [
                    new(LoggingExtensions.FileConfigNLog),
                    new(LoggingExtensions.FileConfigLogging),
                    new(ConfigurationExtensions.FileConfigApplication),
                    new(FileStorageTemplate),
                    new(FileStorage),
                    new(FileDescriptor),
                    new("event.log"),
                    ], _logger);

                _logger.Debug()?.Invoke("Support Package archiving stop = " + file.FullName);
                // If archiving produced no file, nothing is shared and the method ends quietly.
                if (!file.Exists)
                {
                    _logger.Debug()?.Invoke("Support Package not found = " + file.FullName);
                    return;
                }
            }

            _logger.Debug()?.Invoke("Opening System Share >> " + file.FullName);
            ShareFileRequest shareFileRequest = new()
            {
                Title = "Share Logs",
                File = new ShareFile(file.FullName),
            };

            await MainThread.InvokeOnMainThreadAsync(() => Share.Default.RequestAsync(shareFileRequest));
            _logger.Debug()?.Invoke("System Share closed >> " + file.FullName);
        }
    }

    /// <summary>
    /// Reads the level for one logger path straight from the logging configuration file in the
    /// current directory, without taking _syncLock.
    /// </summary>
    public Microsoft.Extensions.Logging.LogLevel GetLogLevel(string path)
    {
        return LoggingExtensions.GetLogLevel(Path.Combine(Directory.GetCurrentDirectory(), LoggingExtensions.FileConfigLogging), path, _logger);
    }

    /// <summary>
    /// Writes the new levels to the logging configuration, reloads host logging, then runs a
    /// device-level reset, which recreates the loggers through InitializeLogging so the levels take
    /// effect.
    /// </summary>
    public void SetLogLevel(IEnumerable<(string path, Microsoft.Extensions.Logging.LogLevel level)> level)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            LoggingExtensions.SetLogLevel(Path.Combine(Directory.GetCurrentDirectory(), LoggingExtensions.FileConfigLogging), level, _logger);

            _hostServices.ReloadLogging();

            HandleResetLevelDevice();
        }
    }

    // Querry *****
    public void LoadDeploymentError()
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke("");

            _localStorage.SetConfigurationDeviceState("Loading");

            FileTransferBegin?.Invoke();
            FileTransferProgress?.Invoke(0);
            FileTransferProgress?.Invoke(50);
            FileTransferProgress?.Invoke(100);
            FileTransferEnd?.Invoke("");

            ProcessDeploymentError(String.Empty, "Test Error", true);
        }
    }

    /// <summary>
    /// The sideloading entry points share one pattern. A file that does not exist is ignored.
    /// Otherwise the transfer events are simulated and the matching deployment runs with sideload
    /// true, so the caller's file is kept.
    /// </summary>
    public void LoadDeploymentParametersSynchronization(string file)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"file = {file} exists = {File.Exists(file)}");

            if (!File.Exists(file)) return;

            _localStorage.SetConfigurationDeviceState("Loading");

            FileTransferBegin?.Invoke();
            FileTransferProgress?.Invoke(0);
            FileTransferProgress?.Invoke(50);
            FileTransferProgress?.Invoke(100);
            FileTransferEnd?.Invoke("");

            ProcessDeploymentParametersSynchronization(file, true);
        }
    }

    public void LoadDeploymentPresets(string file)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"file = {file} exists = {File.Exists(file)}");

            if (!File.Exists(file)) return;

            _localStorage.SetConfigurationDeviceState("Loading");

            FileTransferBegin?.Invoke();
            FileTransferProgress?.Invoke(0);
            FileTransferProgress?.Invoke(50);
            FileTransferProgress?.Invoke(100);
            FileTransferEnd?.Invoke("");

            ProcessDeploymentPresets(file, true);
        }
    }

    public void LoadDeploymentFull(string file)
    {
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke($"file = {file} exists = {File.Exists(file)}");

            if (!File.Exists(file)) return;

            _localStorage.SetConfigurationDeviceState("Loading");

            FileTransferBegin?.Invoke();
            FileTransferProgress?.Invoke(0);
            FileTransferProgress?.Invoke(50);
            FileTransferProgress?.Invoke(100);
            FileTransferEnd?.Invoke("");

            ProcessDeploymentFull(file, true);
        }
    }

    /// <summary>
    /// Deploys a full archive bundled with the app. Any file of the same name is removed, the asset
    /// is copied to that name in the current directory, deployed as a sideload, then deleted,
    /// because sideloaded deployments keep their file. An empty name does nothing.
    /// </summary>
    public async Task LoadDeploymentFullPreloaded(string file)
    {
        _logger.Debug()?.Invoke("file = " + file);

        if (String.IsNullOrEmpty(file)) return;

        FileSystemExtensions.DeleteFile(file, _logger);

        await MauiExtensions.CopyAssetAsync(file, file, true, _logger).ConfigureAwait(false);

        LoadDeploymentFull(file);

        FileSystemExtensions.DeleteFile(file, _logger);
    }

    public void FetchDiscoveredDevice(string id)
    {
    }

    // Windows *****
    Microsoft.Maui.Controls.Window CreateWindowCore(string view)
    {
        // Creates a MainPage window for the given view with the current display name as title.
        // When WindowsManager reports no windows yet, the view's client Operation setting is first
        // set to "Home".
        _logger.Debug()?.Invoke($"view = {view} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {WindowsManager.Count}");

        if (WindowsManager.Count == 0)
        {
            ConfigurationManager.SetClient(view, @"Operation", System.Text.Json.Nodes.JsonValue.Create("Home"), false);
        }

        var window = new Microsoft.Maui.Controls.Window(new MainPage(_hostServices, view))
        {
            Title = DisplayName,
        };

        // The handler reads DisplayName rather than its argument and posts the title update to the
        // main thread, since DisplayName may change on a thread-pool continuation during a
        // deployment or reset.
        Action<string> displayNameChanged = (string displayName) =>
        {
            MainThread.BeginInvokeOnMainThread(() => { window.Title = DisplayName; });
        };
        DisplayNameChanged += displayNameChanged;
        // Unsubscribing on Destroying stops this long-lived object from holding a closed window
        // through its event.
        window.Destroying += (sender, args) => { DisplayNameChanged -= displayNameChanged; };

        return window;
    }

    /// <summary>
    /// Maps window lifecycle events to host startup and shutdown. The Created event with one window
    /// reported builds assets and initializes the host, blocking until the assets are copied. On
    /// Android and iOS, the Resumed event checks the network and does a soft device reset if the
    /// check fails. The Destroying event with one window reported uninitializes the host and saves
    /// the configuration.
    /// </summary>
    void OnWindowLifecycle(string view, string lifecycle)
    {
        _logger.Debug()?.Invoke($"view = {view} lifecycle = {lifecycle} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {WindowsManager.Count}");

        if (lifecycle == MauiWindowsManager.LifecycleCreated)
        {
            if (WindowsManager.Count == 1)
            {
                InitializeAssets(_logger).Wait();
                Initialize();
            }
        }
        else if (lifecycle == MauiWindowsManager.LifecycleActivated)
        {
        }
        else if (lifecycle == MauiWindowsManager.LifecycleDeactivated)
        {
        }
        else if (lifecycle == MauiWindowsManager.LifecycleResumed)
        {
            if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            {
                // Only a result of true skips the reset. False, and null if the probe returns a
                // nullable value, both reinitialize the probe and rebuild device and services.
                var status = _networkProbe.Test();
                if (status == true) return;

                _networkProbe.Initialize();

                HandleResetLevelDeviceSoft();
            }
        }
        else if (lifecycle == MauiWindowsManager.LifecycleDestroying)
        {
            if (WindowsManager.Count == 1)
            {
                Uninitialize();
                // The configuration is saved after Uninitialize, so any changes made during
                // shutdown are written too.
                ConfigurationManager.Save(ConfigurationExtensions.FileConfigApplication);
            }
        }
    }
}
