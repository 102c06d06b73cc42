using FENVINIX.Foundation;
using FENVINIX.Maui;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using NLog.Extensions.Logging;
using Sentry.Maui;

namespace FENVINIX.ControlApp;

/// <summary>
/// Provides static methods for configuring and building the MAUI application instance.
/// </summary>
/// <remarks>This class is typically used in the application's startup code to initialize services,
/// configure Sentry error monitoring, and set up platform-specific behaviors. It ensures only a single instance of
/// the application is running at any given time.</remarks>
public static class MauiProgram
{
    /// <summary>
    /// Named after the package, so a second process of the same app finds this mutex already owned.
    /// </summary>
    private static Mutex? _mutexAppRunning = new Mutex(true, AppInfo.Current.PackageName);

    /// <summary>
    /// Initializes and configures a new MAUI application instance with logging, services, and Sentry integration.
    /// </summary>
    /// <returns>A configured <see cref="MauiApp"/> ready to build the application.</returns>
    public static MauiApp CreateMauiApp()
    {
        // A zero timeout tests ownership without blocking, and a process that fails to take the
        // mutex exits at once with code 0.
        if (!_mutexAppRunning.WaitOne(TimeSpan.Zero, true))
        {
            Environment.Exit(0);
        }

        // Every relative path below (WebView2 data, config files) resolves against this working
        // directory, so it is set first.
        MauiExtensions.SetCurrentDirectory(FENVINIX.ControlApp.CommandLine.WorkingDirectory);

        #region WebView2 fix for WinAppSDK 1.5 on system folder 

        if (OperatingSystem.IsWindows() && AppInfo.Current.PackagingModel == AppPackagingModel.Unpackaged)
        {
            // An unpackaged Windows app keeps its WebView2 user data in the working directory set
            // above.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", Directory.GetCurrentDirectory());
        }

        #endregion

        // The NLog file is always replaced, while the other two files are only created when
        // absent, keeping user edits.
        LoggingExtensions.FileConfigNLog.ReplaceFile(LoggingExtensions.NLogRelease);
        LoggingExtensions.FileConfigLogging.CreateNewFile(LoggingExtensions.DefaultsRelease);
        ConfigurationExtensions.FileConfigApplication.CreateNewFile(ConfigurationExtensions.DefaultsRelease);

        var builder = MauiApp.CreateBuilder(true).UseMauiApp<App>();
        // Default providers are cleared so log output goes only through the NLog-backed factory
        // registered below.
        builder.Logging.ClearProviders();
        var configurationNLog = ConfigurationExtensions.Load(Path.Combine(Directory.GetCurrentDirectory(), LoggingExtensions.FileConfigNLog));
        var configurationLogging = ConfigurationExtensions.Load(Path.Combine(Directory.GetCurrentDirectory(), LoggingExtensions.FileConfigLogging));
        var configurationApplication = ConfigurationExtensions.Load(Path.Combine(Directory.GetCurrentDirectory(), ConfigurationExtensions.FileConfigApplication));
        builder.Services.AddKeyedSingleton(ConfigurationExtensions.ConfigurationLogging, configurationLogging);
        builder.Services.AddKeyedSingleton(ConfigurationExtensions.ConfigurationApplication, configurationApplication);
        builder.Services.AddSingleton<ILoggerFactory>(new LoggingExtensions.LoggerFactoryWrap(configurationLogging, LoggerFactory.Create(builderIn =>
        {
            builderIn.AddNLog(configurationNLog);
        })));
        builder.Services.AddMauiBlazorWebView();
        builder.ConfigureLifecycleEvents(events =>
        {
#if WINDOWS
            events.AddWindows(windowsLifecycleBuilder =>
            {
                // A single WindowState is shared by every window created through this callback.
                var windowState = new WindowState();
                windowsLifecycleBuilder.OnWindowCreated(window =>
                {
                    // Resolves ControlApp from the running app's services because this callback
                    // runs after the host is built.
                    var controlApp = Application.Current?.Handler?.MauiContext?.Services.GetService<ControlApp>();
                    windowState.Attach(window.AppWindow, controlApp.ConfigurationManager);
                });
            });
#endif
        });
        // One ControlApp is shared by the window callback, the page and the front end.
        builder.Services.AddSingleton<ControlApp>();

        builder.UseSentry(options =>
        {
            //// Client Keys (DSN)
            options.Dsn = "<sentry-dsn>";
            //// When enabled, screenshots will be captured and sent to Sentry when supported
            options.AttachScreenshot = false;
            //// Enabling sending Personal Identifiable Information (PII) to Sentry
            options.SendDefaultPii = false;
            //// Enabling debugging will write debugging messages to the IDE output
            options.Debug = false;
        });

        return builder.Build();
    }
}
