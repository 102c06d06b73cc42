using Microsoft.UI.Xaml;
using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

namespace FENVINIX.ControlApp.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Microsoft.Maui.MauiWinUIApplication
{
    /// <summary>
    /// Initialize the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// MAUI builds its app through this override, so startup configuration lives in MauiProgram and
    /// not in this WinUI shell.
    /// </summary>
    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
