using System.Text.Json;
using RenroRix.Popups.Handlers;
using RenroRix.Popups.Models;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;

namespace RenroRix.Popups;

/// <summary>
/// Joins the Miracast popups to <see cref="MiracastRuntimeService"/>: the user's answers go to the host, and the
/// host's news opens, updates or closes the popups.
/// </summary>
internal sealed class MiracastPopupBridge(MiracastRuntimeService runtime)
{
    public void Join(
        MiracastModeHandler mode,
        MiracastWindowSelectHandler windowSelect,
        VerifyCodeHandler verifyCode,
        MiracastLanviRaConflictHandler lanviRaConflict,
        MiracastDriverUpdateHandler driverUpdate)
    {
        mode.ModeConfirmed += (deviceId, modeType) =>
        {
            // Single-window mode projects the window that the user picks first.
            if (modeType == MiracastModeType.Window)
                PopWindowRouter.Instance.Handle(PopupType.MiracastWindowSelect, JsonSerializer.SerializeToElement(new PopupDeviceIdPayload(deviceId)));
            else
                _ = ConfirmModeAsync(deviceId, modeType);
        };
        windowSelect.WindowSelected += (deviceId, hwnd) => _ = SelectWindowAsync(deviceId, hwnd);
        verifyCode.VerifyCodeSubmitted += (deviceId, code) => _ = runtime.InputVerifyCodeAsync(code);
        verifyCode.VerifyCodeTimedOut += deviceId => _ = runtime.NotifyVerifyCodeTimeoutAsync(deviceId);
        verifyCode.VerifyCodeCancelled += deviceId => _ = runtime.CancelAsync(deviceId);
        lanviRaConflict.DecisionRequested += (requestId, confirmed) => _ = runtime.ResolveLanviRaProcessingAsync(requestId, confirmed);
        driverUpdate.UpdateRequested += (deviceId, cancel) => _ = runtime.UpdateDriverAsync(deviceId, cancel);

        runtime.VerifyResultChanged += verifyCode.ApplyVerificationResult;
        runtime.LanviRaProcessingRequested += request => PopWindowRouter.Instance.Handle(
            PopupType.MiracastLanviRaConflict,
            JsonSerializer.SerializeToElement(new { requestId = request.RequestId, expiresInMs = request.ExpiresInMs }));
        runtime.LanviRaProcessingResolved += resolution => lanviRaConflict.Complete(resolution.RequestId);
        runtime.SelectWindowHideRequested += deviceId =>
        {
            windowSelect.CloseForDevice(deviceId);
            mode.CloseForDevice(deviceId);
        };
        runtime.StateChanged += change =>
        {
            if (PopupFor(change) is { } popup)
            {
                PopWindowRouter.Instance.Handle(popup, JsonSerializer.SerializeToElement(new { deviceId = change.DeviceId }));
            }
        };
    }

    public Task<bool> ConfirmModeAsync(string deviceId, MiracastModeType mode) =>
        runtime.StartOrSwitchAsync(deviceId, ToProjectionMode(mode));

    public Task<bool> SelectWindowAsync(string deviceId, ulong hwnd) =>
        runtime.StartOrSwitchAsync(deviceId, MiracastProjectionMode.Window, hwnd);

    /// <summary>By name: the two enums list their members in different orders.</summary>
    internal static MiracastProjectionMode ToProjectionMode(MiracastModeType mode) =>
        Enum.TryParse<MiracastProjectionMode>(mode.ToString(), out var projectionMode) ? projectionMode : MiracastProjectionMode.Unknown;

    /// <summary>The host asks for the verification code, or for a driver update before projecting.</summary>
    internal static PopupType? PopupFor(MiracastStateChange change) => change switch
    {
        { State: MiracastRuntimeState.Verifying } => PopupType.VerifyCode,
        { State: MiracastRuntimeState.Failed, FailureReason: MiracastFailureReason.NeedUpdateDriver } => PopupType.DriverUpdate,
        _ => null
    };
}
