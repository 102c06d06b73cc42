using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Handlers;

namespace FENVINIX.Maui
{
    public static class DisableZoomControlExtensions
    {
        public static void DisableZoomControl(this BlazorWebView blazorWebView)
        {
#if WINDOWS
            // The native WebView2 exists only after a handler is attached, so this waits for
            // HandlerChanged; a detached, null handler is skipped.
            blazorWebView.HandlerChanged += (sender, args) =>
            {
                var webView = blazorWebView.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
                if (webView is not null)
                {
                    // Browser settings are reachable only once CoreWebView2 has initialized.
                    webView.CoreWebView2Initialized += (senderIn, argsIn) =>
                    {
                        if (senderIn.CoreWebView2 is not null)
                        {
                            senderIn.CoreWebView2.Settings.IsZoomControlEnabled = false;
                        }
                    };
                }
            };
#endif
        }
    }
}
