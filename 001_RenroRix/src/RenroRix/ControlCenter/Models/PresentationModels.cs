/*
 * Defines the models that WPF bindings read for the control center. A static registry resolves
 * icons by function type and open state. Function card models combine Enable and IsBusy into one
 * effective-enabled flag. Groups report whether they have items, and noise-suppression microphone
 * mode items sit alongside them. A set of pure predicates decides what the noise-suppression page
 * shows and which reports it ignores. The models derive from ObservableObject, so property setters
 * raise change notifications that refresh bindings.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using RenroRix.ControlCenter.Localization;
using RenroRix.MeetingAssistant;

namespace RenroRix.ControlCenter.Models;

/// <summary>
/// 图标集（Normal / Opened），由 <see cref="FunctionIconMap"/> 按功能类型缓存。
/// </summary>
public record IconSet(ImageSource? Normal, ImageSource? Opened = null)
{
    /// <summary>
    /// 根据 Opened 桥接状态解析当前应显示的图标
    /// </summary>
    public ImageSource? Resolve(bool opened) => opened ? Opened ?? Normal : Normal;
}

/// <summary>
/// 全局图标注册表：按功能类型登记图标集。
/// </summary>
public static class FunctionIconMap
{
    /// <summary>
    /// Static, so every caller in the process shares one registry.
    /// </summary>
    private static readonly Dictionary<FunctionType, IconSet> _map = new();

    /// <summary>
    /// Overwrites any earlier set for the type and raises no event; call NotifyRefreshed after
    /// registering so listeners resolve their icons again.
    /// </summary>
    public static void Register(FunctionType type, IconSet icons) => _map[type] = icons;

    /// <summary>
    /// Does nothing when no handler is subscribed; handlers run synchronously on the calling
    /// thread.
    /// </summary>
    public static void NotifyRefreshed() => MapRefreshed?.Invoke();

    /// <summary>
    /// Unregistered types yield null; registered ones defer to IconSet.Resolve, so opened true with
    /// a null Opened returns Normal.
    /// </summary>
    public static ImageSource? Resolve(FunctionType type, bool opened) =>
        _map.TryGetValue(type, out var set) ? set.Resolve(opened) : null;

    public static event Action? MapRefreshed;
}

/// <summary>
/// 右键菜单项：由 ViewModel 维护，View 侧转换为 WPF MenuItem
/// </summary>
public record ContextMenuItem(string Header, ICommand? Command);

/// <summary>
/// 功能卡片模型基类：描述文案、开关状态、忙碌状态与右键菜单。
/// </summary>
public class FunctionModel(FunctionType type, string description, ICommand? buttonAction)
    : ObservableObject, IFunctionModel
{
    /// <summary>
    /// Subclasses can read these protected backing fields, but setting them directly skips the
    /// change notifications that the properties raise.
    /// </summary>
    protected bool _opened;
    protected bool _opening;
    protected bool _isBusy;
    /// <summary>
    /// Starts from the same constructor argument as DefaultDescription; DefaultDescription stays
    /// fixed while Description can be changed.
    /// </summary>
    protected string _description = description;
    protected string? _errorTipText;
    protected string? _disabledTip;
    protected bool _enable = true;
    protected List<ContextMenuItem> _contextMenuItems = [];

    /// <summary>展示文本</summary>
    public string Description { get => _description; set => SetProperty(ref _description, value); }

    /// <summary>错误提示文本</summary>
    public string? ErrorTipText { get => _errorTipText; set => SetProperty(ref _errorTipText, value); }

    /// <summary>
    /// Starts as the constructor type, and only this class or a subclass can change it; Type reads
    /// through to it.
    /// </summary>
    public FunctionType FuncType { get; protected set; } = type;

    public FunctionType Type => FuncType;

    /// <summary>
    /// 按钮命令，可为 null。
    /// </summary>
    public ICommand? ButtonAction { get; } = buttonAction;

    /// <summary>默认描述文案，供子类刷新时重置用</summary>
    public string DefaultDescription { get; } = description;

    /// <summary>开关状态</summary>
    public bool Opened { get => _opened; set => SetProperty(ref _opened, value); }

    /// <summary>正在开启状态</summary>
    public bool Opening { get => _opening; set => SetProperty(ref _opening, value); }

    /// <summary>忙碌状态：变化时同步通知 <see cref="IsEffectivelyEnabled"/>。</summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // SetProperty returns true only when the value actually changes, so
            // IsEffectivelyEnabled is raised only then; for example, with Enable true, setting
            // IsBusy to true turns IsEffectivelyEnabled false.
            if (SetProperty(ref _isBusy, value))
                OnPropertyChanged(nameof(IsEffectivelyEnabled));
        }
    }

    public bool Enable
    {
        get => _enable;
        set
        {
            // Uses the same pattern as IsBusy because IsEffectivelyEnabled depends on both.
            if (SetProperty(ref _enable, value))
                OnPropertyChanged(nameof(IsEffectivelyEnabled));
        }
    }

    /// <summary>有效交互状态：Enable 为 true 且不处于忙碌状态时为 true。</summary>
    public bool IsEffectivelyEnabled => Enable && !IsBusy;

    /// <summary>禁用提示文本</summary>
    public string? DisabledTip { get => _disabledTip; set => SetProperty(ref _disabledTip, value); }

    /// <summary>
    /// 右键菜单项：由 ViewModel 维护的领域数据，View 侧转换为 WPF MenuItem
    /// </summary>
    public List<ContextMenuItem> ContextMenuItems
    {
        get => _contextMenuItems;
        // SetProperty uses default equality, which for a List is reference equality; adding to the
        // existing list raises nothing, so assign a new list to refresh bindings.
        set => SetProperty(ref _contextMenuItems, value);
    }
}

/// <summary>
/// 单命令功能模型
/// </summary>
public class FunctionSingleCommandModel
    : FunctionModel
{
    /// <summary>
    /// Takes description before type, the reverse of the base constructor's order.
    /// </summary>
    public FunctionSingleCommandModel(string description, FunctionType funcType, ICommand? buttonAction = null)
        : base(funcType, description, buttonAction) { }

    /// <summary>
    /// Plain property with no change notification.
    /// </summary>
    public int SortOrder { get; set; }
}

/// <summary>
/// 二级列表分组：标题与子项，Items 变化时通知 HasItems 以便绑定刷新
/// </summary>
public class FunctionGroupModel
    : ObservableObject
{
    public FunctionGroupModel(string title)
    {
        Title = title;
        // Items is get-only, so this one subscription covers every add, remove or clear for the
        // object's lifetime.
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasItems));
    }

    /// <summary>
    /// 分区标题
    /// </summary>
    public string Title { get; }

    public ObservableCollection<FunctionSingleCommandModel> Items { get; } = [];

    /// <summary>分区是否含有子项</summary>
    public bool HasItems => Items.Count > 0;
}

/// <summary>
/// 降噪麦克风模式条目
/// </summary>
public partial class NsMicItemModel : ObservableObject
{
    /// <summary>
    /// 模式项标题
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// 模式项副标题
    /// </summary>
    public string SubTitle { get; init; } = string.Empty;

    /// <summary>
    /// 模式项是否启用
    /// </summary>
    [ObservableProperty]
    private bool _enabled;

    /// <summary>
    /// 模式项是否禁用
    /// </summary>
    [ObservableProperty]
    private bool _isDisabled = true;

    /// <summary>
    /// 模式项是否选中
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// 麦克风模式
    /// </summary>
    public NsMicType MicType { get; init; }

    /// <summary>
    /// 模式项类型
    /// </summary>
    public NsItemType ItemType { get; init; }

    /// <summary>
    /// 是否显示“需要先录入声纹”提示
    /// </summary>
    [ObservableProperty]
    private bool _showVoiceprintRequiredTip;

    /// <summary>
    /// 是否显示声纹不可用提示
    /// </summary>
    [ObservableProperty]
    private bool _showVoiceprintUnavailableTip;

    /// <summary>
    /// Plain property: unlike the generated observable properties, changing it raises no
    /// notification.
    /// </summary>
    public ImageSource? TipIconSource { get; set; }

    /// <summary>
    /// 选择模式命令
    /// </summary>
    [RelayCommand]
    private void SelectMode()
    {
    }
}

/// <summary>
/// 降噪页面展示状态的判定策略。
/// </summary>
internal static class NoiseSuppressionPresentationPolicy
{
    /// <summary>
    /// External is the one mode the predicates below treat specially.
    /// </summary>
    public static bool IsExternalMicrophoneMode(NsMicType mode)
        => mode == NsMicType.External;

    /// <summary>
    /// Example: on with External gives false, on with any other mode gives true, and off always
    /// gives false.
    /// </summary>
    public static bool ShouldShowMicModeList(bool isOn, NsMicType mode)
        => isOn && !IsExternalMicrophoneMode(mode);

    /// <summary>
    /// While on, exactly one of this and ShouldShowMicModeList is true; while off, both are false.
    /// </summary>
    public static bool ShouldUseExternalMicrophoneSubtitle(bool isOn, NsMicType mode)
        => isOn && IsExternalMicrophoneMode(mode);

    /// <summary>
    /// External keeps the current on state unchanged; every other mode is on exactly when it is not
    /// a disabled mode, so isDisabledMode false gives true.
    /// </summary>
    public static bool ResolveMicNoiseState(NsMicType mode, bool isDisabledMode, bool currentIsOn)
        => IsExternalMicrophoneMode(mode) ? currentIsOn : !isDisabledMode;

    /// <summary>
    /// Every state except Loading is applied.
    /// </summary>
    public static bool ShouldApplyVoiceprintPresentation(VoiceprintSampleState state)
        => state != VoiceprintSampleState.Loading;

    /// <summary>
    /// Compares the raw RPC mode numbers by plain equality.
    /// </summary>
    public static bool MicReportMatchesPendingTarget(int targetRpcMode, int reportedRpcMode)
        => targetRpcMode == reportedRpcMode;

    /// <summary>
    /// Example: a set is pending for target 2 and a report of 1 arrives, so the match is false and
    /// the report is suppressed; with no set pending, nothing is suppressed.
    /// </summary>
    public static bool ShouldSuppressPendingMicReport(bool setPending, bool reportMatchesTarget)
        => setPending && !reportMatchesTarget;
}
