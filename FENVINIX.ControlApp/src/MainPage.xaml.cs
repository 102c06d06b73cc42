using FENVINIX.ControlApi.Server;
using FENVINIX.Foundation;
using FENVINIX.Maui;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
// ReSharper disable LocalizableElement

namespace FENVINIX.ControlApp;

/// <summary>
/// Represents the main page of the application, providing access to Blazor UI and managing backend communication.
/// </summary>
/// <remarks>MainPage is typically constructed by the MAUI framework and serves as the entry point for the application's user interface.</remarks>
public partial class MainPage : ContentPage
{
    private readonly IServiceProvider _hostServices;
    private readonly ILogger? _logger;

    /// <summary>
    /// This is written by ControlAppFrontEnd under _syncLock and cleared by
    /// DisposeControlApiConnection, so every access goes through that lock.
    /// </summary>
    internal DotNetObjectReference<ControlApiConnectionForJavaScript>? _controlApiConnection;

    internal readonly object _syncLock = new object();

    /// <summary>
    /// Initializes a new instance of the MainPage class, setting up services, logging, and rendering the specified view.
    /// </summary>
    /// <param name="hostServices">The service provider used to resolve dependencies for the page.</param>
    /// <param name="view">The name of the view to display on the page. Cannot be null.</param>
    public MainPage(IServiceProvider hostServices, string view)
    {
        _hostServices = hostServices;
        _logger = _hostServices.GetService<ILoggerFactory>()?.CreateLogger<MainPage>();
        _logger.Debug()?.Invoke();

        InitializeComponent();

        blazorWebViewRoot.Parameters = new Dictionary<string, object?>
        {
            { nameof(ControlAppFrontEnd.View), view },
            { nameof(ControlAppFrontEnd.Page), this }
        };

        // Default safe area edges keep the web view out of system bars and notches.
        SafeAreaEdges = SafeAreaEdges.Default;

        blazorWebView.DisableZoomControl();
    }

    /// <summary>
    /// Invoked when the page appears on the screen.
    /// </summary>
    protected override void OnAppearing()
    {
        _logger.Debug()?.Invoke();
    }

    /// <inheritdoc />
    protected override void OnDisappearing()
    {
        _logger.Debug()?.Invoke();
        // Leaving the page drops the JavaScript connection, so callbacks never reach a web view
        // that is gone.
        DisposeControlApiConnection();
    }

    /// <summary>
    /// Handles the back button pressed event on Android and prevents default back navigation.
    /// </summary>
    /// <returns>true</returns>
    protected override bool OnBackButtonPressed()
    {
        _logger.Debug()?.Invoke();
        // Returning true consumes the back press, so Android back never leaves the page or closes
        // the app.
        return true;
    }

    /// <summary>
    /// Closes and releases the current API connection used by the front end, if any.
    /// </summary>
    internal void DisposeControlApiConnection()
    {
        // The lock stops a reload and a dispose from releasing the same reference twice, since
        // both can call in.
        lock (_syncLock)
        {
            _logger.Debug()?.Invoke();
            // An absent connection returns early, so repeated calls do nothing.
            if (_controlApiConnection is null)
            {
                return;
            }

            // The connection is closed and unregistered from ControlApp before its reference is
            // disposed and set to null, so a second call finds null and returns.
            _controlApiConnection.Value.Close();
            _hostServices.GetService<ControlApp>().DisposeControlApiConnectionForJavaScript(_controlApiConnection.Value);
            _controlApiConnection.Dispose();
            _controlApiConnection = null;
        }
    }
}
