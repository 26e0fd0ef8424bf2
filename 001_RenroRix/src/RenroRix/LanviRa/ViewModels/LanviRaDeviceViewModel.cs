/*
 * Holds view models for device entries in the device list. The abstract base takes the fields
 * shared by every device from a LanviRaDevice through UpdateCommon and also carries transfer
 * display state that outside code sets. LanviRaDeviceViewModel adds offline status and model name
 * for peer devices. LanviRaMyDeviceViewModel keeps only the common fields. Both are built with
 * FromModel and refreshed through UpdateFromModel. Computed properties are not stored, so each
 * setter raises change notifications for the computed properties that read it.
 */
using System;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Logging;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;
using LanviRaProtocol = RenroRix.Services.SmartShare.LanviRaProtocol;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using RenroRix.ControlCenter.Converters;

namespace RenroRix.LanviRa.ViewModels;

public abstract class LanviRaDeviceItemViewModel : ObservableObject
{
    private string _name = string.Empty;
    private string _deviceId = string.Empty;
    private uint _hostDeviceId;
    private int _deviceType;
    private int _sendState;
    private int _receiveState;
    private LanviRaTransferVisualState _transferVisualState = LanviRaTransferVisualState.Ready;
    private double _transferProgress;
    /// <summary>
    /// Starts as null, unlike the other strings; SecondaryStatusText treats null and whitespace as
    /// absent.
    /// </summary>
    private string _transferStatusText;

    protected LanviRaDeviceItemViewModel() { }

    /// <summary>
    /// Each override calls UpdateCommon first, so name, id, type and the send/receive states are
    /// refreshed on every update.
    /// </summary>
    internal abstract void UpdateFromModel(LanviRaDevice device);

    public string Name
    {
        get => _name;
        private set => SetProperty(ref _name, value);
    }

    public string DeviceId
    {
        get => _deviceId;
        private set => SetProperty(ref _deviceId, value);
    }

    public uint HostDeviceId
    {
        get => _hostDeviceId;
        private set => SetProperty(ref _hostDeviceId, value);
    }

    public int DeviceType
    {
        get => _deviceType;
        private set
        {
            // IconKey is computed from DeviceType, so it is raised only when the type actually
            // changes.
            if (SetProperty(ref _deviceType, value))
            {
                OnPropertyChanged(nameof(IconKey));
            }
        }
    }

    public int SendState
    {
        get => _sendState;
        private set
        {
            if (SetProperty(ref _sendState, value))
            {
                OnPropertyChanged(nameof(SecondaryStatusText));
                OnPropertyChanged(nameof(IsSecondaryStatusVisible));
            }
        }
    }

    public int ReceiveState
    {
        get => _receiveState;
        private set
        {
            if (SetProperty(ref _receiveState, value))
            {
                OnPropertyChanged(nameof(SecondaryStatusText));
                OnPropertyChanged(nameof(IsSecondaryStatusVisible));
            }
        }
    }

    public LanviRaTransferVisualState TransferVisualState
    {
        get => _transferVisualState;
        set
        {
            // Six computed properties read this state, so all of them are refreshed whenever the
            // value changes.
            if (SetProperty(ref _transferVisualState, value))
            {
                OnPropertyChanged(nameof(IsTransferTarget));
                OnPropertyChanged(nameof(SecondaryStatusText));
                OnPropertyChanged(nameof(IsSecondaryStatusVisible));
                OnPropertyChanged(nameof(IsSending));
                OnPropertyChanged(nameof(IsTransferProgressVisible));
                OnPropertyChanged(nameof(HasTransferError));
            }
        }
    }

    public double TransferProgress
    {
        get => _transferProgress;
        set => SetProperty(ref _transferProgress, value);
    }

    public string TransferStatusText
    {
        get => _transferStatusText;
        set
        {
            if (SetProperty(ref _transferStatusText, value))
            {
                OnPropertyChanged(nameof(SecondaryStatusText));
                OnPropertyChanged(nameof(IsSecondaryStatusVisible));
            }
        }
    }

    public string SecondaryStatusText
    {
        get
        {
            // The order of precedence is: transfer text while this device is a transfer target;
            // otherwise null until the active LanviRaViewModel reports restored snapshots; then
            // ReceiveState 32; then SendState 16. If both state values match, the ReceiveState
            // text wins.
            if (IsTransferTarget && !string.IsNullOrWhiteSpace(TransferStatusText))
            {
                return TransferStatusText;
            }

            // This reads a static owner that does not notify this item, so when the owner's state
            // changes, NotifySecondaryStatusChanged has to be called to refresh bindings.
            var owner = LanviRaViewModel.ActiveInstance;
            if (owner == null || !owner.TaskSnapshotsRestored)
            {
                return null;
            }

            if (ReceiveState == 32)
            {
                return Strings.LanviRa_DeviceBallSending;
            }

            return SendState == 16
                ? Strings.LanviRa_DeviceBallReceiving
                : null;
        }
    }

    public bool IsSecondaryStatusVisible =>
        !string.IsNullOrWhiteSpace(SecondaryStatusText);

    /// <summary>
    /// Both the enum's default value and Ready count as not targeted, so a freshly reset item is
    /// not treated as a transfer target.
    /// </summary>
    public bool IsTransferTarget =>
        TransferVisualState != default(LanviRaTransferVisualState) && TransferVisualState != LanviRaTransferVisualState.Ready;

    public bool IsSending => TransferVisualState == LanviRaTransferVisualState.Sending;
    public bool IsTransferProgressVisible => TransferVisualState is LanviRaTransferVisualState.Waiting or LanviRaTransferVisualState.Negotiating;
    public bool HasTransferError => TransferVisualState is LanviRaTransferVisualState.Failed or LanviRaTransferVisualState.Busy or LanviRaTransferVisualState.Rejected or LanviRaTransferVisualState.Canceled;

    public string IconKey => LanviRaDeviceTypeMapper.GetIconKey(DeviceType);

    protected void UpdateCommon(LanviRaDevice device)
    {
        // Takes the first non-blank value of Name, ModelName, DeviceId and IdHash; for example,
        // Name "  " and ModelName "X1" give "X1". If all are blank, the result is an empty string.
        Name = LanviRaDeviceViewModel.SanitizeName(
            FirstNotEmpty(device.Name, device.ModelName, device.DeviceId, device.IdHash));
        DeviceId = LanviRaProtocol.GetRpcDeviceId(device);
        HostDeviceId = device.Id;
        DeviceType = device.DeviceType;
        SendState = device.SendState;
        ReceiveState = device.ReceiveState;
    }

    protected static string FirstNotEmpty(params string[] values)
    {
        // Never returns null; this keeps SanitizeName's string calls off null in the Name path.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Copies only the three transfer fields, raising notifications through their setters; device
    /// data from UpdateFromModel is left as it is.
    /// </summary>
    public void CopyTransferStateFrom(LanviRaDeviceItemViewModel source)
    {
        TransferVisualState = source.TransferVisualState;
        TransferProgress = source.TransferProgress;
        TransferStatusText = source.TransferStatusText;
    }

    public void ResetTransferState()
    {
        // Going back to Ready makes IsTransferTarget false, so SecondaryStatusText falls back to
        // the send/receive state texts.
        TransferVisualState = LanviRaTransferVisualState.Ready;
        TransferProgress = 0;
        TransferStatusText = null;
    }

    public void NotifySecondaryStatusChanged()
    {
        OnPropertyChanged(nameof(SecondaryStatusText));
        OnPropertyChanged(nameof(IsSecondaryStatusVisible));
    }
}

public sealed class LanviRaDeviceViewModel : LanviRaDeviceItemViewModel
{
    private bool _offline;
    private string _statusText = string.Empty;
    private string _modelName = string.Empty;

    public bool Offline
    {
        get => _offline;
        private set => SetProperty(ref _offline, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string ModelName
    {
        get => _modelName;
        private set
        {
            if (SetProperty(ref _modelName, value))
            {
                OnPropertyChanged(nameof(DisplayModelName));
            }
        }
    }

    public string DisplayModelName => !string.IsNullOrWhiteSpace(ModelName)
        ? ModelName
        : DeviceTypeName;

    public string DeviceTypeName => LanviRaDeviceTypeMapper.GetDisplayName(DeviceType);

    public static LanviRaDeviceViewModel FromModel(LanviRaDevice device)
    {
        var vm = new LanviRaDeviceViewModel();
        vm.UpdateFromModel(device);
        return vm;
    }

    internal override void UpdateFromModel(LanviRaDevice device)
    {
        UpdateCommon(device);
        // ModelName is sanitized the same way as Name, so line breaks in a model string do not
        // reach the UI.
        ModelName = SanitizeName(device.ModelName);
        Offline = device.Offline;
        StatusText = device.Offline
            ? Strings.LanviRa_Offline
            : Strings.LanviRa_Available;
        // DeviceType's setter raises only IconKey, so the two type-derived texts are raised here;
        // DisplayModelName can change even when ModelName does not.
        OnPropertyChanged(nameof(DeviceTypeName));
        OnPropertyChanged(nameof(DisplayModelName));
    }

    /// <summary>
    /// Drops carriage returns, turns line feeds into spaces and trims; for example, "Pad\r\nPro "
    /// becomes "Pad Pro".
    /// </summary>
    internal static string SanitizeName(string name)
    {
        return name
            .Replace("\r", "")
            .Replace("\n", " ")
            .Trim();
    }
}

public sealed class LanviRaMyDeviceViewModel : LanviRaDeviceItemViewModel
{
    public static LanviRaMyDeviceViewModel FromModel(LanviRaDevice device)
    {
        var vm = new LanviRaMyDeviceViewModel();
        vm.UpdateFromModel(device);
        return vm;
    }

    internal override void UpdateFromModel(LanviRaDevice device)
    {
        UpdateCommon(device);
    }
}
