/*
 * A WPF list-item control that shows one device: its name, icon, connection state, status text, an
 * optional Synergy badge, pin state and an NFC corner mark, all exposed as dependency properties
 * for XAML bindings. CanPin is the one derived value: whenever AllowPinning or DeviceType changes,
 * OnPinningStateChanged passes both current values to DeviceCenterPinPolicy.CanPin and stores the
 * result. Because that callback runs only on a change, CanPin keeps its default of false until one
 * of those two properties gets a value different from its default. A click on ContentButton hands
 * the item's DeviceModel DataContext to ExCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;

namespace RenroRix.ControlCenter.Controls;

public partial class DeviceCenterListItemControl : UserControl
{
    /// <summary>
    /// 设备名称
    /// </summary>
    public static readonly DependencyProperty DeviceNameProperty =
        DependencyProperty.Register(nameof(DeviceName), typeof(string), typeof(DeviceCenterListItemControl),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// 设备图标
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(ImageSource), typeof(DeviceCenterListItemControl));

    /// <summary>
    /// 连接状态
    /// </summary>
    public static readonly DependencyProperty ConnectStateProperty =
        DependencyProperty.Register(nameof(ConnectState), typeof(DeviceConnectState), typeof(DeviceCenterListItemControl),
            new PropertyMetadata(DeviceConnectState.Disconnected));

    /// <summary>
    /// 状态文本
    /// </summary>
    public static readonly DependencyProperty StatusTextProperty =
        DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(DeviceCenterListItemControl),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// 是否有 Synergy 状态
    /// </summary>
    public static readonly DependencyProperty HasSynergyStateProperty =
        DependencyProperty.Register(nameof(HasSynergyState), typeof(bool), typeof(DeviceCenterListItemControl),
            new PropertyMetadata(false));

    /// <summary>
    /// 是否隐藏 Synergy 状态标记
    /// </summary>
    public static readonly DependencyProperty HideSynergyStateProperty =
        DependencyProperty.Register(nameof(HideSynergyState), typeof(bool), typeof(DeviceCenterListItemControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Synergy 状态文本
    /// </summary>
    public static readonly DependencyProperty SynergyStateTextProperty =
        DependencyProperty.Register(nameof(SynergyStateText), typeof(string), typeof(DeviceCenterListItemControl),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Synergy 状态图标
    /// </summary>
    public static readonly DependencyProperty SynergyStateIconProperty =
        DependencyProperty.Register(nameof(SynergyStateIcon), typeof(ImageSource), typeof(DeviceCenterListItemControl));

    /// <summary>
    /// 卡片点击命令
    /// </summary>
    public static readonly DependencyProperty ExCommandProperty =
        DependencyProperty.Register(nameof(ExCommand), typeof(ICommand), typeof(DeviceCenterListItemControl));

    /// <summary>
    /// 置顶/取消置顶命令
    /// </summary>
    public static readonly DependencyProperty PinCommandProperty =
        DependencyProperty.Register(nameof(PinCommand), typeof(ICommand), typeof(DeviceCenterListItemControl));

    /// <summary>
    /// Changing AllowPinning recomputes CanPin through OnPinningStateChanged.
    /// </summary>
    public static readonly DependencyProperty AllowPinningProperty =
        DependencyProperty.Register(
            nameof(AllowPinning),
            typeof(bool),
            typeof(DeviceCenterListItemControl),
            new PropertyMetadata(false, OnPinningStateChanged));

    /// <summary>
    /// Derived value: OnPinningStateChanged writes it through the private setter, combining
    /// AllowPinning with DeviceType.
    /// </summary>
    public static readonly DependencyProperty CanPinProperty =
        DependencyProperty.Register(nameof(CanPin), typeof(bool), typeof(DeviceCenterListItemControl), new PropertyMetadata(false));

    public static readonly DependencyProperty IsPinnedProperty =
        DependencyProperty.Register(nameof(IsPinned), typeof(bool), typeof(DeviceCenterListItemControl), new PropertyMetadata(false));

    public static readonly DependencyProperty IsOfflinePinnedPlaceholderProperty =
        DependencyProperty.Register(nameof(IsOfflinePinnedPlaceholder), typeof(bool), typeof(DeviceCenterListItemControl), new PropertyMetadata(false));

    /// <summary>
    /// 设备类型（参与决定是否可置顶）
    /// </summary>
    public static readonly DependencyProperty DeviceTypeProperty =
        DependencyProperty.Register(
            nameof(DeviceType),
            typeof(DeviceType),
            typeof(DeviceCenterListItemControl),
            new PropertyMetadata(DeviceType.Phone, OnPinningStateChanged));

    /// <summary>
    /// UseSolidConnectingVisual
    /// </summary>
    public static readonly DependencyProperty UseSolidConnectingVisualProperty =
        DependencyProperty.Register(nameof(UseSolidConnectingVisual), typeof(bool), typeof(DeviceCenterListItemControl), new PropertyMetadata(false));

    /// <summary>
    /// Shared change callback for AllowPinning and DeviceType. It reads both current values rather
    /// than e.NewValue, so the result reflects both properties whichever one changed. For example,
    /// setting AllowPinning to true while DeviceType is Phone stores
    /// DeviceCenterPinPolicy.CanPin(true, Phone).
    /// </summary>
    private static void OnPinningStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The cast holds because this callback is registered only on properties owned by this
        // control type.
        var control = (DeviceCenterListItemControl)d;
        control.CanPin = DeviceCenterPinPolicy.CanPin(control.AllowPinning, control.DeviceType);
    }

    public string DeviceName
    {
        get => (string)GetValue(DeviceNameProperty);
        set => SetValue(DeviceNameProperty, value);
    }

    public ImageSource Icon
    {
        get => (ImageSource)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public DeviceConnectState ConnectState
    {
        get => (DeviceConnectState)GetValue(ConnectStateProperty);
        set => SetValue(ConnectStateProperty, value);
    }

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public bool HasSynergyState
    {
        get => (bool)GetValue(HasSynergyStateProperty);
        set => SetValue(HasSynergyStateProperty, value);
    }

    public bool HideSynergyState
    {
        get => (bool)GetValue(HideSynergyStateProperty);
        set => SetValue(HideSynergyStateProperty, value);
    }

    public string SynergyStateText
    {
        get => (string)GetValue(SynergyStateTextProperty);
        set => SetValue(SynergyStateTextProperty, value);
    }

    public ImageSource SynergyStateIcon
    {
        get => (ImageSource)GetValue(SynergyStateIconProperty);
        set => SetValue(SynergyStateIconProperty, value);
    }

    public ICommand ExCommand
    {
        get => (ICommand)GetValue(ExCommandProperty);
        set => SetValue(ExCommandProperty, value);
    }

    public ICommand PinCommand
    {
        get => (ICommand)GetValue(PinCommandProperty);
        set => SetValue(PinCommandProperty, value);
    }

    public bool AllowPinning
    {
        get => (bool)GetValue(AllowPinningProperty);
        set => SetValue(AllowPinningProperty, value);
    }

    public bool CanPin
    {
        get => (bool)GetValue(CanPinProperty);
        // The setter is private, so outside code gets its value only by changing AllowPinning or
        // DeviceType.
        private set => SetValue(CanPinProperty, value);
    }

    public bool IsPinned
    {
        get => (bool)GetValue(IsPinnedProperty);
        set => SetValue(IsPinnedProperty, value);
    }

    public bool IsOfflinePinnedPlaceholder
    {
        get => (bool)GetValue(IsOfflinePinnedPlaceholderProperty);
        set => SetValue(IsOfflinePinnedPlaceholderProperty, value);
    }

    public DeviceType DeviceType
    {
        get => (DeviceType)GetValue(DeviceTypeProperty);
        set => SetValue(DeviceTypeProperty, value);
    }

    /// <summary>
    /// UseSolidConnectingVisual
    /// </summary>
    public bool UseSolidConnectingVisual
    {
        get => (bool)GetValue(UseSolidConnectingVisualProperty);
        set => SetValue(UseSolidConnectingVisualProperty, value);
    }

    /// <summary>
    /// 是否显示 NFC 角标
    /// </summary>
    public static readonly DependencyProperty ShowNfcIconProperty =
        DependencyProperty.Register(nameof(ShowNfcIcon), typeof(bool), typeof(DeviceCenterListItemControl), new PropertyMetadata(false));

    public bool ShowNfcIcon
    {
        get => (bool)GetValue(ShowNfcIconProperty);
        set => SetValue(ShowNfcIconProperty, value);
    }

    /// <summary>
    /// The icon is looked up again on every read, using the theme's IsDark value at that moment. It
    /// is a plain getter, so it raises no change notification.
    /// </summary>
    public ImageSource? NfcIcon => CornerIconService.Load("nfc_intersect.svg", RenroRix.Themes.ThemeManager.Instance.IsDark);

    public DeviceCenterListItemControl()
    {
        InitializeComponent();
        // Wired after InitializeComponent, because ContentButton exists only once the XAML has
        // loaded.
        ContentButton.Click += OnClick;
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
        // The command always receives the DeviceModel itself; with any other DataContext the click
        // does nothing.
        if (DataContext is not DeviceModel model)
            return;

        // Nothing runs when ExCommand is null or when CanExecute returns false for this model.
        if (ExCommand?.CanExecute(model) == true)
            ExCommand.Execute(model);
    }
}
