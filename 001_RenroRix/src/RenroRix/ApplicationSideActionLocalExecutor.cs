/*
 * Opens a Control Center view for a local action target on the WPF UI thread and reports success
 * or failure as an ApplicationSideActionResult. ExecuteAsync refuses to run once the application
 * dispatcher is missing or shutting down. It then queues OpenTargetOnUiThread on the dispatcher
 * and converts cancellation and exceptions into failed results. OpenTargetOnUiThread always shows
 * the main panel first and then picks a sub-panel or window from the target.
 */
using System.Windows;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Views;
using RenroRix.Resources;
using RenroRix.Services;

namespace RenroRix;

internal sealed class ApplicationSideActionLocalExecutor
{
    /// <summary>
    /// Shared per-type logger; target values are logged, and exception messages are passed through
    /// AppLog.MaskMessage first.
    /// </summary>
    private static readonly AppLogger Log = AppLog.For<ApplicationSideActionLocalExecutor>();

    /// <summary>
    /// Never throws for dispatcher or UI errors: every failure path returns a Failed result.
    /// Cancellation through the token gives Failed("timeout") rather than a plain failure.
    /// </summary>
    internal async Task<ApplicationSideActionResult> ExecuteAsync(
        LocalActionTarget target,
        CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current;
        // Queuing work on a dispatcher that has begun shutting down would not run it, so these
        // states are rejected early with a logged warning.
        if (dispatcher is null
            || dispatcher.Dispatcher.HasShutdownStarted
            || dispatcher.Dispatcher.HasShutdownFinished)
        {
            Log.Warn($"Execute local action rejected: target={target}, dispatcher unavailable");
            return ApplicationSideActionResult.Failed();
        }

        try
        {
            // InvokeAsync marshals OpenTargetOnUiThread onto the UI thread. WaitAsync lets this
            // await end as soon as the token cancels, even if the UI work has already started and
            // keeps running. Exceptions thrown on the UI thread surface here and reach the general
            // catch.
            return await dispatcher.Dispatcher.InvokeAsync(
                    () => OpenTargetOnUiThread(target),
                    System.Windows.Threading.DispatcherPriority.Normal,
                    cancellationToken)
                .Task.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            Log.Warn($"Execute local action canceled: target={target}");
            return ApplicationSideActionResult.Failed("timeout");
        }
        catch (Exception ex)
        {
            Log.Warn($"Execute local action failed: target={target}, "
                + $"error={AppLog.MaskMessage(ex.Message)}");
            return ApplicationSideActionResult.Failed();
        }
    }

    /// <summary>
    /// Must run on the UI thread. If the target is not handled, ShowPanel has already been called,
    /// so the panel stays visible even though Failed is returned.
    /// </summary>
    private static ApplicationSideActionResult OpenTargetOnUiThread(LocalActionTarget target)
    {
        var window = ControlCenterWindow.GetInstance();
        if (window is null)
        {
            return ApplicationSideActionResult.Failed();
        }

        window.ShowPanel();

        // DeviceCenter, Miracast, HotSpot and KeyboardMouseShare all open the DeviceCenter page.
        // They differ only in title and cluster type, and DeviceCenter passes null for an
        // unfiltered list.
        switch (target)
        {
            case LocalActionTarget.DeviceCenter:
                window.ShowSubPanel(PageKey.DeviceCenter, Strings.DeviceCenter_Title, null);
                break;

            case LocalActionTarget.Miracast:
                window.ShowSubPanel(PageKey.DeviceCenter, Strings.Func_CastScreen, DeviceListClusterType.ForMiracast);
                break;

            case LocalActionTarget.LanviRa:
                window.ShowLanviRaWindow();
                break;

            case LocalActionTarget.SmartShareDesktop:
                window.ShowSmartShareDesktopDeviceList();
                break;

            case LocalActionTarget.HotSpot:
                window.ShowSubPanel(PageKey.DeviceCenter, Strings.Func_HotSpotShare, DeviceListClusterType.ForHotSpot);
                break;

            case LocalActionTarget.KeyboardMouseShare:
                window.ShowSubPanel(
                    PageKey.DeviceCenter,
                    Strings.Func_KeyboardMouseShare,
                    DeviceListClusterType.ForKeyboardMouseShare);
                break;

            default:
                return ApplicationSideActionResult.Failed();
        }

        Log.Info($"Execute local action succeeded: target={target}");
        return ApplicationSideActionResult.Succeeded();
    }
}
