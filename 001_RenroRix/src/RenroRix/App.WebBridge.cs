using RenroRix.Services;
using RenroRix.Services.SmartShare;

namespace RenroRix;

// The start's web part: the bridge service, the main window that hosts it, and the SmartShare host, which is joined
// only once the privacy agreement allows it.
public partial class App
{
    private async void StartWebBridge()
    {
        var webViewService = new WebViewService(privacyRefused: () => Dispatcher.BeginInvoke(ExitApplication));
        _webViewService = webViewService;
        _mainWindow = new MainWindow(webViewService);
        MainWindow = _mainWindow;
        webViewService.PrivacyAccepted += OnPrivacyAccepted;
        webViewService.PrivacyAccepted += webViewService.StartIotStateRefresh;
        webViewService.StartBackgroundServices();
        webViewService.StartAutoRunDiskSpaceReminderCheck();
        webViewService.StartBatteryNotOriginalStartupCheck();

        try
        {
            await webViewService.InitializePrivacyAsync();
        }
        catch (Exception ex)
        {
            Log.Warn($"Privacy state refresh failed: {AppLog.MaskMessage(ex.Message)}");
        }

        SmartShareService.Instance.SetPrivacyAllowed(webViewService.IsPrivacyAccepted);
        if (webViewService.IsPrivacyAccepted)
        {
            webViewService.StartIotStateRefresh();
        }

        await SmartShareService.InitializeAsync();
    }

    private void OnPrivacyAccepted()
    {
        SmartShareService.Instance.SetPrivacyAllowed(true);
        _ = SmartShareService.InitializeAsync();
    }
}
