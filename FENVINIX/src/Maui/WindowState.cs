using System.Text.Json.Nodes;

using Microsoft.Maui.Devices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

using FENVINIX.Foundation;

namespace FENVINIX.Maui;

/// <summary>
/// This creates the capture of the window state, the rectangle it has on the
/// desktop screen and whether the window is hidden, visible, maximized, etc.
/// </summary>
/// <remarks>
/// Constructor
/// </remarks>
public class WindowState() {
    // Capture the configuration properties to save the window state between launches.
    public const string PathApplicationWindowX = "Application/Window/X";
    public const string PathApplicationWindowY = "Application/Window/Y";
    public const string PathApplicationWindowWidth = "Application/Window/Width";
    public const string PathApplicationWindowHeight = "Application/Window/Height";
    public const string PathApplicationWindowPresenterKind = "Application/Window/Presenter/Kind";
    public const string PathApplicationWindowOverlappedPresenterState = "Application/Window/Presenter/Overlapped/State";

    /// <summary>
    /// Manage the persistence of the configuration values.
    /// </summary>
    private ConfigurationManager? _configurationManager;

    /// <summary>
    /// Connect and engage the capture of the window state.
    /// </summary>
    /// <param name="window">Which window to capture.</param>
    /// <param name="configurationManager">Which configuration manager to use to save the state.</param>
    public void Attach(AppWindow window, ConfigurationManager? configurationManager) {
        _configurationManager = configurationManager;
        RestoreState(window);
        window.Changed += OnChanged;
    }

    /// <summary>
    /// This captures the state of the window at various points in its lifecycle.
    /// </summary>
    /// <param name="sender">The application window.</param>
    /// <param name="args">The change event that occured.</param>
    /// <remarks>This may fire frequently as the follow events are captured. </remarks>
    /// <list type="bullet">
    /// <item>closing</item>
    /// <item>closed</item>
    /// <item>destroying</item>
    /// <item>destroyed</item>
    /// <item>focus etc change</item>
    /// </list>
    /// <seealso cref="https://learn.microsoft.com/en-us/windows/windows-app-sdk/api/winrt/microsoft.ui.windowing.appwindow"/>
    /// <seealso cref="https://learn.microsoft.com/en-us/windows/windows-app-sdk/api/winrt/microsoft.ui.windowing.appwindowchangedeventargs"/>
    /// <seealso cref="https://learn.microsoft.com/en-us/windows/windows-app-sdk/api/winrt/microsoft.ui.xaml.window"/>
    private void OnChanged(AppWindow sender, AppWindowChangedEventArgs args) {
        // Position captured when the window changes. This is useful to catch a transition into or out of the normal movable window.
        if (args.DidPositionChange) {
            // The presenter kind and overlapped state are saved on every position change, so the
            // last kind and state seen are what the next launch restores.
            _configurationManager?.SetPersistent(PathApplicationWindowPresenterKind, sender.Presenter.Kind.ToString());
            if (sender.Presenter is OverlappedPresenter presenter) {
                _configurationManager?.SetPersistent(PathApplicationWindowOverlappedPresenterState, presenter.State.ToString());
                // X and Y are saved only in the Restored state. A maximized or minimized window
                // therefore never overwrites the normal-window position that maximize later
                // returns to.
                if (presenter.State == OverlappedPresenterState.Restored) {
                    _configurationManager?.SetPersistent(PathApplicationWindowX, sender.Position.X);
                    _configurationManager?.SetPersistent(PathApplicationWindowY, sender.Position.Y);
                }
            }
        }

        // Size captured when the window changes. This is useful to catch a transition into or out of the normal size window.
        if (args.DidSizeChange) {
            _configurationManager?.SetPersistent(PathApplicationWindowPresenterKind, sender.Presenter.Kind.ToString());
            if (sender.Presenter is OverlappedPresenter presenter) {
                _configurationManager?.SetPersistent(PathApplicationWindowOverlappedPresenterState, presenter.State.ToString());
                // Width and height follow the same rule as position: only normal-window bounds are
                // remembered, never the maximized or minimized size.
                if (presenter.State == OverlappedPresenterState.Restored) {
                    _configurationManager?.SetPersistent(PathApplicationWindowWidth, sender.Size.Width);
                    _configurationManager?.SetPersistent(PathApplicationWindowHeight, sender.Size.Height);
                }
            }
        }
    }

    /// <summary>
    /// Restore the last state remembered by the configuration manager or default to reasonable default.
    /// </summary>
    /// <param name="window">Window which will have its state restored.</param>
    public void RestoreState(AppWindow window) {
        // Default the window position and size.
        Windows.Graphics.RectInt32 rectInt32 = LoadWindowRect();
        // The rectangle is applied before the presenter and maximize are set, so it becomes the
        // normal bounds the window returns to when un-maximized.
        window.MoveAndResize(rectInt32);

        // Determine how much the window was shown last time.
        AppWindowPresenterKind kind = _configurationManager?.GetPersistent(PathApplicationWindowPresenterKind).GetEnum(AppWindowPresenterKind.Default) ?? AppWindowPresenterKind.Default;
        window.SetPresenter(kind);

        // Determine the state of the window last time.
        if (window.Presenter is OverlappedPresenter presenter) {
            // Only a saved Maximized state maximizes. Any other value, including Minimized, a
            // missing value or a null manager, restores the window, so it never starts minimized.
            if (_configurationManager?.GetPersistent(PathApplicationWindowOverlappedPresenterState).GetEnum(OverlappedPresenterState.Restored) == OverlappedPresenterState.Maximized) {
                presenter.Maximize();
            } else {
                presenter.Restore();
            }
        }
    }

    /// <summary>
    /// Return the rectangle that we should place the window initially in size and position.
    /// </summary>
    /// <returns>A rectangle for the x, y, width and height of the window.</returns>
    public Windows.Graphics.RectInt32 LoadWindowRect() {
        // Establish the default position sizes.
        DisplayInfo displayInfo = DeviceDisplay.Current.MainDisplayInfo;
        // Each field falls back on its own when not saved. For example, on a 1920 by 1080 main
        // display with nothing stored, the result is X 100, Y 100, width 1536, height 864. The int
        // cast truncates, so 1366 times 0.8, which is 1092.8, becomes 1092.
        return new() {
            X = _configurationManager?.GetPersistent(PathApplicationWindowX).GetVariant(100) ?? 100,
            Y = _configurationManager?.GetPersistent(PathApplicationWindowY).GetVariant(100) ?? 100,
            Width = _configurationManager?.GetPersistent(PathApplicationWindowWidth).GetVariant((int)(displayInfo.Width * 0.8)) ?? (int)(displayInfo.Width * 0.8),
            Height = _configurationManager?.GetPersistent(PathApplicationWindowHeight).GetVariant((int)(displayInfo.Height * 0.8)) ?? (int)(displayInfo.Height * 0.8)
        };
    }
}
