// Stand-in for the Sentry.Maui package (UseSentry and its options), which is not served here. Written from
// this repo's caller only (MauiProgram.CreateMauiApp): the options it sets, handed on to the served Sentry
// package when they are usable.
using Microsoft.Maui.Hosting;

namespace Sentry.Maui;

/// <summary>The error-reporting options MauiProgram sets.</summary>
public class SentryMauiOptions : SentryOptions
{
    /// <summary>Screenshots are never taken here: there is no screen.</summary>
    public bool AttachScreenshot { get; set; }
}

public static class SentryMauiAppBuilderExtensions
{
    /// <summary>
    /// Applies the options and starts the served Sentry SDK, only when the DSN is a valid absolute URI
    /// (a placeholder DSN is not, and the SDK throws on it); without it SentrySdk calls do nothing.
    /// </summary>
    public static MauiAppBuilder UseSentry(this MauiAppBuilder builder, Action<SentryMauiOptions> configureOptions)
    {
        var options = new SentryMauiOptions();
        configureOptions?.Invoke(options);
        if (Uri.TryCreate(options.Dsn, UriKind.Absolute, out _))
        {
            SentrySdk.Init(options);
        }
        return builder;
    }
}
