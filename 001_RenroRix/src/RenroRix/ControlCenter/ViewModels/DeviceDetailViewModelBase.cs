/*
 * Shows a device toast for three seconds, then hides it. ShowDeviceToast replaces any pending
 * timeout with a new CancellationTokenSource and starts HideDeviceToastAsync, which waits and then
 * hides the toast on the WPF dispatcher. Only the source still stored in _deviceToastTimeout may
 * hide it, and Dispose cancels that source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Localization;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.ViewModels;

public abstract partial class DeviceDetailViewModelBase : ObservableObject, IDisposable
{
    [ObservableProperty]
    private bool _deviceToastVisible;

    [ObservableProperty]
    private bool _ringToastVisible;

    [ObservableProperty]
    private string _deviceToastText = string.Empty;

    [ObservableProperty]
    private string _ringToastText = string.Empty;

    private CancellationTokenSource? _deviceToastTimeout;

    protected void ShowDeviceToast(string text)
    {
        // Blank text leaves the current toast and its timer unchanged.
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Cancelling first keeps the old timer from hiding the new toast early: showing at 0s and
        // again at 2s hides it at 5s, not 3s.
        CancelDeviceToastTimeout();
        DeviceToastText = text;
        DeviceToastVisible = true;
        var timeout = new CancellationTokenSource();
        _deviceToastTimeout = timeout;
        _ = HideDeviceToastAsync(timeout);
    }

    private async Task HideDeviceToastAsync(CancellationTokenSource timeout)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), timeout.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;

        dispatcher.BeginInvoke(() =>
        {
            // A timer that finished just as a newer toast replaced it no longer matches the field,
            // so it leaves the newer toast visible.
            if (!ReferenceEquals(_deviceToastTimeout, timeout))
                return;
            _deviceToastTimeout = null;
            timeout.Dispose();
            DeviceToastVisible = false;
        });
    }

    private void CancelDeviceToastTimeout()
    {
        // Exchange reads and clears the field in one step, so two callers can't both cancel and
        // dispose the same source.
        var timeout = Interlocked.Exchange(ref _deviceToastTimeout, null);
        if (timeout is null)
            return;
        timeout.Cancel();
        timeout.Dispose();
    }

    public virtual void Dispose()
    {
        CancelDeviceToastTimeout();
        GC.SuppressFinalize(this);
    }
}
