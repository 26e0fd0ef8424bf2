/*
 * Backs an earphone's detail view with battery texts and icons, three noise-mode flags over
 * Device.NoiseCancelMode, and an auto-connect toggle kept in step with SmartShareService. The
 * constructor subscribes to device, theme, login and SmartShare events and starts an async query
 * of auto-connect support. Setting a noise flag to true goes through RequestNoiseMode to
 * SetNoiseModeAsync, which writes the mode at once and rolls back to the last confirmed mode if
 * the service rejects it or fails. Auto-connect changes arrive as Device property changes and are
 * forwarded to SetAutoConnectAsync unless _suppressAutoConnectWrite is set. Service results are
 * marshalled through RunOnUi, which drops work after Dispose has cancelled _lifetime and removed
 * the handlers.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Localization;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Services;
using RenroRix.Services.SmartShare;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.ViewModels
{
    public partial class EarphoneDeviceViewModel : DeviceDetailViewModelBase
    {
        private static readonly AppLogger Log = AppLog.For<EarphoneDeviceViewModel>();
        /// <summary>
        /// Token passed to every service call; Dispose cancels it, and the catch blocks swallow the
        /// resulting cancellation silently.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();

        /// <summary>
        /// Set only while ApplyAutoConnectState writes Device.IsAutoConnectEnabled, so
        /// OnDevicePropertyChanged does not send that write back to the service as a new request.
        /// </summary>
        private bool _suppressAutoConnectWrite;
        /// <summary>
        /// Checked by RequestNoiseMode and RunOnUi so that nothing runs after Dispose.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Last auto-connect value the service reported or accepted; SetAutoConnectAsync restores
        /// it on rejection or failure.
        /// </summary>
        private bool _confirmedAutoConnectEnabled;
        /// <summary>
        /// Rollback target for noise mode, because Device.NoiseCancelMode may hold a value that is
        /// still unconfirmed while a request is pending.
        /// </summary>
        private EarphoneNoiseMode _confirmedNoiseMode;

        /// <summary>
        /// Stays false until InitializeAutoConnectAsync gets a positive support answer, so the
        /// toggle starts disabled.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAutoConnectToggleEnabled))]
        private bool _isAutoConnectSupported;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAutoConnectToggleEnabled))]
        private bool _isAutoConnectBusy;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAutoConnectToggleEnabled))]
        private bool _isLoggedIn;

        /// <summary>
        /// True while a noise-mode request is pending; it blocks new requests and disables the
        /// control.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNoiseModeControlEnabled))]
        private bool _isNoiseModeBusy;

        public DeviceModel Device { get; }

        /// <summary>
        /// Always uses the "Dark" variant and is not refreshed by OnThemeChanged.
        /// </summary>
        public ImageSource EarphoneIcon
            => SvgIconConverter.LoadFromPath(
                SvgIconConverter.GetIconPath("earphone.svg", "Dark"));

        /// <summary>
        /// Unselected mode icons choose a dark or light file by theme, while the selected variants
        /// have one file each.
        /// </summary>
        public ImageSource? TransparencyIcon
            => LoadEarphoneIcon(ThemeManager.Instance.IsDark
                ? "EarphoneMode_Transparency_Dark.svg"
                : "EarphoneMode_Transparency.svg");

        public ImageSource? TransparencySelectedIcon
            => LoadEarphoneIcon("EarphoneMode_Transparency_Selected.svg");

        public ImageSource? NoiseCancellationIcon
            => LoadEarphoneIcon(ThemeManager.Instance.IsDark
                ? "EarphoneMode_NoiseCancellation_Dark.svg"
                : "EarphoneMode_NoiseCancellation.svg");

        public ImageSource? NoiseCancellationSelectedIcon
            => LoadEarphoneIcon("EarphoneMode_NoiseCancellation_Selected.svg");

        public ImageSource? NoiseOffIcon
            => LoadEarphoneIcon(ThemeManager.Instance.IsDark
                ? "EarphoneMode_Off_Dark.svg"
                : "EarphoneMode_Off.svg");

        public ImageSource? NoiseOffSelectedIcon
            => LoadEarphoneIcon("EarphoneMode_Off_Selected.svg");

        /// <summary>
        /// Looks under BaseDirectory/ControlCenter/Assets/earphone and returns null when the file
        /// is absent, without calling the converter.
        /// </summary>
        private static ImageSource? LoadEarphoneIcon(string fileName)
        {
            string path = System.IO.Path.Combine(
                AppContext.BaseDirectory,
                "ControlCenter",
                "Assets",
                "earphone",
                fileName);

            return System.IO.File.Exists(path)
                ? SvgIconConverter.LoadFromPath(path)
                : null;
        }

        /// <summary>
        /// A percent of zero or less shows "--", so 0 gives "--" and 57 gives "57%"; the right and
        /// box texts follow the same rule.
        /// </summary>
        public string LeftBatteryText
            => Device.LeftBatteryPercent > 0
                ? $"{Device.LeftBatteryPercent}%"
                : "--";

        public string RightBatteryText
            => Device.RightBatteryPercent > 0
                ? $"{Device.RightBatteryPercent}%"
                : "--";

        public string BoxBatteryText
            => Device.BoxBatteryPercent > 0
                ? $"{Device.BoxBatteryPercent}%"
                : "--";

        /// <summary>
        /// Unlike the texts, the icons receive the raw percent, including zero or below.
        /// </summary>
        public ImageSource LeftBatteryIcon => BatteryIconService.Load(
            Device.LeftBatteryPercent,
            false,
            ThemeManager.Instance.IsDark);

        public ImageSource RightBatteryIcon => BatteryIconService.Load(
            Device.RightBatteryPercent,
            false,
            ThemeManager.Instance.IsDark);

        public ImageSource BoxBatteryIcon => BatteryIconService.Load(
            Device.BoxBatteryPercent,
            false,
            ThemeManager.Instance.IsDark);

        /// <summary>
        /// Each of its three inputs notifies this property, so the toggle re-evaluates when
        /// support, login or busy state changes.
        /// </summary>
        public bool IsAutoConnectToggleEnabled
            => IsAutoConnectSupported
               && IsLoggedIn
               && !IsAutoConnectBusy;

        public bool IsNoiseModeControlEnabled
            => !IsNoiseModeBusy;

        /// <summary>
        /// The three flags act as a radio group over Device.NoiseCancelMode, where 2 is
        /// transparency, 1 is noise cancellation and 0 is off. Writing false is ignored, and any
        /// other stored value makes all three read false.
        /// </summary>
        public bool IsTransparent
        {
            get => Device.NoiseCancelMode == 2;
            set
            {
                if (value)
                    RequestNoiseMode(EarphoneNoiseMode.Transparency);
            }
        }

        public bool IsNoiseCancelling
        {
            get => Device.NoiseCancelMode == 1;
            set
            {
                if (value)
                    RequestNoiseMode(EarphoneNoiseMode.NoiseCancellation);
            }
        }

        public bool IsNoiseModeOff
        {
            get => Device.NoiseCancelMode == 0;
            set
            {
                if (value)
                    RequestNoiseMode(EarphoneNoiseMode.Close);
            }
        }

        /// <summary>
        /// EnsureLocalId must run first because InitializeAutoConnectAsync and every service call
        /// skip a LocalId of zero or below. The auto-connect query is fire-and-forget and catches
        /// its own failures.
        /// </summary>
        public EarphoneDeviceViewModel(DeviceModel device)
        {
            Device = device;
            EnsureLocalId();

            _confirmedNoiseMode = NormalizeNoiseMode(Device.NoiseCancelMode);

            IsLoggedIn = AccountService.Instance.IsLoggedIn;

            Device.PropertyChanged += OnDevicePropertyChanged;
            ThemeManager.Instance.ThemeChanged += OnThemeChanged;
            AccountService.Instance.LoginStateChanged += OnLoginStateChanged;
            SmartShareService.Instance.EarphoneNoiseModeChanged += OnEarphoneNoiseModeChanged;
            SmartShareService.Instance.EarphoneWearErrorOccurred += OnEarphoneWearErrorOccurred;

            _ = InitializeAutoConnectAsync();
        }

        /// <summary>
        /// Fills a missing LocalId from Id: Id "42" gives 42, while a non-numeric Id leaves LocalId
        /// unchanged.
        /// </summary>
        private void EnsureLocalId()
        {
            if (Device.LocalId <= 0
                && int.TryParse(Device.Id, out int localId))
            {
                Device.LocalId = localId;
            }
        }

        /// <summary>
        /// Support is asked first, and the enabled state is requested only when support is
        /// reported. ConfigureAwait(false) lets the continuation leave the UI thread, so property
        /// writes go through RunOnUi. Any failure other than disposal is logged and leaves
        /// IsAutoConnectSupported false, which keeps the toggle disabled.
        /// </summary>
        private async Task InitializeAutoConnectAsync()
        {
            if (Device.LocalId <= 0)
            {
                Log.Warn("InitializeAutoConnectAsync skipped: invalid localId, device=" + AppLog.MaskDeviceId(Device.Id));
                return;
            }

            try
            {
                bool supported = await SmartShareService.Instance
                    .GetEarphoneAutoConnectSupportedAsync(Device.LocalId, _lifetime.Token)
                    .ConfigureAwait(false);

                if (!supported)
                {
                    RunOnUi(() => IsAutoConnectSupported = false);
                    return;
                }

                bool enabled = await SmartShareService.Instance
                    .GetEarphoneAutoConnectEnabledAsync(Device.LocalId, _lifetime.Token)
                    .ConfigureAwait(false);

                RunOnUi(() =>
                {
                    IsAutoConnectSupported = true;
                    ApplyAutoConnectState(enabled);
                });
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Log.Warn("InitializeAutoConnectAsync failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            }
        }

        /// <summary>
        /// Ignored after disposal, while another request is pending, or when the device already
        /// reports the requested value.
        /// </summary>
        private void RequestNoiseMode(EarphoneNoiseMode mode)
        {
            if (_disposed || IsNoiseModeBusy || Device.NoiseCancelMode == (int)mode)
                return;

            _ = SetNoiseModeAsync(mode);
        }

        /// <summary>
        /// Trace: the confirmed mode is Close and Transparency is chosen. Device changes to
        /// Transparency immediately. If the result code is not successful, or the call throws,
        /// Device returns to Close and the busy flag clears. A missing LocalId returns before busy
        /// is set.
        /// </summary>
        private async Task SetNoiseModeAsync(EarphoneNoiseMode mode)
        {
            if (Device.LocalId <= 0)
            {
                Log.Warn("SetNoiseModeAsync skipped: invalid localId, device=" + AppLog.MaskDeviceId(Device.Id));
                return;
            }

            EarphoneNoiseMode previousMode = _confirmedNoiseMode;

            IsNoiseModeBusy = true;
            // confirmed: false leaves _confirmedNoiseMode as the rollback value.
            ApplyNoiseMode(mode, confirmed: false);

            try
            {
                int? resultCode = await SmartShareService.Instance
                    .SetEarphoneNoiseModeAsync(Device.LocalId, mode, _lifetime.Token)
                    .ConfigureAwait(false);

                RunOnUi(() =>
                {
                    // Success is judged by SmartShareProtocol, and a null code is logged as
                    // "missing".
                    if (SmartShareProtocol.IsEarphoneOperationSuccessful(resultCode))
                    {
                        _confirmedNoiseMode = mode;
                        Log.Info($"SetNoiseModeAsync succeeded: localId={Device.LocalId}, mode={mode}, result={resultCode}");
                    }
                    else
                    {
                        ApplyNoiseMode(previousMode, confirmed: true);
                        Log.Warn($"SetNoiseModeAsync rejected: localId={Device.LocalId}, mode={mode}, result={resultCode?.ToString() ?? "missing"}");
                    }

                    IsNoiseModeBusy = false;
                });
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                RunOnUi(() =>
                {
                    ApplyNoiseMode(previousMode, confirmed: true);
                    IsNoiseModeBusy = false;
                });

                Log.Warn("SetNoiseModeAsync failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            }
        }

        /// <summary>
        /// The requested value already sits in Device, because the change on Device is what
        /// triggered this call, so nothing is written up front. On rejection or failure
        /// ApplyAutoConnectState writes the previous value back under suppression. The guards
        /// return without a service call.
        /// </summary>
        private async Task SetAutoConnectAsync(bool enabled)
        {
            if (Device.LocalId <= 0 || !IsAutoConnectSupported || IsAutoConnectBusy)
                return;

            bool previous = _confirmedAutoConnectEnabled;

            IsAutoConnectBusy = true;

            try
            {
                bool confirmed = await SmartShareService.Instance
                    .SetEarphoneAutoConnectEnabledAsync(
                        Device.LocalId,
                        enabled,
                        _lifetime.Token)
                    .ConfigureAwait(false);

                RunOnUi(() =>
                {
                    if (confirmed)
                    {
                        _confirmedAutoConnectEnabled = enabled;
                        Log.Info($"SetAutoConnectAsync succeeded: localId={Device.LocalId}, enabled={enabled}");
                    }
                    else
                    {
                        ApplyAutoConnectState(previous);
                        Log.Warn($"SetAutoConnectAsync rejected: localId={Device.LocalId}, enabled={enabled}");
                    }

                    IsAutoConnectBusy = false;
                });
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                RunOnUi(() =>
                {
                    ApplyAutoConnectState(previous);
                    IsAutoConnectBusy = false;
                });

                Log.Warn("SetAutoConnectAsync failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            }
        }

        /// <summary>
        /// The finally block resets the suppression flag even when the property write throws.
        /// </summary>
        private void ApplyAutoConnectState(bool enabled)
        {
            _confirmedAutoConnectEnabled = enabled;
            _suppressAutoConnectWrite = true;
            try { Device.IsAutoConnectEnabled = enabled; }
            finally { _suppressAutoConnectWrite = false; }
        }

        /// <summary>
        /// Any PropertyChanged for NoiseCancelMode raised by this write is turned into
        /// notifications for the three flags by OnDevicePropertyChanged.
        /// </summary>
        private void ApplyNoiseMode(EarphoneNoiseMode mode, bool confirmed)
        {
            if (confirmed)
                _confirmedNoiseMode = mode;

            Device.NoiseCancelMode = (int)mode;
        }

        /// <summary>
        /// Values that are not defined in the enum fall back to Close, so 7 becomes Close.
        /// </summary>
        private static EarphoneNoiseMode NormalizeNoiseMode(int mode)
            => Enum.IsDefined(typeof(EarphoneNoiseMode), mode)
                ? (EarphoneNoiseMode)mode
                : EarphoneNoiseMode.Close;

        /// <summary>
        /// Raises only the properties that depend on theme; the selected icons and EarphoneIcon do
        /// not change with it.
        /// </summary>
        private void OnThemeChanged(bool _)
        {
            OnPropertyChanged(nameof(LeftBatteryIcon));
            OnPropertyChanged(nameof(RightBatteryIcon));
            OnPropertyChanged(nameof(BoxBatteryIcon));
            OnPropertyChanged(nameof(TransparencyIcon));
            OnPropertyChanged(nameof(NoiseCancellationIcon));
            OnPropertyChanged(nameof(NoiseOffIcon));
        }

        /// <summary>
        /// The login event is marshalled to the UI thread before IsLoggedIn is set.
        /// </summary>
        private void OnLoginStateChanged(LoginInfo info)
            => RunOnUi(() => IsLoggedIn = info.IsLoggedIn);

        /// <summary>
        /// A change to any battery refreshes all six battery texts and icons.
        /// </summary>
        private void OnDevicePropertyChanged(
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DeviceModel.LeftBatteryPercent):
                case nameof(DeviceModel.RightBatteryPercent):
                case nameof(DeviceModel.BoxBatteryPercent):
                    OnPropertyChanged(nameof(LeftBatteryText));
                    OnPropertyChanged(nameof(RightBatteryText));
                    OnPropertyChanged(nameof(BoxBatteryText));

                    OnPropertyChanged(nameof(LeftBatteryIcon));
                    OnPropertyChanged(nameof(RightBatteryIcon));
                    OnPropertyChanged(nameof(BoxBatteryIcon));
                    break;

                case nameof(DeviceModel.NoiseCancelMode):
                    OnPropertyChanged(nameof(IsTransparent));
                    OnPropertyChanged(nameof(IsNoiseCancelling));
                    OnPropertyChanged(nameof(IsNoiseModeOff));
                    break;

                case nameof(DeviceModel.IsAutoConnectEnabled):
                    // The only path by which a user toggle reaches the service; writes made under
                    // suppression are skipped here.
                    if (!_suppressAutoConnectWrite)
                        _ = SetAutoConnectAsync(Device.IsAutoConnectEnabled);
                    break;
            }
        }

        /// <summary>
        /// Events for other earphones are ignored. A pushed mode becomes the confirmed mode and
        /// clears busy, even while a local request is still pending.
        /// </summary>
        private void OnEarphoneNoiseModeChanged(
            int localId,
            EarphoneNoiseMode mode)
        {
            if (localId != Device.LocalId)
                return;

            RunOnUi(() =>
            {
                ApplyNoiseMode(mode, confirmed: true);
                IsNoiseModeBusy = false;
            });
        }

        /// <summary>
        /// Only the two wear error codes show a toast, and any other code is ignored.
        /// </summary>
        private void OnEarphoneWearErrorOccurred(int localId, string errorCode)
        {
            if (localId != Device.LocalId
                || errorCode is not ("pods_not_wearing" or "pods_not_single_wearing"))
            {
                return;
            }

            RunOnUi(() => ShowDeviceToast(DeviceDetailText.EarphoneWearError));
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread or when there is no application
        /// dispatcher, and otherwise queues it. _disposed is checked again when the action runs,
        /// because Dispose may happen between queueing and execution.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (_disposed)
                return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                if (!_disposed) action();
            }
            else
            {
                _ = dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_disposed) action();
                }));
            }
        }

        /// <summary>
        /// A second call does nothing. Cancelling first stops pending service calls, and the
        /// handlers are removed before _lifetime is disposed.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _lifetime.Cancel();

            Device.PropertyChanged -= OnDevicePropertyChanged;
            ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
            AccountService.Instance.LoginStateChanged -= OnLoginStateChanged;
            SmartShareService.Instance.EarphoneNoiseModeChanged -= OnEarphoneNoiseModeChanged;
            SmartShareService.Instance.EarphoneWearErrorOccurred -= OnEarphoneWearErrorOccurred;

            _lifetime.Dispose();
            base.Dispose();
        }
    }
}
