using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <seealso href="https://learn.microsoft.com/en-us/dotnet/api/system.appdomain.firstchanceexception?view=net-8.0"/>
/// <seealso href="https://learn.microsoft.com/en-us/dotnet/api/system.appdomain.unhandledexception"/>
/// <seealso href="https://learn.microsoft.com/en-us/dotnet/api/system.threading.tasks.taskscheduler.unobservedtaskexception"/>
public class ExceptionMonitor {
    private readonly ILogger? _logger;

    public ExceptionMonitor(ILogger? logger) {
        _logger = logger;
        _logger.Debug()?.Invoke("ExceptionMonitor..ctor");
    }

    public void Initialize() {
        _logger.Debug()?.Invoke("ExceptionMonitor.Initialize");

        // Capture all the unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException -= LogUnhandledException;
        // The removal uses a new delegate for the same method on this instance. Delegate equality
        // matches it to any earlier subscription, so repeated Initialize calls do not log each
        // error twice.
        AppDomain.CurrentDomain.UnhandledException += LogUnhandledException;

        // Capture all the unhandled exceptions for tasks that never materialize
        TaskScheduler.UnobservedTaskException -= LogUnobservedTaskException;
        // The event is raised only when a faulted task is collected without its exception ever
        // being read. Logging happens late, and only after garbage collection.
        TaskScheduler.UnobservedTaskException += LogUnobservedTaskException;

#if WINDOWS
        _logger.Debug()?.Invoke("ExceptionMonitor.Initialize >> Windows specific");
        Microsoft.UI.Xaml.Application.Current.UnhandledException -= LogMicrosoftUnhandledException;
        // Application.Current must already exist, so Initialize can only run after the WinUI
        // application object is created.
        Microsoft.UI.Xaml.Application.Current.UnhandledException += LogMicrosoftUnhandledException;
#endif
    }

    /// <summary>
    /// Each removal matches by method and instance, so only this monitor's handlers are detached.
    /// Removing a handler that was never added does nothing.
    /// </summary>
    public void Uninitialize() {
        _logger.Debug()?.Invoke("ExceptionMonitor.Uninitialize");
        AppDomain.CurrentDomain.FirstChanceException -= LogFirstChanceException;
        AppDomain.CurrentDomain.UnhandledException -= LogUnhandledException;
        TaskScheduler.UnobservedTaskException -= LogUnobservedTaskException;
#if WINDOWS
        _logger.Debug()?.Invoke("ExceptionMonitor.Uninitialize >> Windows specific");
        Microsoft.UI.Xaml.Application.Current.UnhandledException -= LogMicrosoftUnhandledException;
#endif
    }

    private void LogFirstChanceException(object? sender, FirstChanceExceptionEventArgs args) {
        _logger?.Debug()?.Invoke("ExceptionMonitor First Chance = " + args.Exception.Message);
        _logger?.Debug()?.Invoke("ExceptionMonitor First Chance Stack = " + args.Exception.StackTrace);
    }

    private void LogUnhandledException(object? sender, System.UnhandledExceptionEventArgs args) {
        // ExceptionObject is typed as object and may not be an Exception, in which case the
        // message and stack logged are empty. IsTerminating is true when the process is about to
        // end.
        _logger?.Critical()?.Invoke($"ExceptionMonitor Unhandled = {(args.ExceptionObject as Exception)?.Message} IsTerminating = {args.IsTerminating}");
        _logger?.Critical()?.Invoke("ExceptionMonitor Unhandled Stack = " + (args.ExceptionObject as Exception)?.StackTrace);
    }

    private void LogUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args) {
        _logger?.Critical()?.Invoke("ExceptionMonitor Unobserved Task = " + args.Exception.Message);
        _logger?.Critical()?.Invoke("ExceptionMonitor Unobserved Task Stack = " + args.Exception.StackTrace);
    }

#if WINDOWS
    /// <summary>
    /// This handler only logs and leaves Handled untouched, so the XAML framework's default outcome
    /// for the error still applies.
    /// </summary>
    private void LogMicrosoftUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs args) {
        _logger?.Critical()?.Invoke("ExceptionMonitor Windows Unhandled = " + args.Exception.Message);
        _logger?.Critical()?.Invoke("ExceptionMonitor Windows Unhandled Stack = " + args.Exception.StackTrace);
    }
#endif
}
