using FENVINIX.ControlApi.Server;
using FENVINIX.Foundation;
using FENVINIX.HControl;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace FENVINIX.ControlApp;

/// <summary>
/// Provides the Blazor component for displaying the application's main user interface and handling UI events.
/// </summary>
/// <remarks>ControlAppFrontEnd is typically used as the root Blazor component for the front-end UI. It coordinates reloading, manages API connections, and interacts with the <see cref="MainPage"/> to expose core functionality to the host platform.</remarks>
[Route("/")]
public class ControlAppFrontEnd : ComponentBase, IDisposable
{
    [Inject]
    private ControlApp _controlApp { get; set; } = null!;
    [Inject]
    private NavigationManager _navigationManager { get; set; } = null!;
    [Inject]
    private IJSRuntime _javaScriptRuntime { get; set; } = null!;

    /// <summary>
    /// Gets or sets the name of the view to display in the control application.
    /// </summary>
    [Parameter]
    public string View { get; set; } = null!;

    /// <summary>
    /// Gets or sets the main page instance associated with the control application UI.
    /// </summary>
    [Parameter]
    public MainPage Page { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "control-app-ui");
        builder.AddAttribute(1, "host", "maui");
        builder.AddAttribute(2, "view", View);
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        // Later renders return here, so the handler hookup and connection setup run once per
        // component instance.
        if (!firstRender)
        {
            return;
        }

        // Removing before adding keeps exactly one Reload handler subscribed even if this runs
        // again.
        _controlApp.ReloadFrontEnd -= Reload;
        _controlApp.ReloadFrontEnd += Reload;

        DotNetObjectReference<ControlApiConnectionForJavaScript> apiConnectionJavaScript;
        // The reference is stored under the page lock because DisposeControlApiConnection may run
        // at the same time.
        lock (Page._syncLock)
        {
            apiConnectionJavaScript = Page._controlApiConnection = DotNetObjectReference.Create(_controlApp.CreateControlApiConnectionForJavaScript(_javaScriptRuntime));
        }

        // The script receives both the .NET reference and the connection id, which it uses to call
        // back into this connection. A failed call is handled here, since nothing observes this
        // method: the script has no connection, so the page's one is released.
        try
        {
            await _javaScriptRuntime.InvokeVoidAsync("dotNetInterop.setControlApiConnection", apiConnectionJavaScript, apiConnectionJavaScript.Value.Connection.Id);
        }
        catch (Exception)
        {
            Page.DisposeControlApiConnection();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _controlApp.ReloadFrontEnd -= Reload;
        // Ending the component also releases the page's connection, which the page allows to
        // happen more than once.
        Page.DisposeControlApiConnection();
    }

    /// <summary>
    /// Reloads the UI and navigates to the root page, disposing existing connections.
    /// </summary>
    public void Reload()
    {
        Page.DisposeControlApiConnection();
        // The true, true arguments force a full load and replace the history entry, so the front
        // end rebuilds and a new first render makes a new connection.
        _navigationManager?.NavigateTo("/", true, true);
    }
}
