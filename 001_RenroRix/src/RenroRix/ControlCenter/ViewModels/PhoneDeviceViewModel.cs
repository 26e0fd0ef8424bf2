/*
 * A view model for one phone device that shows its battery text and icon, an NFC corner icon, and
 * a single desktop-mirror toggle among its function items. The toggle's checked state is set from
 * three sources: user toggles caught by a PropertyChanged handler, desktop-share runtime events
 * from SmartShareService, and a 30-second watchdog that reverts the toggle when nothing answers.
 * The flags _mirrorConnectPending and _mirrorCloseRequested are shared by these paths, so a later
 * Closed event can tell a failed connect from a requested close. A ring-failure toast hides itself
 * after 3 seconds. The constructor subscribes to singleton service events, and Dispose must be
 * called to detach them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Localization;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.ViewModels
{
    public partial class PhoneDeviceViewModel : RingDeviceViewModelBase
    {
        private static readonly AppLogger _log = AppLog.For<PhoneDeviceViewModel>();
        [ObservableProperty] private bool _showFuncList = true;
        [ObservableProperty] private ImageSource _batteryIcon;
        [ObservableProperty] private ImageSource _nfcIcon;

        /// <summary>
        /// Keeps each handler attached to a func item so Dispose can detach the same delegate
        /// instance; a lambda can't be removed later without its reference.
        /// </summary>
        private readonly List<(FuncItemModel Item, PropertyChangedEventHandler Handler)> _itemSubscriptions = new();
        private FuncItemModel _mirrorItem;
        /// <summary>
        /// Set while SetMirrorVisual writes to the mirror item, so those IsChecked changes are not
        /// treated as user toggles and sent back to the service.
        /// </summary>
        private bool _suppressMirrorWrite;
        /// <summary>
        /// True while an open is in flight; read together with _mirrorCloseRequested when a Closed
        /// state arrives.
        /// </summary>
        private bool _mirrorConnectPending;
        private bool _mirrorCloseRequested;
        /// <summary>
        /// Watchdog for the current mirror request; it is replaced on each start and compared by
        /// reference, so a stale timer that fires does nothing.
        /// </summary>
        private CancellationTokenSource _mirrorTimeout;
        /// <summary>
        /// Same reference-compared pattern as _mirrorTimeout, used for the ring-failure toast.
        /// </summary>
        private CancellationTokenSource _ringToastTimeout;

        /// <summary>
        /// For example, a device reporting 57 shows "57%"; without a battery, empty text.
        /// </summary>
        public string BatteryText => HasBattery
            ? $"{Device.BatteryPercent}%"
            : string.Empty;

        /// <summary>
        /// A device without the BatteryLevel flag still counts as having a battery once it reports
        /// a positive level; a reported 0 without the flag hides it.
        /// </summary>
        public bool HasBattery => Device.HasFeature(DeviceFeatureType.BatteryLevel) ||
                                  Device.BatteryPercent > 0;

        public override bool BatteryActivitySeparatorVisible => HasBattery && ActivityVisible;

        protected override bool ShowRingActivityInDeviceStatus => false;
        public FuncItemModel MirrorItem => _mirrorItem;

        public PhoneDeviceViewModel(DeviceModel device) : base(device)
        {
            // Icons are loaded for the current theme; OnThemeChangedCore reloads them on theme
            // changes.
            BatteryIcon = LoadBatteryIcon(ThemeManager.Instance.IsDark);
            NfcIcon = CornerIconService.Load("nfc_intersect.svg", ThemeManager.Instance.IsDark);
            AddMirrorFuncItem();
            RefreshActivityFromDevice();

            SmartShareService.Instance.PhoneBatteryLevelChanged += OnPhoneBatteryLevelChanged;
            SmartShareService.Instance.DeviceBatteryLevelUpdateRequested += OnDeviceBatteryLevelUpdateRequested;
            SmartShareService.Instance.DeviceFeatureChanged += OnDeviceFeatureChanged;
            SmartShareService.Instance.DesktopScreenShareStateChanged += OnDesktopScreenShareStateChanged;
            SmartShareService.Instance.PhoneLockStateChanged += OnPhoneLockStateChanged;

            // Issued after the service handlers above are attached; it is fire-and-forget, and
            // failures are only logged.
            RequestBatteryLevel();
        }

        private void AddMirrorFuncItem()
        {
            // The initial toggle state comes from the stored synergy sub-state. Opening or Opened
            // shows it checked, and Opening also shows loading with the connecting text.
            var mirrorState = Device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.PhoneScreen);
            var item = new FuncItemModel
            {
                Name = GetMirrorName(mirrorState is DeviceSubWorkState.Opening or DeviceSubWorkState.Opened),
                Icon = LoadMirrorIcon(ThemeManager.Instance.IsDark, mirrorState is DeviceSubWorkState.Opening or DeviceSubWorkState.Opened),
                IsEnabled = true,
                IsVisible = Device.Features.HasFlag(DeviceFeatureType.Mirror),
                IsChecked = mirrorState is DeviceSubWorkState.Opening or DeviceSubWorkState.Opened,
                IsLoading = mirrorState == DeviceSubWorkState.Opening,
                Description = mirrorState == DeviceSubWorkState.Opening ? Strings.DeviceCenter_Connecting : string.Empty
            };
            _mirrorItem = item;
            // If the view model is built while an open is still in progress, a watchdog is armed
            // so the item cannot stay loading indefinitely.
            _mirrorConnectPending = mirrorState == DeviceSubWorkState.Opening;
            if (_mirrorConnectPending)
                StartMirrorTimeout(true);

            PropertyChangedEventHandler handler = async (_, e) =>
            {
                // Only IsChecked changes count, and not those written by SetMirrorVisual, so only
                // a user toggle starts a request.
                if (e.PropertyName != nameof(item.IsChecked) || _suppressMirrorWrite)
                    return;

                var desired = item.IsChecked;
                // Checking gives pending=true and closeRequested=false; unchecking gives the
                // reverse. The Closed case in OnDesktopScreenShareStateChanged relies on this
                // pair.
                _mirrorConnectPending = desired;
                _mirrorCloseRequested = !desired;
                // The visual updates before the await and shows loading in both directions; the
                // outcome arrives later through state events, the failure path or the watchdog.
                SetMirrorVisual(desired, true, desired ? Strings.DeviceCenter_Connecting : string.Empty);
                StartMirrorTimeout(desired);

                // Only an open is published to DeviceService up front; a close waits for the
                // Closed runtime state.
                if (desired)
                    DeviceService.Instance.UpdateDeviceSynergyState(Device.Id,
                        DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Opening);

                try
                {
                    _log.Info($"Desktop toggle requested for device {AppLog.MaskDeviceId(Device.Id)}, desired={desired}");
                    var ok = desired
                        ? await SmartShareService.Instance.OpenDesktopAsync(Device.Id, 1)
                        : await SmartShareService.Instance.CloseDesktopAsync(Device.Id);
                    // A false result and a thrown exception both go through
                    // HandleMirrorRequestFailure.
                    if (!ok)
                    {
                        _log.Warn((desired ? "OpenDesktopAsync" : "CloseDesktopAsync") + " returned false");
                        HandleMirrorRequestFailure(desired);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("Desktop toggle failed: " + AppLog.MaskMessage(ex.Message));
                    HandleMirrorRequestFailure(desired);
                }
            };
            item.PropertyChanged += handler;
            _itemSubscriptions.Add((item, handler));
            FuncItems.Add(item);
        }

        /// <summary>
        /// Reverts to the state before the request. A failed open returns to Normal and unchecked;
        /// a failed close returns to Opened and checked. Each shows a failure description and a
        /// toast.
        /// </summary>
        private void HandleMirrorRequestFailure(bool desired)
        {
            CancelMirrorTimeout();
            _mirrorConnectPending = false;
            _mirrorCloseRequested = false;
            if (desired)
            {
                DeviceService.Instance.UpdateDeviceSynergyState(Device.Id,
                    DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Normal);
                SetMirrorVisual(false, false, Strings.ControlCenter_ConnectFailed);
                ShowDeviceToast(Strings.ControlCenter_ConnectFailed);
            }
            else
            {
                DeviceService.Instance.UpdateDeviceSynergyState(Device.Id,
                    DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Opened);
                SetMirrorVisual(true, false, Strings.ControlCenter_DisconnectFailed);
                ShowDeviceToast(Strings.ControlCenter_DisconnectFailed);
            }
        }

        /// <summary>
        /// Events for other devices, or for flags not including Mirror, are ignored.
        /// </summary>
        private void OnDeviceFeatureChanged(string deviceId, DeviceFeatureType feature, bool available)
        {
            if (deviceId != Device.Id)
                return;
            RunOnUi(() =>
            {
                if (feature.HasFlag(DeviceFeatureType.Mirror) && _mirrorItem != null)
                {
                    _mirrorItem.IsVisible = available;
                    // Losing the feature clears the pending flags and watchdog and unchecks the
                    // toggle; the DeviceService synergy state is not changed here.
                    if (!available)
                    {
                        CancelMirrorTimeout();
                        _mirrorConnectPending = false;
                        _mirrorCloseRequested = false;
                        SetMirrorVisual(false, false, string.Empty);
                    }
                    _log.Info($"Mirror feature changed for device {AppLog.MaskDeviceId(deviceId)}: available={available}");
                }
            });
        }

        /// <summary>
        /// Runtime share states override any optimistic visual set by the toggle handler. States
        /// other than the three handled below leave everything as it is.
        /// </summary>
        private void OnDesktopScreenShareStateChanged(string deviceId, DesktopShareRuntimeState state)
        {
            if (deviceId != Device.Id || _mirrorItem == null)
                return;

            RunOnUi(() =>
            {
                switch (state)
                {
                    case DesktopShareRuntimeState.Connecting:
                        // A connect can also start from the phone side, so the watchdog is armed
                        // here as well.
                        _mirrorConnectPending = true;
                        _mirrorCloseRequested = false;
                        StartMirrorTimeout(true);
                        DeviceService.Instance.UpdateDeviceSynergyState(Device.Id,
                            DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Opening);
                        SetMirrorVisual(true, true, Strings.DeviceCenter_Connecting);
                        break;
                    case DesktopShareRuntimeState.Opened:
                        CancelMirrorTimeout();
                        _mirrorConnectPending = false;
                        _mirrorCloseRequested = false;
                        DeviceService.Instance.UpdateDeviceSynergyState(Device.Id,
                            DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Opened);
                        SetMirrorVisual(true, false, string.Empty);
                        break;
                    case DesktopShareRuntimeState.Closed:
                        // For example, after the user checks the toggle (pending=true,
                        // closeRequested=false), a Closed event means the connect failed and a
                        // toast is shown. After the user unchecks it (pending=false,
                        // closeRequested=true), the toggle just resets.
                        var failed = _mirrorConnectPending && !_mirrorCloseRequested;
                        CancelMirrorTimeout();
                        _mirrorConnectPending = false;
                        _mirrorCloseRequested = false;
                        DeviceService.Instance.UpdateDeviceSynergyState(Device.Id,
                            DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Normal);
                        SetMirrorVisual(false, false, failed ? Strings.ControlCenter_ConnectFailed : string.Empty);
                        if (failed)
                            ShowDeviceToast(Strings.ControlCenter_ConnectFailed);
                        break;
                }
            });
        }

        /// <summary>
        /// All writes are wrapped in _suppressMirrorWrite so the toggle handler ignores the
        /// IsChecked change raised here. The name and icon follow the checked state.
        /// </summary>
        private void SetMirrorVisual(bool isChecked, bool isLoading, string description)
        {
            if (_mirrorItem == null) return;
            _suppressMirrorWrite = true;
            _mirrorItem.Name = GetMirrorName(isChecked);
            _mirrorItem.IsChecked = isChecked;
            _mirrorItem.IsLoading = isLoading;
            _mirrorItem.Icon = LoadMirrorIcon(ThemeManager.Instance.IsDark, isChecked);
            _mirrorItem.Description = description;
            _suppressMirrorWrite = false;
        }

        protected override void OnRingRequestStarted()
        {
            HideRingFailureToast();
        }

        protected override void OnRingRequestFailed()
        {
            ShowRingFailureToast();
        }

        private void ShowRingFailureToast()
        {
            // An older timer is cancelled first so it cannot hide this new toast early.
            CancelRingToastTimeout();
            RingToastText = DeviceDetailText.RingFailed;
            RingToastVisible = true;
            var timeout = new CancellationTokenSource();
            _ringToastTimeout = timeout;
            _ = HideRingFailureToastAsync(timeout);
        }

        private async Task HideRingFailureToastAsync(CancellationTokenSource timeout)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3), timeout.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            RunOnUi(() =>
            {
                // If the toast was shown again or hidden in the meantime, _ringToastTimeout refers
                // to another source (or null), and this completion does nothing.
                if (!ReferenceEquals(_ringToastTimeout, timeout))
                    return;
                _ringToastTimeout = null;
                timeout.Dispose();
                RingToastVisible = false;
            });
        }

        private void HideRingFailureToast()
        {
            CancelRingToastTimeout();
            RingToastVisible = false;
        }

        private void CancelRingToastTimeout()
        {
            // Interlocked.Exchange makes whichever caller swaps the source out its sole owner, so
            // it is cancelled and disposed only once.
            var timeout = Interlocked.Exchange(ref _ringToastTimeout, null);
            if (timeout == null)
                return;
            timeout.Cancel();
            timeout.Dispose();
        }

        /// <summary>
        /// connecting tells the watchdog which way to revert: to closed for a connect, to open for
        /// a disconnect.
        /// </summary>
        private void StartMirrorTimeout(bool connecting)
        {
            CancelMirrorTimeout();
            var timeout = new CancellationTokenSource();
            _mirrorTimeout = timeout;
            _ = MonitorMirrorTimeoutAsync(connecting, timeout);
        }

        private async Task MonitorMirrorTimeoutAsync(bool connecting, CancellationTokenSource timeout)
        {
            try
            {
                // Cancellation through CancelMirrorTimeout, whether by a state event, a failure or
                // a new request, ends the watchdog quietly.
                await Task.Delay(TimeSpan.FromSeconds(30), timeout.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            RunOnUi(() =>
            {
                // A watchdog replaced by a newer request no longer matches _mirrorTimeout and is
                // ignored.
                if (!ReferenceEquals(_mirrorTimeout, timeout))
                    return;
                _mirrorTimeout = null;
                timeout.Dispose();
                _mirrorConnectPending = false;
                _mirrorCloseRequested = false;
                // On timeout a connect reverts to Normal and unchecked with the connect-failed
                // text, and a disconnect reverts to Opened and checked with the disconnect-failed
                // text. Unlike HandleMirrorRequestFailure, no toast is shown.
                DeviceService.Instance.UpdateDeviceSynergyState(Device.Id,
                    DeviceSynergyState.PhoneScreen,
                    connecting ? DeviceSubWorkState.Normal : DeviceSubWorkState.Opened);
                SetMirrorVisual(!connecting, false,
                    connecting ? Strings.ControlCenter_ConnectFailed : Strings.ControlCenter_DisconnectFailed);
            });
        }

        private void CancelMirrorTimeout()
        {
            var timeout = Interlocked.Exchange(ref _mirrorTimeout, null);
            if (timeout == null)
                return;
            timeout.Cancel();
            timeout.Dispose();
        }

        private void OnPhoneBatteryLevelChanged(string idhash, int batteryLevel, bool isCharging)
        {
            if (idhash != Device.Id) return;

            RunOnUi(() =>
            {
                // Levels outside 0–100 are clamped, for example 120 becomes 100 and -5 becomes 0.
                Device.BatteryPercent = Math.Clamp(batteryLevel, 0, 100);
                Device.IsCharging = isCharging;
                RefreshBatteryIcon();
            });
        }

        private void OnPhoneLockStateChanged(string idhash, bool locked)
        {
            if (idhash != Device.Id) return;

            RunOnUi(() =>
            {
                Device.IsPhoneLocked = locked;
                _log.Info($"Phone lock state changed: {AppLog.MaskDeviceId(idhash)}, locked={locked}");
            });
        }

        /// <summary>
        /// A theme change reloads the battery, mirror and NFC icons; the mirror icon keeps its
        /// checked variant.
        /// </summary>
        protected override void OnThemeChangedCore(bool isDark)
        {
            RefreshBatteryIcon();
            if (_mirrorItem != null) _mirrorItem.Icon = LoadMirrorIcon(isDark, _mirrorItem.IsChecked);
            NfcIcon = CornerIconService.Load("nfc_intersect.svg", isDark);
        }

        private void OnDeviceBatteryLevelUpdateRequested()
        {
            RequestBatteryLevel();
        }

        private void RequestBatteryLevel()
        {
            // Discarded task; RequestBatteryLevelSafelyAsync catches and logs its own exceptions.
            _ = RequestBatteryLevelSafelyAsync();
        }

        private async Task RequestBatteryLevelSafelyAsync()
        {
            try
            {
                await SmartShareService.Instance.RequestDeviceBatteryLevelAsync(Device.Id);
            }
            catch (Exception ex)
            {
                _log.Warn("Request battery level failed for device " + AppLog.MaskDeviceId(Device.Id) + ": " + AppLog.MaskMessage(ex.Message));
            }
        }

        /// <summary>
        /// BatteryText, HasBattery and the separator flag are computed from Device, so changes to
        /// battery fields or features must raise their notifications here.
        /// </summary>
        protected override void OnDevicePropertyChangedCore(PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DeviceModel.BatteryPercent) ||
                e.PropertyName == nameof(DeviceModel.IsCharging) ||
                e.PropertyName == nameof(DeviceModel.Features))
            {
                RefreshBatteryIcon();
                OnPropertyChanged(nameof(BatteryText));
                OnPropertyChanged(nameof(HasBattery));
                OnPropertyChanged(nameof(BatteryActivitySeparatorVisible));
            }
        }

        private static ImageSource LoadSvg(string file, bool isDark)
        {
            // The theme picks the "Dark" or "Light" icon set for the same file name.
            var path = SvgIconConverter.GetIconPath(file, isDark ? "Dark" : "Light");
            return SvgIconConverter.LoadFromPath(path);
        }

        private static ImageSource LoadMirrorIcon(bool isDark, bool isChecked)
        {
            return LoadSvg(isChecked
                    ? "SmartShareDesktop_Opened.svg"
                    : "SmartShareDesktop.svg",
                isDark);
        }

        /// <summary>
        /// The opened name is looked up by key in the current culture, and a hard-coded literal is
        /// used when the resource is missing.
        /// </summary>
        private static string GetMirrorName(bool isOpened)
        {
            if (!isOpened)
            {
                return Strings.PhoneDevice_OpenDesktop;
            }

            return Strings.ResourceManager.GetString(
                "PhoneDevice_UsingDesktop",
                Strings.Culture) ?? "正在使用手机桌面";
        }

        private void RefreshBatteryIcon()
        {
            BatteryIcon = LoadBatteryIcon(ThemeManager.Instance.IsDark);
        }

        /// <summary>
        /// The icon depends on both percent and charging state, so it is rebuilt whenever either
        /// changes.
        /// </summary>
        private ImageSource LoadBatteryIcon(bool isDark)
        {
            return BatteryIconService.Load(
                Device.BatteryPercent,
                Device.IsCharging,
                isDark);
        }

        /// <summary>
        /// Timers are cancelled before the singleton service events are detached. Without this, the
        /// service keeps references to this view model and keeps calling its handlers. The
        /// func-item handlers are detached as well before the base disposal.
        /// </summary>
        public override void Dispose()
        {
            CancelMirrorTimeout();
            CancelRingToastTimeout();
            SmartShareService.Instance.PhoneBatteryLevelChanged -= OnPhoneBatteryLevelChanged;
            SmartShareService.Instance.DeviceBatteryLevelUpdateRequested -= OnDeviceBatteryLevelUpdateRequested;
            SmartShareService.Instance.DeviceFeatureChanged -= OnDeviceFeatureChanged;
            SmartShareService.Instance.DesktopScreenShareStateChanged -= OnDesktopScreenShareStateChanged;
            SmartShareService.Instance.PhoneLockStateChanged -= OnPhoneLockStateChanged;

            foreach (var (item, handler) in _itemSubscriptions)
                item.PropertyChanged -= handler;

            _itemSubscriptions.Clear();

            base.Dispose();
        }
    }
}
