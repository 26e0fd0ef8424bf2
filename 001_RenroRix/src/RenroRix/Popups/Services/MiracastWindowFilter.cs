/*
 * Filters, loads with retries, and tracks the closing of a Miracast window list. Filter drops
 * windows with a blank or listed title, a zero handle, or a handle that fails the availability
 * test. MiracastWindowListLoader calls an injected load function until it returns a non-empty list
 * or its delay schedule runs out, reporting each attempt to an optional callback.
 * MiracastWindowSelectCloseCoordinator records why the selector closed and, only for a user
 * dismissal without a connection, starts the cancel function once.
 */
using System.Runtime.InteropServices;
using RenroRix.Services.SmartShare;

namespace RenroRix.Popups.Services;

internal static class MiracastWindowFilter
{
    /// <summary>
    /// Ordinal comparison makes matching exact and case-sensitive; a window whose title is in this
    /// set is never kept.
    /// </summary>
    private static readonly HashSet<string> BlacklistedWindowTitles = new(StringComparer.Ordinal)
    {
        "MivoLiaBaseWindow",
        "PcClipboardMainWindow",
        "DragWindow",
        "BratelixPcControlCenterWindow"
    };

    public static IReadOnlyList<MiracastWindowInfo> Filter(
        IReadOnlyList<MiracastWindowInfo> windows,
        Func<nint, bool>? isWindowAvailable = null)
    {
        if (windows.Count == 0)
            return [];

        // A caller-supplied check replaces the Win32 test, which requires the handle to name an
        // existing, visible window.
        isWindowAvailable ??= IsWindowAvailable;
        return windows
            .Where(window => !ShouldExclude(window, isWindowAvailable))
            .ToArray();
    }

    private static bool ShouldExclude(MiracastWindowInfo window, Func<nint, bool> isWindowAvailable)
    {
        if (string.IsNullOrWhiteSpace(window.WindowTitle) ||
            BlacklistedWindowTitles.Contains(window.WindowTitle))
        {
            return true;
        }

        var hwnd = new IntPtr((long)window.Hwnd);
        return hwnd == IntPtr.Zero || !isWindowAvailable(hwnd);
    }

    private static bool IsWindowAvailable(nint hwnd)
    {
        return IsWindow(hwnd) && IsWindowVisible(hwnd);
    }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);
}

internal readonly record struct MiracastWindowListAttempt(
    int Attempt,
    int WindowCount,
    TimeSpan? RetryDelay);

internal sealed class MiracastWindowListLoader
{
    /// <summary>
    /// With these three delays a load is tried at most four times, waiting 300, 500 and 800 ms
    /// between tries (1.6 s in total).
    /// </summary>
    internal static IReadOnlyList<TimeSpan> DefaultRetryDelays { get; } =
    [
        TimeSpan.FromMilliseconds(300),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(800)
    ];

    private readonly Func<CancellationToken, Task<IReadOnlyList<MiracastWindowInfo>>> _loadAsync;
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    private readonly IReadOnlyList<TimeSpan> _retryDelays;

    public MiracastWindowListLoader(
        Func<CancellationToken, Task<IReadOnlyList<MiracastWindowInfo>>> loadAsync,
        IReadOnlyList<TimeSpan>? retryDelays = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null)
    {
        ArgumentNullException.ThrowIfNull(loadAsync);
        _loadAsync = loadAsync;
        _retryDelays = retryDelays ?? DefaultRetryDelays;
        _delayAsync = delayAsync ?? Task.Delay;
    }

    public async Task<IReadOnlyList<MiracastWindowInfo>> LoadAsync(
        Action<MiracastWindowListAttempt>? attemptCompleted = null,
        CancellationToken cancellationToken = default)
    {
        var attempt = 1;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var windows = await _loadAsync(cancellationToken).ConfigureAwait(false);
            // Checked again after the load so that a result arriving after cancellation is not
            // returned.
            cancellationToken.ThrowIfCancellationRequested();

            if (windows.Count > 0)
            {
                attemptCompleted?.Invoke(new MiracastWindowListAttempt(
                    attempt,
                    windows.Count,
                    null));
                return windows;
            }

            // Attempt n waits on delay n-1; with the default three delays an empty fourth attempt
            // gives index 3, past the end, so the callback gets (4, 0, null) and the empty list is
            // returned rather than an exception.
            var retryIndex = attempt - 1;
            if (retryIndex >= _retryDelays.Count)
            {
                attemptCompleted?.Invoke(new MiracastWindowListAttempt(attempt, 0, null));
                return windows;
            }

            var retryDelay = _retryDelays[retryIndex];
            // A non-null RetryDelay in the report means another attempt follows that wait; with
            // Task.Delay, cancelling during the wait throws.
            attemptCompleted?.Invoke(new MiracastWindowListAttempt(
                attempt,
                0,
                retryDelay));
            await _delayAsync(retryDelay, cancellationToken).ConfigureAwait(false);
            attempt++;
        }
    }
}

internal sealed class MiracastWindowSelectCloseCoordinator
{
    private static readonly AppLogger _log = AppLog.For<MiracastWindowSelectCloseCoordinator>();

    private readonly Func<Task<bool>> _cancelAsync;
    private Task? _cancelTask;
    /// <summary>
    /// Starts as UserDismissed, the enum's zero value, so any close not preceded by ConfirmWindow
    /// or CloseFromRuntime counts as a user dismissal.
    /// </summary>
    private CloseReason _closeReason;
    private bool _isClosed;

    internal event Action<ulong>? WindowConfirmed;
    internal event Action? CloseRequested;

    internal MiracastWindowSelectCloseCoordinator(Func<Task<bool>> cancelAsync)
    {
        _cancelAsync = cancelAsync ?? throw new ArgumentNullException(nameof(cancelAsync));
    }

    internal void ConfirmWindow(ulong hwnd)
    {
        // Only the first confirmation counts, and none after a runtime close, since either leaves
        // the reason other than UserDismissed.
        if (_isClosed || _closeReason != CloseReason.UserDismissed)
            return;

        _closeReason = CloseReason.Confirmed;
        WindowConfirmed?.Invoke(hwnd);
        // A WindowConfirmed handler may already have closed the selector through OnClosed, in
        // which case no second close request is raised.
        if (!_isClosed)
            CloseRequested?.Invoke();
    }

    internal void CloseFromRuntime()
    {
        if (_isClosed)
            return;

        _closeReason = CloseReason.Runtime;
        CloseRequested?.Invoke();
    }

    internal void RequestClose()
    {
        if (!_isClosed)
            CloseRequested?.Invoke();
    }

    internal Task? OnClosed(bool isConnected)
    {
        // Repeated calls return the task from the first close, or null if none was started,
        // without logging or cancelling again.
        if (_isClosed)
            return _cancelTask;

        _isClosed = true;
        // Only a user dismissal with no connection starts cancellation; any other close returns
        // null.
        var requestCancel = _closeReason == CloseReason.UserDismissed && !isConnected;
        _log.Info(
            $"Miracast window selector closed: reason={_closeReason}, " +
            $"isConnected={isConnected}, cancelRequested={requestCancel}");
        return requestCancel ? _cancelTask = CancelAsync() : null;
    }

    /// <summary>
    /// Catches every exception and logs it with a masked message, so the returned task does not
    /// fault; a false result is logged as a rejection.
    /// </summary>
    private async Task CancelAsync()
    {
        try
        {
            var result = await _cancelAsync().ConfigureAwait(false);
            if (!result)
            {
                _log.Warn(
                    "Miracast cancel request was rejected when window selector closed");
            }
        }
        catch (Exception ex)
        {
            _log.Warn(
                $"Miracast cancel request failed when window selector closed: " +
                $"errorType={ex.GetType().Name}, error={AppLog.MaskMessage(ex.Message)}");
        }
    }

    private enum CloseReason
    {
        UserDismissed,
        Confirmed,
        Runtime
    }
}
