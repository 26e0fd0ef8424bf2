/*
 * Keeps a page's eye-protection state in step with EyeProtectionService. RefreshAsync reads the
 * dynamic state and the HDR state together and applies both on the UI thread. The two relay
 * commands write a toggle or a mode through SetDynamicStateAsync. Each write updates the UI first,
 * then either rolls back with a toast or applies the service's reply through ApplySetResult.
 * Computed flags such as CanConfigure and ShowModes are announced only by
 * NotifyPresentationChanged and SetBusy, so any code that changes what they read must call one of
 * those. After Dispose, the StateChanged handler is detached and refreshes and event callbacks do
 * nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;
using RenroRix.ControlCenter.Services;
using RenroRix.Resources;
using RenroRix.Services;

namespace RenroRix.ControlCenter.ViewModels
{
    public partial class EyeProtectionViewModel : ObservableObject, IDisposable
    {
        private readonly EyeProtectionService _service;
        /// <summary>
        /// Guards _refreshTask so that concurrent RefreshAsync callers share one refresh that is
        /// still running.
        /// </summary>
        private readonly object _refreshSync = new object();
        private Task? _refreshTask;
        /// <summary>
        /// Set only by Dispose. It is checked before a refresh starts, after its reads finish, and
        /// in OnStateChanged.
        /// </summary>
        private bool _disposed;

        [ObservableProperty]
        private bool _isEnabled;

        [ObservableProperty]
        private int _selectedType;

        [ObservableProperty]
        private bool _isHdrEnabled;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private bool _isLoaded;

        [ObservableProperty]
        private bool _isStateAvailable = false;

        [ObservableProperty]
        private bool _isSupported = true;

        /// <summary>
        /// Both commands return at once while this is false: before the first load, with an unknown
        /// or unsupported state, during any write or refresh, or while HDR is on.
        /// </summary>
        public bool CanConfigure =>
            IsLoaded && IsStateAvailable && IsSupported && !IsBusy && !IsHdrEnabled;

        /// <summary>
        /// Unlike CanConfigure, this ignores IsBusy, so mode buttons stay visible during a write.
        /// </summary>
        public bool ShowModes =>
            IsLoaded && IsStateAvailable && IsSupported && !IsHdrEnabled && IsEnabled;

        /// <summary>
        /// A SelectedType other than 0 or 1 leaves both mode flags false.
        /// </summary>
        public bool IsConsistentModeSelected => SelectedType == 0;

        public bool IsSmartModeSelected => SelectedType == 1;

        public EyeProtectionViewModel()
            : this(new EyeProtectionService())
        {
        }

        internal EyeProtectionViewModel(EyeProtectionService service)
        {
            _service = service;
            // Paired with the unsubscribe in Dispose.
            _service.StateChanged += OnStateChanged;
        }

        public Task RefreshAsync()
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            lock (_refreshSync)
            {
                // A running refresh is reused. A completed one is replaced by a fresh read.
                if (_refreshTask == null || _refreshTask.IsCompleted)
                {
                    _refreshTask = RefreshCoreAsync();
                }

                return _refreshTask;
            }
        }

        private async Task RefreshCoreAsync()
        {
            SetBusy(true);
            try
            {
                // Both reads start before either is awaited, so they run concurrently. Awaiting
                // them again below only unwraps results that are already finished.
                var stateTask = _service.GetStateAsync(EyeProtectionVersion.Dynamic);
                var hdrTask = _service.GetHdrStateAsync();
                await Task.WhenAll(stateTask, hdrTask);
                // After Dispose the results are dropped, but the finally block still clears
                // IsBusy.
                if (_disposed)
                {
                    return;
                }

                var state = await stateTask;
                var hdr = await hdrTask;
                RunOnUiThread(() =>
                {
                    IsSupported = state.IsSupported;
                    // An unknown HDR state counts as off.
                    IsHdrEnabled = hdr.IsEnabled.GetValueOrDefault();
                    IsStateAvailable = EyeProtectionProtocol.IsStateKnown(state, hdr);

                    // A null IsEnabled keeps the previous value.
                    if (state.IsEnabled is bool enabled)
                    {
                        IsEnabled = enabled;
                    }

                    if (state.Type is int type)
                    {
                        // Only a reading taken while enabled is recorded, so a type reported while
                        // the feature is off does not overwrite the remembered choice.
                        if (state.IsEnabled == true)
                        {
                            EyeProtectionTypeMemory.Record(EyeProtectionProtocol.NormalizeType(type));
                        }
                        SelectedType = EyeProtectionProtocol.NormalizeType(
                            EyeProtectionTypeMemory.ResolveEffectiveType(state.IsEnabled == true, type));
                    }

                    IsLoaded = true;
                    NotifyPresentationChanged();
                });

                // Logging happens after the UI update and outside the dispatcher.
                if (!state.IsSupported)
                {
                    AppLog.Warn("EyeProtection page unsupported: " + AppLog.MaskMessage(state.Error ?? string.Empty));
                }

                if (hdr.Error != null)
                {
                    AppLog.Warn("EyeProtection HDR state unavailable: " + AppLog.MaskMessage(hdr.Error));
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("EyeProtection page refresh failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
                RunOnUiThread(() =>
                {
                    // Marking the page loaded but the state unavailable ends the loading view
                    // while CanConfigure stays false.
                    IsStateAvailable = false;
                    IsLoaded = true;
                    NotifyPresentationChanged();
                });
            }
            finally
            {
                // Dispatched because this continuation may resume off the UI thread.
                RunOnUiThread(() => SetBusy(false));
            }
        }

        [RelayCommand]
        private async Task ToggleEnabled()
        {
            if (!CanConfigure)
            {
                return;
            }

            // Optimistic flip. It is reverted below if the write fails or throws.
            var previousEnabled = IsEnabled;
            var targetEnabled = !previousEnabled;
            IsEnabled = targetEnabled;
            NotifyPresentationChanged();
            SetBusy(true);
            try
            {
                // Enabling sends the remembered type when one exists, otherwise the current
                // selection. For example, with LastSelectedType 1 and SelectedType 0, enabling
                // sends 1. Disabling sends SelectedType.
                var typeToSend = targetEnabled
                    ? EyeProtectionTypeMemory.LastSelectedType ?? SelectedType
                    : SelectedType;
                var result = await _service.SetDynamicStateAsync(targetEnabled, typeToSend);
                if (!result.Success)
                {
                    IsEnabled = previousEnabled;
                    NotifyPresentationChanged();
                    ShowSetFailure();
                    AppLog.Warn("EyeProtection toggle failed: " + AppLog.MaskMessage(result.Error ?? string.Empty));
                    return;
                }

                // Values the service returns take precedence, and the requested ones fill only the
                // gaps.
                ApplySetResult(result, targetEnabled, typeToSend);
            }
            catch (Exception ex)
            {
                IsEnabled = previousEnabled;
                NotifyPresentationChanged();
                ShowSetFailure();
                AppLog.Warn("EyeProtection toggle failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            }
            finally
            {
                SetBusy(false);
            }
        }

        [RelayCommand]
        private async Task SelectMode(string? typeValue)
        {
            if (!CanConfigure || !IsEnabled)
            {
                return;
            }

            // A missing or non-numeric parameter parses as 0 before normalizing. For example, "1"
            // gives 1 and "abc" gives 0.
            var normalizedType = EyeProtectionProtocol.NormalizeType(
                int.TryParse(typeValue, out var parsed) ? parsed : 0);
            // Choosing the mode already selected makes no service call.
            if (SelectedType == normalizedType)
            {
                return;
            }

            var previousType = SelectedType;
            SelectedType = normalizedType;
            NotifyPresentationChanged();
            SetBusy(true);
            try
            {
                // Enabled is always sent as true, since this is reachable only while IsEnabled is
                // true.
                var result = await _service.SetDynamicStateAsync(true, normalizedType);
                if (!result.Success)
                {
                    SelectedType = previousType;
                    NotifyPresentationChanged();
                    ShowSetFailure();
                    AppLog.Warn("EyeProtection mode set failed: " + AppLog.MaskMessage(result.Error ?? string.Empty));
                    return;
                }

                ApplySetResult(result, fallbackEnabled: true, normalizedType);
            }
            catch (Exception ex)
            {
                SelectedType = previousType;
                NotifyPresentationChanged();
                ShowSetFailure();
                AppLog.Warn("EyeProtection mode set failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void ApplySetResult(EyeProtectionSetResult result, bool fallbackEnabled, int fallbackType)
        {
            // IsEnabled is assigned first because ResolveSelectedType reads it.
            IsEnabled = result.IsEnabled ?? fallbackEnabled;
            SelectedType = ResolveSelectedType(result.Type ?? fallbackType);
            NotifyPresentationChanged();
        }

        /// <summary>
        /// May be raised on any thread, so the updates are marshalled to the UI thread.
        /// </summary>
        private void OnStateChanged(bool enabled, int? type)
        {
            if (_disposed)
            {
                return;
            }

            RunOnUiThread(() =>
            {
                IsEnabled = enabled;
                if (type is int value)
                {
                    SelectedType = ResolveSelectedType(value);
                }

                NotifyPresentationChanged();
            });
        }

        private int ResolveSelectedType(int type)
        {
            // While enabled, the given type is used. While disabled, it is ignored in favour of
            // the remembered type, or else the current selection. For example, when disabled with
            // a reported 0 and a remembered 1, the result is 1.
            return IsEnabled
                ? EyeProtectionProtocol.NormalizeType(type)
                : EyeProtectionProtocol.NormalizeType(EyeProtectionTypeMemory.LastSelectedType ?? SelectedType);
        }

        private void SetBusy(bool value)
        {
            IsBusy = value;
            // Only CanConfigure reads IsBusy, so no other computed flag needs raising here.
            OnPropertyChanged(nameof(CanConfigure));
        }

        private void NotifyPresentationChanged()
        {
            OnPropertyChanged(nameof(CanConfigure));
            OnPropertyChanged(nameof(ShowModes));
            OnPropertyChanged(nameof(IsConsistentModeSelected));
            OnPropertyChanged(nameof(IsSmartModeSelected));
        }

        private static void ShowSetFailure()
        {
            // Falls back to built-in text when a resource key is not found.
            var title = Strings.ResourceManager.GetString("EyeProtection_SetFailedTitle", Strings.Culture) ?? "设置失败";
            var body = Strings.ResourceManager.GetString("EyeProtection_SetFailedContent", Strings.Culture) ?? "请稍后重试";
            Notifications.NotificationService.Instance.ShowToast(title, body, null, null, null, null, null, 3);
        }

        private static void RunOnUiThread(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Runs inline when there is no WPF application or the caller is already on its
            // dispatcher thread. Otherwise Invoke blocks until the action completes.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }

        public void Dispose()
        {
            // Repeated calls are no-ops.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _service.StateChanged -= OnStateChanged;
            GC.SuppressFinalize(this);
        }
    }
}
