using System.Windows;
using System.Windows.Interop;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.Views.SubViews;
using RenroRix.Interop;
using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.Views;

/// <summary>
/// The pad-share edge window: when the mouse meets the screen edge on a pad's side, the host has it show the pads (or
/// the teaching prompt) along that edge; the pad chosen goes back to the host, and the host closes the window.
/// </summary>
internal sealed class PadShareEdgeWindow : Window
{
    private const double LogicalWidth = 240;
    private const double TopPadding = 160;
    private const uint SwpNoActivate = 0x0010;
    private static readonly AppLogger Log = AppLog.For<PadShareEdgeWindow>();
    private readonly SmartShareService _service;

    public PadShareEdgeWindow(SmartShareService service)
    {
        _service = service;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        service.MouseTriggerWindowShow += info => OnHost(() => ShowPage(PageKey.PadShareEdge, info.Devices, info.Direction, info.PositionX));
        service.MouseTriggerPromptWindowShow += info => OnHost(() =>
            ShowPage(PageKey.PadShareEdgeTeaching, IsFromLeft(info.Direction), info.Direction, info.PositionX));
        service.MouseTriggerDeviceAdded += device => OnHost(() => (Content as PadShareEdgePage)?.AddOrUpdateDevice(device));
        service.MouseTriggerDeviceLost += deviceId => OnHost(() => (Content as PadShareEdgePage)?.RemoveDevice(deviceId));
        service.MouseTriggerWindowClose += () => OnHost(() =>
        {
            Hide();
            Content = null;
        });
    }

    // The host names the edge as a monitor position.
    private static bool IsFromLeft(int direction) =>
        (MiracastMonitorPosition)direction is MiracastMonitorPosition.LeftTop or MiracastMonitorPosition.Left or MiracastMonitorPosition.LeftBottom;

    private void OnHost(Action action)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(action);
    }

    private void ShowPage(PageKey key, object parameter, int direction, long positionX)
    {
        var page = PageFactory.Create(key, parameter);
        if (page is PadShareEdgePage edgePage)
        {
            edgePage.OnConfirmShare = deviceId => _ = ConfirmAsync(deviceId);
        }

        Content = page;
        if (!PadShareEdgeWindowShowPolicy.CanShow(ApplyBounds(IsFromLeft(direction), positionX), animationCancelled: false))
        {
            Log.Warn($"PadShareEdge window not shown: page={key}, direction={direction}");
            return;
        }

        Show();
        Log.Info($"PadShareEdge window shown: page={key}, direction={direction}");
    }

    // In physical pixels of the monitor at the trigger: the window moves there first to take that monitor's DPI.
    private bool ApplyBounds(bool fromLeft, long positionX)
    {
        ControlCenterDpiDiagnostics.EnsureCurrentThreadPerMonitorV2("padshare-edge");
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        var work = System.Windows.Forms.Screen.FromPoint(
            new System.Drawing.Point((int)positionX, System.Windows.Forms.Cursor.Position.Y)).WorkingArea;
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, work.Left, work.Top, 0, 0, NativeMethods.SWP_NOSIZE | SwpNoActivate);
        var bounds = PadShareEdgeWindowBoundsCalculator.Calculate(
            new PadShareEdgeWorkArea(work.Left, work.Top, work.Right, work.Bottom),
            positionX,
            fromLeft,
            LogicalWidth,
            TopPadding,
            ControlCenterWindowPlacement.GetDpiForWindow(hwnd) / 96d);
        return NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST,
            (int)bounds.Left, (int)bounds.Top, (int)bounds.Width, (int)bounds.Height, SwpNoActivate);
    }

    private async Task ConfirmAsync(string deviceId)
    {
        try
        {
            var confirmed = await _service.ConfirmPadShareMouseAsync(deviceId);
            Log.Info($"PadShareEdge confirm sent: ok={confirmed}");
        }
        catch (Exception ex)
        {
            Log.Warn($"PadShareEdge confirm failed: {AppLog.MaskMessage(ex.Message)}");
        }
    }
}
