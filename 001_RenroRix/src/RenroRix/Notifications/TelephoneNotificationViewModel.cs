/*
 * Backs a notification-center card for one phone call on a paired device. Outside code feeds it
 * toast events, activation and duration ticks through UpdateFromToast, MarkActive and
 * UpdateDuration. These move Status between Ringing, Answered and Silenced, and the partial change
 * hooks then re-raise the derived display properties the view binds to. The relay commands send
 * answer, reject, hang-up and silence requests for _deviceId to SmartShareService through
 * InvokeAsync, which turns failures other than cancellation into a logged false. The constructor
 * subscribes to ThemeManager.ThemeChanged, so Close or Dispose must be called to drop that
 * subscription.
 */
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenroRix.ControlCenter.Converters;
using RenroRix.Services.SmartShare;
using RenroRix.Themes;

namespace RenroRix.Notifications;

/// <summary>
/// 通知中心通话卡片视图模型。
/// </summary>
public partial class TelephoneNotificationViewModel : ObservableObject, IDisposable
{
    private static readonly AppLogger Log = AppLog.For<TelephoneNotificationViewModel>();

    /// <summary>
    /// Icons load once per type and every card shares them. SilenceIcon and SilencedIcon pick the
    /// light or dark variant of the silence pair each time they are read.
    /// </summary>
    private static readonly System.Windows.Media.DrawingImage PhoneTileIconImage =
        LoadTelephoneIcon("telephone_phone_tile.svg");

    private static readonly System.Windows.Media.DrawingImage AnswerIconImage =
        LoadTelephoneIcon("telephone_answer.svg");

    private static readonly System.Windows.Media.DrawingImage HangupIconImage =
        LoadTelephoneIcon("telephone_hangup.svg");

    private static readonly System.Windows.Media.DrawingImage SilenceIconImage =
        LoadTelephoneIcon("telephone_silence.svg");

    private static readonly System.Windows.Media.DrawingImage SilencedIconImage =
        LoadTelephoneIcon("telephone_silenced.svg");

    private static readonly System.Windows.Media.DrawingImage DarkSilenceIconImage =
        LoadTelephoneIcon("telephone_silence_dark.svg");

    private static readonly System.Windows.Media.DrawingImage DarkSilencedIconImage =
        LoadTelephoneIcon("telephone_silenced_dark.svg");

    private readonly SmartShareService _smartShareService;
    private readonly string _deviceId;
    /// <summary>
    /// This is a plain field, not an observable property, so every write must raise PhoneInfo by
    /// hand, as UpdateFromToast does.
    /// </summary>
    private string _address;
    /// <summary>
    /// Makes Close run its body once, even when Close and Dispose are both called.
    /// </summary>
    private bool _closed;

    [ObservableProperty] private string _contactName = string.Empty;
    [ObservableProperty] private string _deviceName = string.Empty;
    [ObservableProperty] private TelephoneNotificationStatus _status;
    [ObservableProperty] private string _duration = string.Empty;
    [ObservableProperty] private bool _isSilenced;

    public TelephoneNotificationViewModel(
        SmartShareService smartShareService,
        string deviceId,
        string address,
        string deviceName,
        bool isAnswered)
    {
        // Backing fields are set directly, so no change hooks or notifications fire during
        // construction, and the contact name starts out as the raw address.
        _smartShareService = smartShareService;
        _deviceId = deviceId;
        _address = address;
        _deviceName = deviceName;
        _contactName = _address;
        _status = isAnswered ? TelephoneNotificationStatus.Answered : TelephoneNotificationStatus.Ringing;
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;
    }

    // ---------- UI 计算属性 ----------

    public string PhoneInfo => !string.IsNullOrWhiteSpace(ContactName) ? ContactName : _address;

    /// <summary>
    /// 来自xx 或 通话中。
    /// </summary>
    public string StatusInfo => Status == TelephoneNotificationStatus.Ringing ? $"来自{DeviceName}" : $"正在通话中 | {Duration}";

    /// <summary>
    /// 是否来电。
    /// </summary>
    public bool IsRinging => Status == TelephoneNotificationStatus.Ringing;

    /// <summary>
    /// 是否通话中。
    /// </summary>
    public bool IsAnswered => Status != TelephoneNotificationStatus.Ringing;

    /// <summary>
    /// ToggleSilenceAsync and the IsSilenced and Status hooks all raise this, so the button label
    /// follows the silence state.
    /// </summary>
    public string SilenceText => IsSilenced ? "取消静音" : "静音";

    public System.Windows.Media.ImageSource PhoneTileIcon => PhoneTileIconImage;

    /// <summary>
    /// 接听图标。
    /// </summary>
    public System.Windows.Media.ImageSource AnswerIcon => AnswerIconImage;

    /// <summary>
    /// 挂断图标。
    /// </summary>
    public System.Windows.Media.ImageSource HangupIcon => HangupIconImage;

    /// <summary>
    /// 静音图标。
    /// </summary>
    public System.Windows.Media.ImageSource SilenceIcon => ThemeManager.Instance.IsDark ? DarkSilenceIconImage : SilenceIconImage;

    /// <summary>
    /// 已静音图标。
    /// </summary>
    public System.Windows.Media.ImageSource SilencedIcon => ThemeManager.Instance.IsDark ? DarkSilencedIconImage : SilencedIconImage;

    // ---------- 属性变更 ----------

    partial void OnContactNameChanged(string value)
    {
        OnPropertyChanged(nameof(PhoneInfo));
    }

    partial void OnDeviceNameChanged(string value)
    {
        OnPropertyChanged(nameof(StatusInfo));
    }

    partial void OnStatusChanged(TelephoneNotificationStatus value)
    {
        OnPropertyChanged(nameof(StatusInfo));
        OnPropertyChanged(nameof(IsRinging));
        OnPropertyChanged(nameof(IsAnswered));
        // IsSilenced is raised here as well, so a status change from any path refreshes the
        // silence state in the view. IsAnswered is true for Silenced as well as for Answered.
        OnPropertyChanged(nameof(IsSilenced));
        OnPropertyChanged(nameof(SilenceText));
    }

    partial void OnIsSilencedChanged(bool value)
    {
        // Setting IsSilenced drives Status: true gives Silenced and false gives Answered, even
        // when the card was Ringing.
        Status = value ? TelephoneNotificationStatus.Silenced : TelephoneNotificationStatus.Answered;
        OnPropertyChanged(nameof(SilenceText));
    }

    // ---------- 外部 API ----------

    public void UpdateFromToast(TelephoneToastShowEvent data)
    {
        // Captured before any update, so the answered branch can tell a ringing-to-answered change
        // from a repeat toast for a call already in progress.
        var previouslyRinging = Status == TelephoneNotificationStatus.Ringing;
        _address = data.Address;
        OnPropertyChanged(nameof(PhoneInfo));
        DeviceName = data.DeviceName;

        if (!data.IsAnswered)
        {
            // The reset must come first. Clearing IsSilenced forces Status to Answered through its
            // hook, and the next line then restores Ringing.
            ResetForNewCall();
            Status = TelephoneNotificationStatus.Ringing;
            return;
        }

        // Only a fresh answer restarts the timer at 00:00. A repeat answered toast keeps the
        // current duration.
        if (previouslyRinging)
            Duration = "00:00";

        // A silenced call stays Silenced instead of falling back to Answered.
        Status = IsSilenced ? TelephoneNotificationStatus.Silenced : TelephoneNotificationStatus.Answered;
    }

    public void MarkActive()
    {
        if (Status == TelephoneNotificationStatus.Ringing)
            Duration = "00:00";

        Status = IsSilenced ? TelephoneNotificationStatus.Silenced : TelephoneNotificationStatus.Answered;
    }

    public void UpdateDuration(uint minutes, uint seconds)
    {
        // Seconds are clamped and minutes are padded to at least two digits. For example, 3 and 7
        // give "03:07", 3 and 75 give "03:59", and 125 and 0 give "125:00".
        Duration = $"{minutes:D2}:{Math.Min(seconds, 59u):D2}";
        // Duration has no change hook, so StatusInfo is raised here to refresh the in-call text.
        OnPropertyChanged(nameof(StatusInfo));
    }

    private void ResetForNewCall()
    {
        if (IsSilenced)
            IsSilenced = false;

        ContactName = _address;
        Duration = string.Empty;
        OnPropertyChanged(nameof(StatusInfo));
    }

    public void Close()
    {
        // Later calls return at once, so the theme handler is removed a single time.
        if (_closed) return;
        _closed = true;
        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(bool isDark)
    {
        // Both silence icons read ThemeManager.IsDark when accessed, so raising them is enough for
        // the view to fetch the matching variant.
        OnPropertyChanged(nameof(SilenceIcon));
        OnPropertyChanged(nameof(SilencedIcon));
    }

    // ---------- 命令 ----------

    [RelayCommand]
    private async Task AnswerAsync() =>
        await InvokeAsync("answer", () => _smartShareService.AnswerTelephoneAsync(_deviceId, default));

    /// <summary>
    /// Every command passes a default cancellation token and ignores the service's string result.
    /// Only an exception counts as failure.
    /// </summary>
    [RelayCommand]
    private async Task RejectAsync() =>
        await InvokeAsync("reject", () => _smartShareService.RejectTelephoneAsync(_deviceId, default));

    [RelayCommand]
    private async Task HangupAsync() =>
        await InvokeAsync("hangup", () => _smartShareService.HangupTelephoneAsync(_deviceId, default));

    [RelayCommand]
    private async Task ToggleSilenceAsync()
    {
        // The target state is computed before the request, and local state changes only after the
        // service succeeds, so a failed request leaves the button as it was.
        var next = !IsSilenced;
        var ok = await InvokeAsync("silence", () => _smartShareService.SetTelephoneSilenceAsync(_deviceId, next, default));
        if (!ok) return; // 成功才改本地
        // Setting IsSilenced also moves Status to Silenced or Answered through its hook.
        IsSilenced = next;
        OnPropertyChanged(nameof(SilenceText));
    }

    /// <summary>
    /// 正常结果 true；OperationCanceledException 向上传播；
    /// 其他异常 warn-log 加吞掉，返回 false。
    /// </summary>
    private async Task<bool> InvokeAsync(string operation, Func<Task<string?>> operationFunc)
    {
        try
        {
            // The returned string is discarded, and completing without an exception counts as
            // success.
            await operationFunc().ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception type name and a masked message are logged.
            Log.Warn($"Telephone {operation} failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            return false;
        }
    }

    /// <summary>
    /// 从 SVG 文件读 string,交给 SvgIconConverter 转为 DrawingImage。
    /// </summary>
    private static System.Windows.Media.DrawingImage LoadTelephoneIcon(string fileName) =>
        SvgIconConverter.LoadFromPath(System.IO.Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "notifications", fileName));

    /// <summary>
    /// Disposal only unsubscribes from theme changes through Close and releases nothing else.
    /// </summary>
    public void Dispose()
    {
        Close();
        GC.SuppressFinalize(this);
    }
}
