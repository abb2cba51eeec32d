/*
 * Implements OidcClient's IBrowser with a WPF window holding a WebView2. InvokeAsync shows the
 * window at StartUrl and then waits on a TaskCompletionSource. The redirect, the window closing
 * and the timeout each try to complete it, and whichever comes first decides the result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using IdentityModel.OidcClient.Browser;
using Microsoft.Web.WebView2.Wpf;

namespace PluginZoom;

/// <summary>
/// Shows the login page in a window of its own and ends when the page sends the browser to the
/// redirect address; closing the window or the timeout ends the login as cancelled.
/// </summary>
public class WebViewBrowser : IBrowser
{
    private readonly string _title;
    private readonly int _width;
    private readonly int _height;

    public WebViewBrowser(string title, int width, int height)
    {
        _title = title;
        _width = width;
        _height = height;
    }

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        var result = new TaskCompletionSource<BrowserResult>();
        var webView = new WebView2();
        var window = new Window { Title = _title, Width = _width, Height = _height, Content = webView };

        webView.NavigationStarting += (sender, e) =>
        {
            // The match is by prefix and ignores case, so a redirect that carries a query string
            // (the code and state) still matches EndUrl.
            if (!e.Uri.StartsWith(options.EndUrl, StringComparison.OrdinalIgnoreCase)) return;

            // Cancelling stops the browser from loading the redirect address. The Close below then
            // fires Closed, whose UserCancel is dropped because the result is already set.
            e.Cancel = true;
            result.TrySetResult(new BrowserResult { ResultType = BrowserResultType.Success, Response = e.Uri });
            window.Close();
        };
        window.Closed += (sender, e) =>
            result.TrySetResult(new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "Window closed" });

        window.Show();
        webView.Source = new Uri(options.StartUrl);

        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(options.Timeout);
            using (timeout.Token.Register(() =>
                   {
                       result.TrySetResult(new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "Timeout" });
                       // The token callback can run off the UI thread, so the close goes through
                       // the window's dispatcher. Cancellation of the caller's own token also
                       // lands here and is reported as Timeout.
                       window.Dispatcher.Invoke(window.Close);
                   }))
            {
                return await result.Task;
            }
        }
    }
}
