/*
 * Keeps a device's auto-connect-car flag in step with the SmartShare service. The constructor
 * subscribes to the device model's change events and starts reading the stored setting, which is
 * then written into the model. After that, each change to that one property is sent back to the
 * service. Errors in either direction are only logged as warnings.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using RenroRix.ControlCenter.Models;
using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.ViewModels;

public class CarDeviceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// True only while the loaded value is written into the model, so the change event it raises is
    /// not sent back to the service.
    /// </summary>
    private bool _suppressWrite;

    public DeviceModel Device { get; }

    public CarDeviceViewModel(DeviceModel device)
    {
        Device = device;
        Device.PropertyChanged += OnDevicePropertyChanged;

        // Not awaited: the constructor returns before the value arrives, and the method catches
        // its own exceptions.
        _ = LoadAutoConnectStateAsync();
    }

    private async System.Threading.Tasks.Task LoadAutoConnectStateAsync()
    {
        try
        {
            bool enabled = await SmartShareService.Instance.GetAutoConnectCarAsync();
            _suppressWrite = true;
            try
            {
                Device.IsAutoConnectCarEnabled = enabled;
            }
            finally
            {
                _suppressWrite = false;
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"GetAutoConnectCarAsync failed: {ex.Message}");
        }
    }

    private async void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressWrite)
            return;

        if (e.PropertyName != nameof(DeviceModel.IsAutoConnectCarEnabled))
            return;

        try
        {
            bool success = await SmartShareService.Instance.SetAutoConnectCarAsync(Device.IsAutoConnectCarEnabled);
            if (!success)
                _log.Warn("SetAutoConnectCarAsync returned false");
        }
        catch (Exception ex)
        {
            _log.Warn($"SetAutoConnectCarAsync failed: {ex.Message}");
        }
    }

    private static readonly AppLogger _log = AppLog.For<CarDeviceViewModel>();

    public void Dispose()
    {
        Device.PropertyChanged -= OnDevicePropertyChanged;
        GC.SuppressFinalize(this);
    }
}
