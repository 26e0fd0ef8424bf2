/*
 * View model for a popup that lists windows the user can cast to a Miracast device. Each load
 * cancels any earlier load, fetches the window list through a loader that retries and reports each
 * attempt for logging, filters the result and fills the bound collection. Thumbnails and icons are
 * then fetched concurrently. Picking a window confirms it through the close coordinator at once.
 * Cancel asks that coordinator to close, and the coordinator is built with a callback that cancels
 * the runtime session for this device.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Models;
using RenroRix.Popups.Models;
using RenroRix.Popups.Services;
using RenroRix.Resources;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;

namespace RenroRix.Popups.ViewModels;

public partial class MiracastWindowSelectViewModel : ObservableObject
{
    private static readonly AppLogger _log = AppLog.For<MiracastWindowSelectViewModel>();
    private readonly ImageSource _fallbackPreview;
    private readonly MiracastWindowListLoader _windowListLoader;
    /// <summary>
    /// Each load replaces this source, so a new load or StopLoading cancels the load still in
    /// flight.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// CanConfirm and ShowEmptyState both read this flag, so both are notified whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    private bool _hasWindows;

    [ObservableProperty]
    private string _statusText = Strings.Miracast_WindowSelectLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private MiracastWindowModel? _selectedWindow;

    public DeviceModel Device { get; }
    internal MiracastWindowSelectCloseCoordinator CloseCoordinator { get; }
    public string Description => "屏幕所有内容均在“" + Device.Name + "”上显示";
    /// <summary>
    /// The empty state shows only after loading ends with no windows. While a load runs it stays
    /// hidden, even with an empty list.
    /// </summary>
    public bool ShowEmptyState => !IsLoading && !HasWindows;
    public bool CanConfirm => !IsLoading && SelectedWindow is not null;

    public ObservableCollection<MiracastWindowModel> WindowCollection { get; } = new();

    /// <summary>
    /// Subscriptions go straight to the coordinator, so the coordinator raises these events and
    /// this class never does.
    /// </summary>
    public event Action? CloseRequested
    {
        add => CloseCoordinator.CloseRequested += value;
        remove => CloseCoordinator.CloseRequested -= value;
    }

    public event Action<ulong>? WindowConfirmed
    {
        add => CloseCoordinator.WindowConfirmed += value;
        remove => CloseCoordinator.WindowConfirmed -= value;
    }

    public MiracastWindowSelectViewModel(DeviceModel device)
    {
        Device = device;
        // The coordinator gets a callback that cancels the runtime session for this device. When
        // it runs is up to the coordinator.
        CloseCoordinator = new MiracastWindowSelectCloseCoordinator(() =>
            MiracastRuntimeService.Instance.CancelAsync(Device.Id));
        // The fallback image is loaded once and shared by every window model.
        _fallbackPreview = LoadFallbackPreview();
        _windowListLoader = new MiracastWindowListLoader(
            MiracastRuntimeService.Instance.GetWindowListAsync);
    }

    public Task LoadAsync()
    {
        return LoadAsync("initial");
    }

    private async Task LoadAsync(string trigger)
    {
        // The previous load keeps its own token, so it sees this cancellation at its next check.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var cancellationToken = _loadCts.Token;

        // State is reset before the first await so the view shows loading and keeps no selection
        // from an older list.
        IsLoading = true;
        HasWindows = false;
        SelectedWindow = null;
        WindowCollection.Clear();
        StatusText = Strings.Miracast_WindowSelectLoading;

        try
        {
            var stopwatch = Stopwatch.StartNew();
            var windows = await _windowListLoader.LoadAsync(
                attempt =>
                {
                    // A count above zero means success. A set RetryDelay means another attempt
                    // follows. Otherwise this was the last attempt and it was still empty.
                    if (attempt.WindowCount > 0)
                    {
                        _log.Info(
                            $"Miracast window list loaded: trigger={trigger}, attempt={attempt.Attempt}, " +
                            $"count={attempt.WindowCount}, elapsed={stopwatch.ElapsedMilliseconds}ms, " +
                            $"device={AppLog.MaskDeviceId(Device.Id)}");
                    }
                    else if (attempt.RetryDelay is { } retryDelay)
                    {
                        _log.Warn(
                            $"Miracast window list empty, retrying: trigger={trigger}, attempt={attempt.Attempt}, " +
                            $"retryDelay={retryDelay.TotalMilliseconds:0}ms, elapsed={stopwatch.ElapsedMilliseconds}ms, " +
                            $"device={AppLog.MaskDeviceId(Device.Id)}");
                    }
                    else
                    {
                        _log.Warn(
                            $"Miracast window list remained empty: trigger={trigger}, attempts={attempt.Attempt}, " +
                            $"elapsed={stopwatch.ElapsedMilliseconds}ms, device={AppLog.MaskDeviceId(Device.Id)}");
                    }
                },
                cancellationToken);
            // A load that was replaced while awaiting stops here, before it can change the
            // collection that now belongs to the newer load.
            cancellationToken.ThrowIfCancellationRequested();

            var candidateWindows = MiracastWindowFilter.Filter(windows);
            _log.Info(
                $"Miracast window list filtered: sourceCount={windows.Count}, " +
                $"candidateCount={candidateWindows.Count}, device={AppLog.MaskDeviceId(Device.Id)}");

            // Each model gets its position in the filtered list along with the shared fallback
            // preview.
            foreach (var (window, index) in candidateWindows.Select((value, i) => (value, i)))
            {
                WindowCollection.Add(new MiracastWindowModel(window, index, _fallbackPreview));
            }

            HasWindows = WindowCollection.Count > 0;
            StatusText = HasWindows
                ? string.Format(Strings.Miracast_WindowSelectDescription, Device.Name)
                : Strings.Miracast_WindowSelectEmpty;

            // Each preview task handles its own errors, so one bad capture does not fail the load
            // or clear the list.
            await Task.WhenAll(
                WindowCollection.Select(window => LoadPreviewAndIconAsync(window, cancellationToken)));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Windows added before the failure stay in the collection, even though HasWindows is
            // set to false.
            _log.Error(ex, $"Load Miracast window list failed, device={AppLog.MaskDeviceId(Device.Id)}");
            StatusText = "获取窗口列表失败，请稍后重试";
            HasWindows = false;
        }
        finally
        {
            // Only a load that was not cancelled clears IsLoading. A replaced load leaves the flag
            // to its successor, and after StopLoading it stays true.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsLoading = false;
            }
        }
    }

    [RelayCommand]
    private void SelectWindow(MiracastWindowModel? window)
    {
        // A null command parameter is ignored.
        if (window is null)
        {
            return;
        }

        SelectedWindow = window;
        OnPropertyChanged(nameof(CanConfirm));
        _log.Info(
            $"Miracast window selected for immediate confirmation: hasWindowHandle={window.Hwnd != 0UL}, " +
            $"device={AppLog.MaskDeviceId(Device.Id)}");
        // Selecting a window confirms it at once, with no separate Confirm step. The handle may be
        // zero, which the log records.
        CloseCoordinator.ConfirmWindow(window.Hwnd);
    }

    [RelayCommand]
    private async Task Refresh()
    {
        await LoadAsync("refresh");
    }

    [RelayCommand]
    private void Confirm()
    {
        // The command does nothing while loading or when no window is selected.
        if (!CanConfirm || SelectedWindow is null)
        {
            return;
        }

        _log.Info(
            $"Miracast window selected: hasWindowHandle={SelectedWindow.Hwnd != 0UL}, " +
            $"device={AppLog.MaskDeviceId(Device.Id)}");
        CloseCoordinator.ConfirmWindow(SelectedWindow.Hwnd);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseCoordinator.RequestClose();
    }

    /// <summary>
    /// This only cancels the load. The token source is disposed by the next LoadAsync.
    /// </summary>
    public void StopLoading()
    {
        _loadCts?.Cancel();
    }

    private static async Task LoadPreviewAndIconAsync(MiracastWindowModel window, CancellationToken cancellationToken)
    {
        try
        {
            // The capture runs off the calling thread. The token only stops work that has not
            // started yet, and a null capture keeps the fallback preview.
            var preview = await Task.Run(() => WindowThumbnailCapture.Capture(window.Hwnd), cancellationToken);
            if (preview is not null)
            {
                window.Preview = preview;
            }

            // The icon is assigned even when the capture returns null.
            var icon = await Task.Run(() => WindowIconCapture.Capture(window.WindowPath), cancellationToken);
            window.WindowIcon = icon;
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Keep fallback resources when one preview or icon fails.
        }
    }

    /// <summary>
    /// OnLoad reads the image fully at EndInit, and Freeze makes it read-only so every model can
    /// share it across threads.
    /// </summary>
    private static ImageSource LoadFallbackPreview()
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/BratelixPCManager;component/Assets/Miracast/TVCastWindow.png");
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
