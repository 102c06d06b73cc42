/*
 * Connects the MAUI application to the host's service provider. The constructor keeps the
 * provider, takes a logger from it, loads the XAML and sets Android keyboard resizing. Each window
 * MAUI asks for is then built by the ControlApp service's WindowsManager.
 */
using System.Diagnostics;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.PlatformConfiguration;
using static Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.Application;
using WindowSoftInputModeAdjust = Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust;

namespace FENVINIX.ControlApp;

using System;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

public partial class App : Microsoft.Maui.Controls.Application
{
    private readonly IServiceProvider _hostServices;
    private readonly ILogger _logger;

    public App(IServiceProvider hostServices)
    {
        _hostServices = hostServices;
        // The logger comes from the container's ILoggerFactory, and the null-conditionals leave it
        // null when the provider or factory is absent.
        _logger = _hostServices?.GetService<ILoggerFactory>()?.CreateLogger<App>();
      _logger.Debug()?.Invoke("");

      InitializeComponent();
                
      // With Resize, the Android window shrinks to make room when the soft keyboard appears,
      // instead of panning the content.
      Application.Current?.On<Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
            }

    protected override Window CreateWindow(IActivationState activationState)
    {
      _logger.Debug()?.Invoke($"Windows Count = {Application.Current.Windows.Count}");
      // Each window gets a fresh GUID string as its identifier.
      return _hostServices.GetService<ControlApp>().WindowsManager.CreateNoOpen(Guid.NewGuid().ToString());
    }
}
