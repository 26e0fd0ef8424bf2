/*
 * Creates the single WebView2 environment the app shares, and starts it at most once. Callers
 * either await it or call Prewarm to start creation early. The environment uses a user-data folder
 * under the app's data directory, browser arguments from the debug settings, and a custom "mi"
 * scheme.
 */
using Microsoft.Web.WebView2.Core;
using RenroRix.Common;
using RenroRix.Settings;

namespace RenroRix;

internal static class WebView2EnvironmentProvider
{
    /// <summary>
    /// Lazy in its default thread-safe mode runs CreateEnvironmentAsync once, and every caller gets
    /// the same task, including a faulted one.
    /// </summary>
    private static readonly Lazy<Task<CoreWebView2Environment>> EnvironmentTask =
        new(CreateEnvironmentAsync);

    public static Task<CoreWebView2Environment> GetEnvironmentAsync() => EnvironmentTask.Value;

    /// <summary>
    /// Starts creating the environment without waiting, so a later GetEnvironmentAsync finds it
    /// already in progress or finished.
    /// </summary>
    public static void Prewarm() => _ = EnvironmentTask.Value;

    private static Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        var userData = AppDataPaths.WebView2Directory;
        Directory.CreateDirectory(userData);
        var debugSettings = WebViewDebugSettings.Current;
        var additionalBrowserArguments = debugSettings.AdditionalBrowserArguments;
        const bool enableTrackingPrevention = false;
        var options = new CoreWebView2EnvironmentOptions(
            additionalBrowserArguments,
            null,
            null,
            enableTrackingPrevention,
            new List<CoreWebView2CustomSchemeRegistration>
            {
                new CoreWebView2CustomSchemeRegistration("mi")
                {
                    // The "mi" scheme is treated as a secure origin and has an authority part in
                    // its URIs.
                    TreatAsSecure = true,
                    HasAuthorityComponent = true
                }
            });
        if (debugSettings.CdpEnabled)
        {
            AppLog.Info($"WebView CDP endpoint enabled on 127.0.0.1:{debugSettings.CdpPort}");
        }
        // A null browser folder makes WebView2 use the installed runtime, and the user-data folder
        // created above holds the profile.
        return CoreWebView2Environment.CreateAsync(null, userData, options);
    }
}
