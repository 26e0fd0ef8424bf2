/*
 * Shows and updates desktop notifications for the handoff flow of SmartShareService: an install
 * prompt, an installing-progress item with pause, resume and cancel, a transfer-progress item, and
 * a short toast when preemption fails. Initialize subscribes the handlers once. Each handler first
 * hops to the WPF dispatcher through SwitchToUiThread, and only then touches the static fields
 * that track the items currently shown. Button commands send the user's choice back to
 * SmartShareService through RunHandoffActionAsync. Each item's OnClosed clears the matching field
 * only if that field still points at the item, so a replaced item cannot clear its successor.
 */
using System.Net;
using System.Net.Http;
using System.Windows.Media.Imaging;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

public static class HandoffInstallNotificationService
{
    /// <summary>
    /// The empty nested HandoffInstallNotificationHelper class serves only as the logger's type
    /// argument.
    /// </summary>
    private static readonly AppLogger _log = AppLog.For<HandoffInstallNotificationHelper>();
    /// <summary>
    /// Upper bound on a downloaded icon: 2 MiB, or 2,097,152 bytes. It is checked against
    /// Content-Length and again while streaming.
    /// </summary>
    private const int MaxIconBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Hosts an icon URL may point at, compared case-insensitively by IsIconHostAllowed.
    /// </summary>
    private static readonly string[] AllowedIconHosts = [];
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails the 2xx status check in
    /// ReadBoundedHttpAsync instead of being chased to another host. A stalled request gives up
    /// after 10 seconds.
    /// </summary>
    private static readonly HttpClient _iconHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Guards Initialize so the handlers are attached once and do not fire twice per event.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// The install prompt currently shown; while it is set, further prompt requests are ignored.
    /// </summary>
    private static NotificationItem? _installItem;
    /// <summary>
    /// The installing-progress item currently shown; a new installing request replaces it.
    /// </summary>
    private static NotificationItem? _installingItem;
    /// <summary>
    /// Local pause state of the installing item. The button flips it, and reported status corrects
    /// it.
    /// </summary>
    private static bool _installingPaused;
    /// <summary>
    /// The transfer-progress item currently shown; each show request replaces it.
    /// </summary>
    private static NotificationItem? _transferItem;

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        var smartShare = SmartShareService.Instance;
        smartShare.HandoffShowInstallYybWindow += OnShowInstallYybWindow;
        smartShare.HandoffShowInstallingWindow += OnShowInstallingWindow;
        smartShare.HandoffUpdateInstallingProgress += OnUpdateInstallingProgress;
        smartShare.HandoffCloseInstallingWindow += OnCloseInstallingWindow;
        smartShare.HandoffShowProgressWindow += OnShowProgressWindow;
        smartShare.HandoffHideProgressWindow += OnHideProgressWindow;
        smartShare.HandoffUpdateProgress += OnUpdateProgress;
        smartShare.HandoffPreemtFailed += OnPreemtFailed;
    }

    /// <summary>接续传输进度；主机没有取消传输的接口，取消只关掉这条通知。</summary>
    internal static NotificationItem CreateTransferItem(Action<NotificationItem> close)
    {
        var item = new NotificationItem
        {
            Type = NotificationType.Progress,
            Title = Strings.Handoff_TransferTitle,
            ShowProgress = true,
            LeftButtonText = Strings.Handoff_CancelTransfer,
        };
        // The command captures item itself, so the close callback receives the exact instance that
        // carries the button.
        item.LeftButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => close(item));
        return item;
    }

    internal static void UpdateTransferProgress(NotificationItem item, double transferred, double total)
    {
        // Percent is passed as 0, so the value comes from transferred/total. The text rounds, so
        // 66.6 shows as "67%".
        item.ProgressValue = HandoffInstallNotificationPolicy.GetProgressValue(transferred, total, 0);
        item.ProgressText = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0}%", item.ProgressValue);
    }

    private static void OnShowProgressWindow()
    {
        if (SwitchToUiThread(OnShowProgressWindow))
        {
            return;
        }

        // Closes any previous transfer item first, so at most one is tracked.
        OnHideProgressWindow();
        var item = CreateTransferItem(NotificationService.Instance.Close);
        // Clears the field only if it still refers to this item; the field holds whatever Show
        // returned.
        item.OnClosed = () =>
        {
            if (ReferenceEquals(_transferItem, item))
            {
                _transferItem = null;
            }
        };
        _transferItem = NotificationService.Instance.Show(item);
    }

    private static void OnHideProgressWindow()
    {
        if (SwitchToUiThread(OnHideProgressWindow))
        {
            return;
        }

        if (_transferItem is { } item)
        {
            // Cleared before closing, so later hide or update events find no item.
            _transferItem = null;
            NotificationService.Instance.Close(item);
        }
    }

    private static void OnUpdateProgress(double transferred, double total)
    {
        if (SwitchToUiThread(() => OnUpdateProgress(transferred, total)))
        {
            return;
        }

        // Progress events that arrive while no transfer item is shown are ignored.
        if (_transferItem is { } item)
        {
            UpdateTransferProgress(item, transferred, total);
        }
    }

    private static void OnPreemtFailed(int businessType, int reason)
    {
        if (SwitchToUiThread(() => OnPreemtFailed(businessType, reason)))
        {
            return;
        }

        // Passes timeout 3 to the toast; the business type and reason codes are only logged.
        NotificationService.Instance.ShowToast(Strings.Handoff_TransferTitle, Strings.Handoff_PreemtFailed, timeout: 3);
        _log.Info($"Handoff preempt failure shown: businessType={businessType}, reason={reason}");
    }

    /// <summary>
    /// Returns true when the caller must stop: either the call was queued to run again on the
    /// dispatcher thread, or no application dispatcher exists and the event is dropped with a
    /// warning. Returns false only on the dispatcher thread, where the caller goes on. Handlers
    /// pass themselves in, so the queued call passes this check the second time.
    /// </summary>
    private static bool SwitchToUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            _log.Warn("Handoff UI event dropped: dispatcher unavailable");
            return true;
        }

        if (dispatcher.CheckAccess())
        {
            return false;
        }

        dispatcher.BeginInvoke(action);
        return true;
    }

    private static void OnShowInstallYybWindow(string deviceName, string appName, bool needInstallYyb)
    {
        if (SwitchToUiThread(() => OnShowInstallYybWindow(deviceName, appName, needInstallYyb)))
        {
            return;
        }

        // One install prompt at a time: a repeated request while one is open is dropped, not
        // queued.
        if (_installItem is not null)
        {
            return;
        }

        var text = HandoffInstallNotificationPolicy.GetInstallDialogText(needInstallYyb, deviceName, appName);

        var item = new NotificationItem
        {
            Type = NotificationType.Common,
            Title = text.Title,
            Content = text.Content,
            LeftButtonText = Strings.Common_Cancel,
            RightButtonText = Strings.Handoff_InstallConfirm,
            ShowCloseButton = true,
        };

        // Both buttons close the prompt and report the choice. The flag false declines the
        // download, and true accepts it.
        item.LeftButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            CloseInstallItem(item);
            RunHandoffActionAsync(() => SmartShareService.Instance.DownloadHandoffAppAsync(appName, false), "DownloadHandoffApp(decline)");
        });

        item.RightButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            CloseInstallItem(item);
            RunHandoffActionAsync(() => SmartShareService.Instance.DownloadHandoffAppAsync(appName, true), "DownloadHandoffApp(accept)");
        });

        // _installItem is cleared only here, when the item is reported closed.
        item.OnClosed = () =>
        {
            if (ReferenceEquals(_installItem, item))
            {
                _installItem = null;
            }
        };

        _installItem = item;
        NotificationService.Instance.Show(item);
        _log.Info($"Handoff install prompt shown: app={appName}, needInstallYyb={needInstallYyb}");
    }

    private static void OnShowInstallingWindow(string appName, string icon)
    {
        if (SwitchToUiThread(() => OnShowInstallingWindow(appName, icon)))
        {
            return;
        }

        // A newer installing request replaces the old item instead of being ignored.
        if (_installingItem is not null)
        {
            NotificationService.Instance.Close(_installingItem);
        }

        var item = new NotificationItem
        {
            Type = NotificationType.Progress,
            Title = appName,
            Content = Strings.Handoff_InstallingStatus,
            ShowProgress = true,
            ProgressValue = 0,
            LeftButtonText = Strings.Handoff_PauseDownload,
            ShowCloseButton = true,
        };

        item.LeftButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            // The state is flipped before the host call completes. A failed call is only logged,
            // and later status updates may flip the state back.
            _installingPaused = !_installingPaused;
            item.LeftButtonText = _installingPaused
                ? Strings.Handoff_ResumeDownload
                : Strings.Handoff_PauseDownload;

            // The method group is chosen from the new state: paused calls the pause method, and
            // unpaused calls resume.
            RunHandoffActionAsync(
                _installingPaused
                    ? SmartShareService.Instance.PauseDownloadHandoffAppAsync
                    : SmartShareService.Instance.ResumeDownloadHandoffAppAsync,
                _installingPaused ? "PauseDownloadHandoffApp" : "ResumeDownloadHandoffApp");
        });

        // Closing through the close button also cancels the download. The field is cleared first,
        // so progress updates stop reaching this item.
        item.CloseCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            if (ReferenceEquals(_installingItem, item))
            {
                _installingItem = null;
            }

            RunHandoffActionAsync(SmartShareService.Instance.CancelDownloadHandoffAppAsync, "CancelDownloadHandoffApp");
        });

        item.OnClosed = () =>
        {
            if (ReferenceEquals(_installingItem, item))
            {
                _installingItem = null;
            }
        };

        _installingItem = item;
        // Every new item starts unpaused, which matches its Pause button text.
        _installingPaused = false;
        NotificationService.Instance.Show(item);
        _log.Info("Handoff installing window shown: app=" + appName);

        // Not awaited: the item is shown at once, and the icon is added later if it loads.
        TrySetIconAsync(item, icon);
    }

    private static void OnUpdateInstallingProgress(double transferred, double total, double percent, string status)
    {
        if (SwitchToUiThread(() => OnUpdateInstallingProgress(transferred, total, percent, status)))
        {
            return;
        }

        var item = _installingItem;
        if (item is null)
        {
            return;
        }

        // Example: percent 0, transferred 30, total 120 gives 25 and the text "25%". Percent 40
        // gives 40 whatever the counts are.
        var progressValue = HandoffInstallNotificationPolicy.GetProgressValue(transferred, total, percent);

        item.ProgressValue = progressValue;
        item.ProgressText = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0}%", progressValue);
        item.Content = HandoffInstallNotificationPolicy.GetStatusDisplayText(status);

        // The host status overrides the local toggle. A reported "paused" switches the button to
        // Resume, and any other status switches it back to Pause.
        var isPaused = HandoffInstallNotificationPolicy.IsPausedStatus(status);
        if (isPaused != _installingPaused)
        {
            _installingPaused = isPaused;
            item.LeftButtonText = isPaused
                ? Strings.Handoff_ResumeDownload
                : Strings.Handoff_PauseDownload;
        }
    }

    private static void OnCloseInstallingWindow()
    {
        if (SwitchToUiThread(OnCloseInstallingWindow))
        {
            return;
        }

        var item = _installingItem;
        if (item is null)
        {
            return;
        }

        // Cleared before Close, so OnClosed and later updates find no current item.
        _installingItem = null;
        NotificationService.Instance.Close(item);
        _log.Info("Handoff installing window closed");
    }

    private static void CloseInstallItem(NotificationItem item)
    {
        NotificationService.Instance.Close(item);
    }

    private static void TrySetIconAsync(NotificationItem item, string icon)
    {
        // Blank icon strings are skipped without logging.
        if (string.IsNullOrWhiteSpace(icon))
        {
            return;
        }

        // The returned task is discarded; LoadIconAsync catches and logs its own exceptions.
        LoadIconAsync(item, icon);
    }

    private static async Task LoadIconAsync(NotificationItem item, string icon)
    {
        // Only the scheme and host go into the log, never the full URL. The value stays "unparsed"
        // until the URI parses.
        var iconDesc = "unparsed";
        try
        {
            if (!Uri.TryCreate(icon, UriKind.Absolute, out var uri))
            {
                _log.Warn("Handoff icon load skipped: invalid uri");
                return;
            }

            iconDesc = GetIconLogDescription(uri);
            // Only https is accepted; http, file and other schemes are skipped.
            if (uri.Scheme != Uri.UriSchemeHttps)
            {
                _log.Warn("Handoff icon load skipped: scheme not allowed (" + iconDesc + ")");
                return;
            }

            if (!IsIconHostAllowed(uri.Host))
            {
                _log.Warn("Handoff icon load skipped: host not allowed (" + iconDesc + ")");
                return;
            }

            // After ConfigureAwait(false) the rest may run on a pool thread. That is why the
            // bitmap is built from memory, frozen, and handed to the dispatcher.
            var bytes = await ReadBoundedHttpAsync(uri).ConfigureAwait(false);
            if (bytes is null)
            {
                _log.Warn("Handoff icon load skipped: empty, non-image, redirect, or too large (" + iconDesc + ")");
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed right
            // after.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            using (var stream = new MemoryStream(bytes))
            {
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            // Frozen so the bitmap can be used on the UI thread even though another thread created
            // it.
            bitmap.Freeze();

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return;
            }

            dispatcher.BeginInvoke(() =>
            {
                // Applied only if this is still the current installing item; a replaced or closed
                // item is left alone.
                if (ReferenceEquals(_installingItem, item))
                {
                    item.IconSourceOverride = bitmap;
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure, including HTTP errors, timeouts and decode errors, is logged, and the
            // item keeps no icon.
            _log.Warn(ex, "Handoff icon load failed: " + iconDesc);
        }
    }

    private static string GetIconLogDescription(Uri uri)
    {
        return uri.IsFile ? "file" : uri.Scheme + "://" + uri.Host;
    }

    private static bool IsIconHostAllowed(string host)
    {
        // Exact host match ignoring case; a subdomain of an allowed host does not match.
        foreach (var allowedHost in AllowedIconHosts)
        {
            if (string.Equals(host, allowedHost, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<byte[]?> ReadBoundedHttpAsync(Uri uri)
    {
        // ResponseHeadersRead returns after the headers arrive, so status, type and declared
        // length are checked before any body is read.
        using var response = await _iconHttp.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // Any status outside 200–299, redirects included, yields null.
        if (response.StatusCode is < HttpStatusCode.OK or > (HttpStatusCode)299)
        {
            return null;
        }

        var contentType = response.Content.Headers.ContentType?.MediaType;
        // A missing Content-Type, or one that does not start with "image/", yields null.
        if (contentType is null || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var contentLength = response.Content.Headers.ContentLength;
        // A declared length over the limit stops here. A missing length passes and is bounded by
        // the loop below.
        if (contentLength is > MaxIconBytes)
        {
            return null;
        }

        await using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        // Reads in 80 KiB chunks and stops as soon as the running total exceeds MaxIconBytes, so
        // an oversized body is never read to its end.
        while ((read = await body.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxIconBytes)
            {
                return null;
            }
        }

        // An empty body yields null, like the other rejections.
        return buffer.Length == 0 ? null : buffer.ToArray();
    }

    /// <summary>
    /// Being async void, it cannot be awaited by callers. Exceptions and a false result are both
    /// only logged, never rethrown.
    /// </summary>
    private static async void RunHandoffActionAsync(System.Func<Task<bool>> action, string actionName)
    {
        try
        {
            if (!await action().ConfigureAwait(true))
            {
                _log.Warn("Handoff action failed: " + actionName);
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Handoff action failed: " + actionName);
        }
    }

    private class HandoffInstallNotificationHelper
    {
    }
}
