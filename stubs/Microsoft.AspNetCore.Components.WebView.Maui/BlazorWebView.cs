// Stand-in for the MAUI BlazorWebView control (Microsoft.AspNetCore.Components.WebView.Maui), which is not
// served here. Written from this repo's callers only (MainPage.xaml, MainPage.xaml.cs, MauiProgram,
// DisableZoomControlExtensions): the control and its root components as XAML sets them, no renderer.
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>The web view that hosts the Blazor root components; nothing is rendered here.</summary>
public class BlazorWebView : View
{
    public string HostPage { get; set; }

    public ObservableCollection<RootComponent> RootComponents { get; } = new();
}

/// <summary>A Blazor component placed at a CSS selector of the host page.</summary>
public class RootComponent
{
    public string Selector { get; set; }

    public Type ComponentType { get; set; }

    public IDictionary<string, object> Parameters { get; set; }
}

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the served Blazor web view services.</summary>
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }
}
