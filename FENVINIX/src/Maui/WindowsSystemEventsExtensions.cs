/*
 * Subscribes static logging handlers to the Windows system events for display settings, fonts,
 * palette, power mode, session, time and user preferences, and each handler writes one debug line
 * naming the event along with any reason, mode or category it carries. Initialize stores the
 * logger in a static field that every handler reads. Each handler is detached before it is
 * attached, so calling Initialize again leaves one subscription per event. The handlers only log
 * and change nothing about the events they receive.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using FENVINIX.Foundation;

namespace FENVINIX.Maui;

/// <summary>
/// This captures the system events from the Windows specific ones and rolls them up into common ones.
/// </summary>
/// <seealso href="https://learn.microsoft.com/en-us/dotnet/standard/events/how-to-handle-windows-system-events">
/// Handling Windows System Events
/// </seealso>
/// <seealso href="https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/enabling-and-disabling-first-chance-exceptions"/>
/// <seealso href="https://learn.microsoft.com/en-us/uwp/api/windows.ui.xaml.application.unhandledexception"/>
/// <seealso href="https://learn.microsoft.com/en-us/dotnet/standard/events/how-to-publish-events-that-conform-to-dotnet-guidelines#to-define-a-custom-eventargs-class"/>
public static class WindowsSystemEventsExtensions {
    /// <summary>
    /// May be initialized to connect the logger.
    /// </summary>
    private static ILogger? _logger;

    /// <summary>
    /// The logger is held in one static field, so a later call with a different logger, or with
    /// null, replaces it for every handler at once, including handlers already subscribed.
    /// </summary>
    public static void Initialize(ILogger? logger) {
        _logger = logger;
        _logger.Debug()?.Invoke("WindowsSystemEventsExtensions.Initialize");
        // Because the handlers are static methods, removal matches by method alone; a second
        // Initialize call therefore removes the earlier subscription first, and each event is
        // logged once rather than twice.
        SystemEvents.DisplaySettingsChanging -= DisplaySettingsChanging;
        SystemEvents.DisplaySettingsChanging += DisplaySettingsChanging;
        SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
        SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
        SystemEvents.InstalledFontsChanged -= InstalledFontsChanged;
        SystemEvents.InstalledFontsChanged += InstalledFontsChanged;
        SystemEvents.PaletteChanged -= PaletteChanged;
        SystemEvents.PaletteChanged += PaletteChanged;
        SystemEvents.PowerModeChanged -= PowerModeChanged;
        SystemEvents.PowerModeChanged += PowerModeChanged;
        SystemEvents.SessionEnding -= SessionEnding;
        SystemEvents.SessionEnding += SessionEnding;
        SystemEvents.SessionEnded -= SessionEnded;
        SystemEvents.SessionEnded += SessionEnded;
        SystemEvents.SessionSwitch -= SessionSwitch;
        SystemEvents.SessionSwitch += SessionSwitch;
        SystemEvents.TimeChanged -= TimeChanged;
        SystemEvents.TimeChanged += TimeChanged;
        SystemEvents.UserPreferenceChanging -= UserPreferenceChanging;
        SystemEvents.UserPreferenceChanging += UserPreferenceChanging;
        SystemEvents.UserPreferenceChanged -= UserPreferenceChanged;
        SystemEvents.UserPreferenceChanged += UserPreferenceChanged;
    }

    #region SystemEvents

    private static void DisplaySettingsChanging(object? sender, EventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.DisplaySettingsChanging");
    }

    private static void DisplaySettingsChanged(object? sender, EventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.DisplaySettingsChanged");
    }

    private static void InstalledFontsChanged(object? sender, EventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.InstalledFontsChanged");
    }

    private static void PaletteChanged(object? sender, EventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.PaletteChanged");
    }

    /// <summary>
    /// Mode tells which kind of power change occurred, such as Suspend, Resume or StatusChange.
    /// </summary>
    private static void PowerModeChanged(object? sender, PowerModeChangedEventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.PowerModeChanged >> Mode = {args.Mode}");
    }

    /// <summary>
    /// The handler only reads Cancel and never sets it, so the logged value is whatever it holds
    /// when this handler runs and the session end goes ahead unchanged.
    /// </summary>
    private static void SessionEnding(object? sender, SessionEndingEventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.SessionEnding >> Cancel = {args.Cancel} Reason = {args.Reason}");
    }

    private static void SessionEnded(object? sender, SessionEndedEventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.SessionEnded >> Reason = {args.Reason}");
    }

    /// <summary>
    /// Reason distinguishes switches such as SessionLock, SessionUnlock, RemoteConnect or
    /// ConsoleDisconnect.
    /// </summary>
    private static void SessionSwitch(object? sender, SessionSwitchEventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.SessionSwitch >> Reason = {args.Reason}");
    }

    private static void TimeChanged(object? sender, EventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.TimeChanged");
    }

    /// <summary>
    /// Changing is raised before the preference change is applied and Changed after it, so one
    /// change normally yields two log lines with the same Category.
    /// </summary>
    private static void UserPreferenceChanging(object? sender, UserPreferenceChangingEventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.UserPreferenceChanging >> Category = {args.Category}");
    }

    private static void UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs args) {
        _logger.Debug()?.Invoke($"WindowsSystemEventsExtensions.UserPreferenceChanged >> Category = {args.Category}");
    }

    #endregion SystemEvents
}
