/*
 * Drives a device detail view's activity slot (icon, text and visibility), showing either a
 * ringing indicator or the device's synergy status. A DeviceRingController owns the ring function
 * item and reports activity, start and failure through callbacks passed at construction. Device
 * property changes and theme changes are marshalled onto the WPF dispatcher before they touch
 * state. While ringing is shown, device refreshes leave the slot alone, so the ringing text is not
 * overwritten. Subclasses extend behaviour through the virtual hook methods.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.ComponentModel;
using System.ComponentModel.Design;
using CommunityToolkit.Mvvm.ComponentModel;
using RenroRix.ControlCenter;
using RenroRix.ControlCenter.Localization;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Views;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.ViewModels;

public abstract partial class RingDeviceViewModelBase : DeviceDetailViewModelBase
{
    private readonly DeviceRingController _ringController;
    /// <summary>
    /// Set only while the controller reports ringing and ShowRingActivityInDeviceStatus allows it
    /// to be shown.
    /// </summary>
    private bool _ringActivityActive;

    [ObservableProperty] private bool _activityVisible;
    [ObservableProperty] private string _activityText = string.Empty;
    [ObservableProperty] private ImageSource? _activityIcon;
    [ObservableProperty] private bool _synergyVisible;

    protected RingDeviceViewModelBase(DeviceModel device)
    {
        Device = device;
        Device.PropertyChanged += OnDevicePropertyChanged;
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;

        _ringController = new DeviceRingController(
            device,
            OnRingActivityChanged,
            OnRingRequestStarted,
            OnRingRequestFailed);

        // The ring item is added here, before any derived constructor body runs, so it comes ahead
        // of items that subclasses append.
        FuncItems.Add(_ringController.Item);
    }

    public DeviceModel Device { get; }
    public ObservableCollection<FuncItemModel> FuncItems { get; } = [];

    public virtual bool BatteryActivitySeparatorVisible => false;
    public FuncItemModel RingItem => _ringController.Item;

    protected bool IsRingActivityActive => _ringActivityActive;
    protected virtual bool ShowRingActivityInDeviceStatus => true;

    protected void RefreshActivityFromDevice()
    {
        // Returning early keeps the ringing icon and text in place until the ring activity ends.
        if (_ringActivityActive)
        {
            return;
        }

        // Synergy shows only with a visible icon and non-blank text; for example, whitespace-only
        // text hides it even when an icon is set.
        SynergyVisible = Device.HasVisibleSynergyIcon && !string.IsNullOrWhiteSpace(Device.SynergyText);
        ActivityIcon = Device.SynergyIcon;
        ActivityText = Device.SynergyText;
        ActivityVisible = SynergyVisible;
        // The separator property has no backing field, so overrides that depend on activity state
        // need this explicit notification.
        OnPropertyChanged(nameof(BatteryActivitySeparatorVisible));
    }

    protected virtual void OnRingRequestStarted()
    {
    }

    protected virtual void OnRingRequestFailed()
    {
    }

    protected virtual void OnDevicePropertyChangedCore(PropertyChangedEventArgs e)
    {
    }

    protected virtual void OnThemeChangedCore(bool isDark)
    {
    }

    private void OnRingActivityChanged(bool active, ImageSource? icon)
    {
        // When a subclass opts out, ringing never takes over the slot, whatever the value of
        // active.
        if (!ShowRingActivityInDeviceStatus)
        {
            _ringActivityActive = false;
            RefreshActivityFromDevice();
            return;
        }

        _ringActivityActive = active;
        if (!active)
        {
            RefreshActivityFromDevice();
            return;
        }

        ActivityIcon = icon;
        ActivityText = DeviceDetailText.Ringing;
        ActivityVisible = true;
        OnPropertyChanged(nameof(BatteryActivitySeparatorVisible));
    }

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RunOnUi(() =>
        {
            // Only synergy-related changes refresh the slot, but every change still reaches the
            // subclass hook.
            if (e.PropertyName is nameof(DeviceModel.HasVisibleSynergyIcon) or
                nameof(DeviceModel.SynergyIcon) or
                 nameof(DeviceModel.SynergyText) or
                 nameof(DeviceModel.HasSynergyState) or
                 nameof(DeviceModel.SynergyStateText))
            {
                RefreshActivityFromDevice();
            }

            OnDevicePropertyChangedCore(e);
        });
    }

    private void OnThemeChanged(bool isDark)
    {
        RunOnUi(() =>
        {
            _ringController.RefreshTheme(isDark);
            OnThemeChangedCore(isDark);

            // RefreshTheme runs first, so during ringing the icon is re-read from the ring item to
            // follow the new theme.
            if (_ringActivityActive)
            {
                ActivityIcon = _ringController.Item.Icon;
            }
            else
            {
                RefreshActivityFromDevice();
            }
        });
    }

    protected static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application, or with a dispatcher that is shutting down, the action is dropped
        // without running.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        // On the UI thread the action runs at once; from other threads it is only queued, so it
        // may not have run when this method returns.
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }

    public override void Dispose()
    {
        // ThemeManager.Instance outlives this view model, and its event would otherwise keep this
        // object reachable.
        Device.PropertyChanged -= OnDevicePropertyChanged;
        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        _ringController.Dispose();
        base.Dispose();
    }
}
