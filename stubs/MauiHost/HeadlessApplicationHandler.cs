// Stand-in for the MAUI platform's application handler (no screen here). Windows the app opens are created from
// the app and get Created and Activated; one window is active at a time, so activating another deactivates it
// first, as a platform does; a closed window gets Deactivated (if active) and Destroying.
using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace MauiHost;

public class HeadlessApplicationHandler : ApplicationHandler
{
    public static readonly CommandMapper<IApplication, ApplicationHandler> HeadlessCommandMapper = new(CommandMapper)
    {
        [nameof(IApplication.OpenWindow)] = (handler, application, argument) =>
            ((HeadlessApplicationHandler)handler).Open(application.CreateWindow(new ActivationState(handler.MauiContext, (argument as OpenWindowRequest)?.State))),
        [nameof(IApplication.ActivateWindow)] = (handler, application, argument) => ((HeadlessApplicationHandler)handler).Activate((IWindow)argument),
        [nameof(IApplication.CloseWindow)] = (handler, application, argument) => ((HeadlessApplicationHandler)handler).Close((IWindow)argument),
    };

    private IWindow _active;

    public HeadlessApplicationHandler() : base(Mapper, HeadlessCommandMapper)
    {
    }

    protected override object CreatePlatformElement() => new object();

    public void Open(IWindow window)
    {
        window.Created();
        Activate(window);
    }

    public void Activate(IWindow window)
    {
        if (ReferenceEquals(window, _active))
        {
            return;
        }
        _active?.Deactivated();
        _active = window;
        window.Activated();
    }

    public void Close(IWindow window)
    {
        if (ReferenceEquals(window, _active))
        {
            _active = null;
            window.Deactivated();
        }
        window.Destroying();
    }
}
