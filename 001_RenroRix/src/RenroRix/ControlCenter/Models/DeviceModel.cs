/*
 * Holds the observable state of one device in the control center: identity, connection, features,
 * battery and earphone readings, and pin flags. It owns a DeviceSynergyStage and subscribes to
 * that stage's SubWorkStates collection and OnScreenApp object. When the stage reports that either
 * was replaced, it moves the subscription to the new instance. Any change in the stage, the
 * collection or the on-screen app raises change notifications for the computed synergy properties,
 * which ask DeviceSynergyVisualService for their values, and copies two of the results into
 * observable fields. A static helper picks a per-type icon from the dark icon set.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Services;
using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.Models;

/// <summary>
/// Device data model class
/// </summary>
public partial class DeviceModel : ObservableObject
{
    #region Basic Device Information
    
    /// <summary>
    /// These hold the instances currently subscribed to, so the handler can be removed before
    /// switching to a replacement; otherwise a replaced collection or app would keep triggering
    /// refreshes on this model.
    /// </summary>
    private INotifyCollectionChanged? _subscribedSubWorkStates;
    private INotifyPropertyChanged? _subscribedOnScreenApp;

    
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Local database sequential ID (auto-increment)
    /// </summary>
    public int LocalId { get; set; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private ImageSource? _icon;
    
    public DeviceType DeviceType { get; init; }

    [ObservableProperty]
    private bool _isConnected;
    
    [ObservableProperty]
    private string _statusText = string.Empty;
    
    /// <summary>
    /// Device source (used to distinguish local devices "local" or paired devices)
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// SupportsPadShare is computed from Features, so bindings to it only update because of this
    /// extra notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SupportsPadShare))]
    private DeviceFeatureType _features = DeviceFeatureType.None;

    [ObservableProperty]
    private DeviceConnectState _connectState;

    public DeviceSynergyStage CurDeviceSynergyStage { get; } = new();

    [ObservableProperty]
    private string _synergyStateText = string.Empty;

    [ObservableProperty]
    private bool _hasSynergyState;

    [ObservableProperty]
    private bool _isRecently;

    [ObservableProperty]
    private MiracastProjectionMode _lastMiracastMode = MiracastProjectionMode.Unknown;

    public DeviceModel()
    {
        // Handlers are attached to the initial SubWorkStates and OnScreenApp here; later
        // replacements are caught by the stage's PropertyChanged handler.
        CurDeviceSynergyStage.PropertyChanged += OnCurDeviceSynergyStagePropertyChanged;
        AttachSubWorkStates(CurDeviceSynergyStage.SubWorkStates);
        AttachOnScreenApp(CurDeviceSynergyStage.OnScreenApp);
    }

    /// <summary>
    /// Re-attaches only when OnScreenApp or SubWorkStates itself is replaced, but refreshes the
    /// visual properties for every stage property change.
    /// </summary>
    private void OnCurDeviceSynergyStagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeviceSynergyStage.OnScreenApp))
        {
            AttachOnScreenApp(CurDeviceSynergyStage.OnScreenApp);
        }
        else if (e.PropertyName == nameof(DeviceSynergyStage.SubWorkStates))
        {
            AttachSubWorkStates(CurDeviceSynergyStage.SubWorkStates);
        }

        RefreshSynergyVisualProperties();
    }

    private void AttachSubWorkStates(INotifyCollectionChanged subWorkStates)
    {
        // Calling again with the same instance does nothing, so the handler is never added twice;
        // a double subscription would run each refresh twice.
        if (ReferenceEquals(_subscribedSubWorkStates, subWorkStates))
        {
            return;
        }

        if (_subscribedSubWorkStates != null)
        {
            _subscribedSubWorkStates.CollectionChanged -= OnSynergySubWorkStatesChanged;
        }

        _subscribedSubWorkStates = subWorkStates;
        // If the new value is null, the model stays unsubscribed until a later replacement
        // arrives.
        if (_subscribedSubWorkStates != null)
        {
            _subscribedSubWorkStates.CollectionChanged += OnSynergySubWorkStatesChanged;
        }
    }

    /// <summary>
    /// Works like AttachSubWorkStates, but for property changes of the on-screen app, which may be
    /// null.
    /// </summary>
    private void AttachOnScreenApp(INotifyPropertyChanged? onScreenApp)
    {
        if (ReferenceEquals(_subscribedOnScreenApp, onScreenApp))
        {
            return;
        }

        if (_subscribedOnScreenApp != null)
        {
            _subscribedOnScreenApp.PropertyChanged -= OnSynergyOnScreenAppPropertyChanged;
        }

        _subscribedOnScreenApp = onScreenApp;
        if (_subscribedOnScreenApp != null)
        {
            _subscribedOnScreenApp.PropertyChanged += OnSynergyOnScreenAppPropertyChanged;
        }
    }

    private void OnSynergySubWorkStatesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshSynergyVisualProperties();
    }

    private void OnSynergyOnScreenAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshSynergyVisualProperties();
    }

    /// <summary>
    /// Raises notifications for the five computed synergy properties, then copies the visibility
    /// and text into HasSynergyState and SynergyStateText. The generated setters notify only when
    /// the value actually differs.
    /// </summary>
    public void RefreshSynergyVisualProperties()
    {
        OnPropertyChanged(nameof(HasVisibleSynergyIcon));
        OnPropertyChanged(nameof(SynergyIcon));
        OnPropertyChanged(nameof(SynergyText));
        OnPropertyChanged(nameof(SynergyIconSize));
        OnPropertyChanged(nameof(SynergyIconMargin));
        HasSynergyState = HasVisibleSynergyIcon;
        SynergyStateText = SynergyText;
    }

    #endregion

    #region Device Capabilities
    
    public bool SupportsPadShare => HasFeature(DeviceFeatureType.PadShare);
    
    public bool HasFeature(DeviceFeatureType feature)
    {
        // True only when every bit of the requested flag is set; for example, Features = PadShare
        // combined with any other flag still yields true for PadShare. Passing None always returns
        // true.
        return (Features & feature) == feature;
    }
    #endregion

    #region Synergy State (Status Icon)

    /// <summary>
    /// Whether synergy process icon should be displayed
    /// </summary>
    public bool HasVisibleSynergyIcon
        => DeviceSynergyVisualService.IsVisible(CurDeviceSynergyStage);

    /// <summary>
    /// Icon corresponding to synergy process stage
    /// </summary>
    public ImageSource? SynergyIcon
        => DeviceSynergyVisualService.ResolveIcon(CurDeviceSynergyStage);

    /// <summary>
    /// Text corresponding to synergy process stage
    /// </summary>
    public string SynergyText
        => DeviceSynergyVisualService.ResolveText(CurDeviceSynergyStage);

    /// <summary>
    /// Icon size corresponding to synergy process stage
    /// </summary>
    public double SynergyIconSize
        => DeviceSynergyVisualService.ResolveIconSize(CurDeviceSynergyStage);

    /// <summary>
    /// Like the other synergy properties, this is read on demand from the service and refreshed
    /// only through RefreshSynergyVisualProperties.
    /// </summary>
    public Thickness SynergyIconMargin
        => DeviceSynergyVisualService.ResolveIconMargin(CurDeviceSynergyStage);
    
    /// <summary>
    /// Unlike the generated properties, these flags raise no change notifications.
    /// </summary>
    public bool HasMiracastModeSnapshot { get; set; }
    
    public bool HasBatteryStateSnapshot { get; set; }
    
    public bool HasEarphoneStateSnapshot { get; set; }
    #endregion

    
    /// <summary>
    /// A car loads a PNG as a BitmapImage; the listed types load an SVG through SvgIconConverter.
    /// Both use the "Dark" variant. Unlisted types and missing files return null.
    /// </summary>
    public static ImageSource? LoadIconForType(DeviceType type)
    {
        if (type == DeviceType.Car)
        {
            var iconPath = SvgIconConverter.GetIconPath("car.png", "Dark");
            if (!File.Exists(iconPath))
            {
                return null;
            }

            return new BitmapImage(new Uri(iconPath));
        }

        // Any type not listed here, for example an unrecognised DeviceType, maps to null and gets
        // no icon.
        var fileName = type switch
        {
            DeviceType.Phone => "phone.svg",
            DeviceType.Pad => "pad.svg",
            DeviceType.TV => "tv.svg",
            DeviceType.Earphone => "earphone.svg",
            DeviceType.Camera => "camera.svg",
            _ => null
        };

        if (fileName == null)
            return null;

        var svgFilePath = SvgIconConverter.GetIconPath(fileName, "Dark");
        if (!File.Exists(svgFilePath))
        {
            return null;
        }
        
        return SvgIconConverter.LoadFromPath(svgFilePath);
    }
    
    /// <summary>
    /// Each field below becomes a generated public property that raises PropertyChanged when set to
    /// a new value.
    /// </summary>
    [ObservableProperty]
    private bool _isPinned;

    [ObservableProperty]
    private bool _isOfflinePinnedPlaceholder;

    [ObservableProperty]
    private int _batteryPercent;

    [ObservableProperty]
    private bool _isCharging;

    [ObservableProperty]
    private bool _showNfcIcon;

    [ObservableProperty]
    private bool _isPhoneLocked;

    /// <summary>
    /// Left, right and box levels are kept apart from BatteryPercent, so earphones can report each
    /// part separately.
    /// </summary>
    [ObservableProperty]
    private int _leftBatteryPercent;

    [ObservableProperty]
    private int _rightBatteryPercent;

    [ObservableProperty]
    private int _boxBatteryPercent;

    [ObservableProperty]
    private bool _isAutoConnectEnabled;

    [ObservableProperty]
    private int _noiseCancelMode;

    [ObservableProperty]
    private bool _isAutoConnectCarEnabled;

}
