/*
 * Backs a four-box verification code dialog: it shows the device name and a 60-second countdown,
 * composes the four inputs into one code and raises events for submission, closing, countdown
 * expiry and refocusing. Initialize starts the countdown. TrySubmitCode sets the loading flag,
 * which stays set until SetLoading(false), and further submissions are ignored while it is set.
 * SetVerificationError(true) clears the boxes and asks the view to focus the first one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Models;
using RenroRix.Resources;

namespace RenroRix.Popups.ViewModels;

public partial class VerifyCodeViewModel : ObservableObject
{
    private static readonly AppLogger _log = AppLog.For<VerifyCodeViewModel>();

    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private bool _isVerificationCodeError;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private int _countdownSeconds = 60;

    [ObservableProperty]
    private string _verifyCode1 = string.Empty;

    [ObservableProperty]
    private string _verifyCode2 = string.Empty;

    [ObservableProperty]
    private string _verifyCode3 = string.Empty;

    [ObservableProperty]
    private string _verifyCode4 = string.Empty;

    private CancellationTokenSource? _countdownCts;

    public DeviceModel? Device { get; private set; }

    public event Action? CloseRequested;
    public event Action? CountdownFinished;
    public event Action<string>? VerifyCodeSubmitted;
    public event Action? FocusFirstInputRequested;

    public string NormalHintText =>
        $"{Strings.VerifyCode_DeviceHint}{DeviceName}" +
        $"{Strings.VerifyCode_ViewHint}" +
        $"{CountdownSeconds}{Strings.VerifyCode_Second}";

    public string ErrorHintText =>
        $"{Strings.VerifyCode_ErrorHint}{DeviceName}" +
        $"{Strings.VerifyCode_RetryHint}" +
        $"{CountdownSeconds}{Strings.VerifyCode_Second}";

    /// <summary>
    /// Both hint strings embed the remaining seconds, so they are re-announced on each tick to
    /// refresh bindings.
    /// </summary>
    partial void OnCountdownSecondsChanged(int value)
    {
        OnPropertyChanged(nameof(NormalHintText));
        OnPropertyChanged(nameof(ErrorHintText));
    }

    public VerifyCodeViewModel()
    {
    }

    public void Initialize(DeviceModel device)
    {
        Device = device;
        DeviceName = device.Name;
        // Started without awaiting; the countdown runs in the background and ends by reaching zero
        // or through StopCountdown.
        _ = StartCountdownAsync();
    }

    public void StopCountdown()
    {
        _countdownCts?.Cancel();
    }

    public void SetVerificationError(bool isError)
    {
        IsVerificationCodeError = isError;
        if (!isError)
            return;

        VerifyCode1 = string.Empty;
        VerifyCode2 = string.Empty;
        VerifyCode3 = string.Empty;
        VerifyCode4 = string.Empty;

        FocusFirstInputRequested?.Invoke();
    }

    public void SetLoading(bool loading)
    {
        IsLoading = loading;
    }

    public void TrySubmitCode()
    {
        // Ignores submissions while a previous one is pending, so the submit event fires at most
        // once until loading is cleared.
        if (IsLoading)
            return;

        var verifyCode = GetVerifyCode();
        if (verifyCode == null)
            return;

        _log.Info($"Verify code submitted, length: {verifyCode.Length}, Device: {DeviceName}");
        IsVerificationCodeError = false;
        IsLoading = true;

        VerifyCodeSubmitted?.Invoke(verifyCode);
    }

    /// <summary>
    /// Returns null whenever VerifyCodeInputHelper.TryCompose rejects the four box values, which
    /// makes TrySubmitCode do nothing.
    /// </summary>
    private string? GetVerifyCode()
    {
        return VerifyCodeInputHelper.TryCompose(
            [VerifyCode1, VerifyCode2, VerifyCode3, VerifyCode4],
            out var verifyCode)
            ? verifyCode
            : null;
    }

    private async Task StartCountdownAsync()
    {
        _countdownCts = new CancellationTokenSource();
        CountdownSeconds = 60;

        try
        {
            // Ticks once per second: starting from 60, CountdownFinished fires after about 60 s
            // unless cancelled.
            while (CountdownSeconds > 0)
            {
                await Task.Delay(1000, _countdownCts.Token);
                CountdownSeconds--;
            }

            // Cancellation skips this event, so a stopped or closed dialog never reports expiry.
            CountdownFinished?.Invoke();
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private void Close()
    {
        StopCountdown();
        CloseRequested?.Invoke();
    }
}
