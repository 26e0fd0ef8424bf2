using System.ComponentModel;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using RenroRix.Services;
using RenroRix.Services.SmartShare;

namespace RenroRix;

/// <summary>
/// The client window: the web front end (from the program folder's <c>web</c> folder) in WebView2, bridged to the
/// hosts by <see cref="IWebViewService"/>. Closing it asks the page first; only its answer hides the window.
/// </summary>
public partial class MainWindow : Window
{
    internal const string WebFolderName = "web";
    internal const string WebHostName = "pcmanager.bratelix.local";
    private const string StartPage = "index.html";
    private bool _closeAllowed;

    internal MainWindow(IWebViewService webViewService)
    {
        WebViewService = webViewService;
        InitializeComponent();
        WebViewService.ClientWindowCloseApproved += OnClientWindowCloseApproved;
        Loaded += OnLoaded;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    public IWebViewService WebViewService { get; }

    /// <summary>Lets the next Close end the window (application exit).</summary>
    internal void AllowClose() => _closeAllowed = true;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        try
        {
            StartupProbe.Mark("webview_init");
            var environment = await WebView2EnvironmentProvider.GetEnvironmentAsync();
            await WebView.EnsureCoreWebView2Async(environment);
            var coreWebView2 = WebView.CoreWebView2;
            await WebViewService.InitAsync(coreWebView2);

            var webFolder = Path.Combine(AppContext.BaseDirectory, WebFolderName);
            if (!File.Exists(Path.Combine(webFolder, StartPage)))
            {
                AppLog.Warn($"Web front end missing: {AppLog.MaskPath(Path.Combine(webFolder, StartPage))}");
            }

            coreWebView2.SetVirtualHostNameToFolderMapping(WebHostName, webFolder, CoreWebView2HostResourceAccessKind.Allow);
            WebViewService.SetTrustedWebOrigin("https://" + WebHostName);
            StartupProbe.SignalOnFirstNavigationCompleted(WebView);
            StartupProbe.Mark("webview_navigate");
            coreWebView2.Navigate($"https://{WebHostName}/{StartPage}");
        }
        catch (Exception ex)
        {
            AppLog.Error("Main window WebView initialization failed", ex);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_closeAllowed)
        {
            e.Cancel = true;
            WebViewService.RequestClientWindowClose();
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        WebViewService.ClientWindowCloseApproved -= OnClientWindowCloseApproved;
        WebViewService.Uninit();
        base.OnClosed(e);
    }

    // The SmartShare host's common and system parts are told when the client window is shown or hidden ({visible}).
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var visible = (bool)e.NewValue;
        Task.Run(async () =>
            {
                if (!SmartShareService.Instance.IsConnected)
                {
                    await SmartShareService.Instance.ConnectAsync().ConfigureAwait(false);
                }

                SmartShareService.Instance.NotifyWindowVisibility(visible);
                await SmartShareService.Instance.NotifySystemWindowVisibilityAsync(visible);
            })
            .ContinueWith(t => AppLog.Warn($"Main window visibility notification failed: {AppLog.MaskMessage(t.Exception?.GetBaseException().Message)}"),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OnClientWindowCloseApproved()
    {
        Dispatcher.BeginInvoke(Hide);
    }
}
