using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Logging;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// 把主机的投屏桌面提示（smartshare.desktop.event.*）、防火墙修复提示和无线修复失败交给通知。
/// </summary>
public static class SmartSharePromptNotificationService
{
    private static readonly AppLogger Log = AppLog.For<SmartSharePromptNotificationLogContext>();
    private static int _initialized;

    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        Join(SmartShareService.Instance,
            item => RunOnUiThread(() => NotificationService.Instance.Show(item)),
            item => RunOnUiThread(() => NotificationService.Instance.Close(item)));
        Log.Info("SmartShare prompt notification service initialized");
    }

    /// <summary>每个主机提示生成一条通知交给 show；防火墙提示在主机收回（show=false）或修复后经 close 关闭。</summary>
    internal static void Join(SmartShareService smartShare, Action<NotificationItem> show, Action<NotificationItem> close)
    {
        void Tell(string title, string content, string? button = null) => show(CreateItem(title, content, button, null, close));

        smartShare.DesktopScreenSharePermissionRequested += deviceName => Tell(Strings.SmartShareDesktopPermissionTitle,
            string.Format(CultureInfo.CurrentCulture, Strings.SmartShareDesktopPermissionContentFormat, deviceName));
        smartShare.DesktopScreenShareConflictRequested += () => Tell(Strings.Func_SmartShareDesktop, Strings.SmartShareDesktopConflict);
        smartShare.DesktopMaxScreenWarningRequested += () => Tell(Strings.Func_SmartShareDesktop, Strings.SmartShareDesktopMaxScreenWarning);
        smartShare.DesktopUnsupportedScreenShareRequested += () => Tell(Strings.Func_SmartShareDesktop, Strings.SmartShareDesktopUnsupported);
        smartShare.DesktopPhoneAppUninstalledRequested += () => Tell(Strings.Func_SmartShareDesktop, Strings.SmartShareDesktopPhoneAppUninstalled);
        smartShare.DesktopApUsedWindowRequested += () => Tell(Strings.Func_SmartShareDesktop, Strings.SmartShareDesktopApUsed);
        smartShare.DesktopPhoneSettingClosedTipRequested += () => Tell(Strings.Func_SmartShareDesktop, Strings.SmartShareDesktopClosed);
        smartShare.DesktopSwitchOffWindowRequested += () =>
            Tell(Strings.SmartShareDesktopClosed, Strings.SmartShareDesktopClosedContent, Strings.SmartShareDesktopClosedButton);
        smartShare.DesktopRunPinAppTipsRequested += type =>
        {
            if (GetRunPinAppTipText(type) is { } text)
            {
                Tell(text.Title, text.Content);
            }
        };
        smartShare.HwRadioRepairFailed += type =>
        {
            var (title, content) = type switch
            {
                HwRadioType.Bluetooth => (Strings.DeviceCenter_BluetoothOff, Strings.DeviceCenter_BluetoothOffDes),
                HwRadioType.Wifi => (Strings.DeviceCenter_WiFiOff, Strings.DeviceCenter_WiFiOffDes),
                _ => (Strings.DeviceCenter_NoWifiBluetooth, Strings.DeviceCenter_WifiBtDes)
            };
            Tell(title, content);
        };

        NotificationItem? firewall = null;
        smartShare.FirewallPromptRepair += visible =>
        {
            if (Interlocked.Exchange(ref firewall, null) is { } shown)
            {
                close(shown);
            }

            if (visible)
            {
                show(firewall = CreateItem(Strings.Firewall_RepairTitle, Strings.Firewall_RepairContent, Strings.Firewall_RepairButton,
                    () => _ = RepairFirewallAsync(), close));
            }
        };
    }

    // showRunPinAppTips 的 type：0 找不到设备，1 账号不同，2 冲突，3 快捷方式已存在。
    private static (string Title, string Content)? GetRunPinAppTipText(int type) => type switch
    {
        0 => (Strings.RunPinAppDeviceNotFoundTitle, Strings.RunPinAppDeviceNotFound),
        1 => (Strings.RunPinAppNotSameAccountTitle, Strings.RunPinAppNotSameAccount),
        2 => (Strings.Func_SmartShareDesktop, Strings.RunPinAppConflict),
        3 => (Strings.Func_SmartShareDesktop, Strings.RunPinAppShortcutAlreadyExist),
        _ => null
    };

    /// <summary>有按钮的提示等用户处理；只有文案的提示 5 秒后自动关闭。</summary>
    private static NotificationItem CreateItem(string title, string content, string? button, Action? onButton, Action<NotificationItem> close)
    {
        var item = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = title,
            Content = content,
            LeftButtonText = button,
            TimeoutSeconds = button is null ? 5 : null,
        };
        item.LeftButtonCommand = new RelayCommand(() =>
        {
            close(item);
            onButton?.Invoke();
        });
        return item;
    }

    private static async Task RepairFirewallAsync()
    {
        if (!await SmartShareService.Instance.RepairFirewallAsync().ConfigureAwait(false))
        {
            Log.Warn("Firewall repair from the prompt failed");
        }
    }

    private static void RunOnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            Log.Warn("SmartShare prompt notification ignored: UI dispatcher unavailable");
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    private sealed class SmartSharePromptNotificationLogContext;
}
