/*
 * Holds the bindable state behind a control center view: logo, avatar and icon images, edit mode,
 * login state and restriction tip text, plus events that ask the hosting view to open device lists
 * or panels, or to hide itself. The CommunityToolkit source generator turns each underscored field
 * marked ObservableProperty into a notifying public property. NotifyPropertyChangedFor makes
 * edit-mode and removal-permission changes also raise notifications for the derived visibility
 * flags. Both shown constructors chain to a two-argument constructor, filling in a JSON layout
 * store and a default action service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;

namespace RenroRix.ControlCenter.ViewModels
{
    public partial class ControlCenterViewModel : ObservableObject, IDisposable
    {
        private const int MinAddedButtonCount = 8;
        private const int ScreenTouchStateLoadAttempts = 3;
        private readonly IButtonLayoutStore _buttonLayoutStore;
        private readonly IControlCenterActionService _actionService;

        /// <summary>
        /// Any returns false for an empty group collection, so with no groups the empty state is
        /// shown while editing.
        /// </summary>
        public bool HasAvailableButtons => AvailableFunctionGroups.Any(g => g.HasItems);
        /// <summary>
        /// This flag and ShowAvailableEmptyState never both hold: while editing exactly one is
        /// true, and outside edit mode both are false.
        /// </summary>
        public bool ShowAvailableGroups => IsEditing && HasAvailableButtons;
        public bool ShowAvailableEmptyState => IsEditing && !HasAvailableButtons;

        [ObservableProperty]
        private ImageSource _deviceCenterLogo;

        [ObservableProperty]
        private ImageSource _accountAvatar;

        [ObservableProperty]
        private ImageSource _accountEditIcon;

        [ObservableProperty]
        private ImageSource _deviceCenterMoreIcon;

        /// <summary>
        /// Changing edit mode re-raises notifications for all three derived flags, because each of
        /// them reads IsEditing.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanShowRemoveButton))]
        [NotifyPropertyChangedFor(nameof(ShowAvailableGroups))]
        [NotifyPropertyChangedFor(nameof(ShowAvailableEmptyState))]
        private bool _isEditing;

        /// <summary>
        /// Only CanShowRemoveButton depends on this value, so only its notification is re-raised.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanShowRemoveButton))]
        private bool _canRemoveButtons;

        [ObservableProperty]
        private string _deviceCenterRestrictionTip;

        [ObservableProperty]
        private string _deviceCenterRestrictionAction;

        /// <summary>
        /// Bound alongside the restriction tip and action text, so the view can run whatever action
        /// is currently offered.
        /// </summary>
        [ObservableProperty]
        private ICommand _deviceCenterRestrictionCommand;

        private RenroRix.ControlCenter.Services.EyeProtectionInfo _eyeProtectionInfo;
        private bool _isScreenTouchBusy;
        private bool _isEyeProtectionBusy;
        private bool _isHdrEnabled;
        private bool _isSubtitleTranscriptionBusy;
        private bool _isPortraitCenterBusy;
        private RenroRix.ControlCenter.Models.DeviceModel _cameraBallDevice;
        private bool _disposed;
        private CancellationTokenSource _avatarLoadCts;
        private long _avatarLoadVersion;
        /// <summary>
        /// These parameterless events carry no data and only signal the view to open the matching
        /// page or list.
        /// </summary>
        public event System.Action OpenDeviceCenterRequested;
        public event System.Action OpenMiracastDeviceListRequested;
        public event System.Action OpenLanviRaRequested;
        public event System.Action OpenNoiseSuppressionRequested;
        public event System.Action OpenEyeProtectionRequested;
        /// <summary>
        /// Gives same-assembly callers direct access to the eye protection service held by this
        /// view model.
        /// </summary>
        internal RenroRix.ControlCenter.Services.EyeProtectionService EyeProtectionService => _eyeProtectionService;
        public event System.Action OpenSmartshareDesktopDeviceListRequested;
        public event System.Action OpenHotSpotDeviceListRequested;
        public event System.Action OpenKeyboardMouseShareDeviceListRequested;
        public event System.Action HideControlCenterRequested;
        /// <summary>
        /// Unlike the other request events, this one passes the device whose detail panel should
        /// open.
        /// </summary>
        public event System.Action<RenroRix.ControlCenter.Models.DeviceModel> DevicePanelDetailRequested;

        /// <summary>
        /// Returns the same dictionary instance typed as read-only, so callers see later changes
        /// but cannot add or remove entries through this interface.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<FunctionType, FunctionModel> FunctionLookup => _functionLookup;

        [ObservableProperty]
        private bool _isLoggedIn;

        [ObservableProperty]
        private bool _isLoginBusy;

        [ObservableProperty]
        private ImageSource _userAvatar;
        /// <summary>
        /// 2000 milliseconds, so a function error tip stays up for two seconds.
        /// </summary>
        private const int FunctionErrorTipDurationMilliseconds = 2000;
        private long _loginStateVersion;
        private string _lastAppliedLoginStateFingerprint;
        private string _appliedAvatarUserId;
        private string _appliedAvatarUrl;
        private Task _deviceCenterStatusRefreshTask;
        private IAsyncRelayCommand _exitPowerSaveCommand;
        private IAsyncRelayCommand _openInterconnectSettingsCommand;
        private bool? _isInterconnectPowerSavingEnabled;
        private bool _isDeviceCenterStatusInitialized;
        private bool _isExitingPowerSave;
        private IAsyncRelayCommand<PerformanceModeOption> _selectPerformanceModeCommand;
        private Action<PerformanceModeValue> _performanceModeChangedHandler;
        private Action<bool> _acPowerChangedHandler;
        private PowerModeChangedEventHandler _powerModeChangedHandler;
        private PerformanceModeValue? _currentPerformanceMode;
        private bool _isPerformanceModeInitialized;
        private bool _isPerformanceModeRefreshing;
        private bool _isPerformanceModeLoading;
        private bool _isPerformanceModeSwitching;
        private bool _isPerformanceModeAvailable;
        private bool _supportsLongBatteryLifeAndIntelligent;
        private bool _hasAuthoritativePerformanceModeCapability;
        private bool? _isRatedPowerAdapter;
        private string _performanceModeTip;
        private int _performanceModeConsecutiveRefreshFailures;
        private System.Nullable<RenroRix.ControlCenter.Services.ElteriaInstallationState> _elteriaInstallationState;
        private string _expectedPinnedAccountId;
        private bool _hasExpectedPinnedAccountId;
        private long _pinnedSnapshotGeneration;
        private System.Collections.Generic.IReadOnlyList<string> _currentAccountPinnedDeviceIds;

        [ObservableProperty]
        private string _userId;

        /// <summary>
        /// Recomputed from PanelDevices.Count on every read; it raises no change notification of
        /// its own.
        /// </summary>
        public bool HasDevices => PanelDevices.Count > 0;

        /// <summary>
        /// Both conditions must hold: with IsEditing true and CanRemoveButtons false, the remove
        /// button stays hidden.
        /// </summary>
        public bool CanShowRemoveButton => IsEditing && CanRemoveButtons;

        /// <summary>
        /// Chains with a JsonButtonLayoutStore constructed from a null argument and a new
        /// ControlCenterActionService.
        /// </summary>
        public ControlCenterViewModel() : this(new JsonButtonLayoutStore(null), new ControlCenterActionService())
        { }

        /// <summary>
        /// Takes the caller's layout store and supplies only a new ControlCenterActionService.
        /// </summary>
        public ControlCenterViewModel(IButtonLayoutStore buttonLayoutStore) : this(buttonLayoutStore, new ControlCenterActionService())
        { }
    }
}
