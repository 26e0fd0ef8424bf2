/*
 * Immutable records give the JSON shape of each message passed between the app and the web view;
 * each JsonPropertyName attribute fixes the wire key, so renaming a C# property leaves the JSON
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace RenroRix.WebView;

internal sealed record ThemeModeResponse(
    [property: JsonPropertyName("mode")] string Mode);

internal sealed record ThemeResponse(
    [property: JsonPropertyName("theme")] string Theme);

internal sealed record SetDoubleClickTrayBtnRequest(
    [property: JsonPropertyName("btn_switch")] int BtnSwitch);

internal sealed record BtnSwitchResponse(
    [property: JsonPropertyName("btn_switch")] int BtnSwitch);

internal sealed record SetClipboardTrayBtnRequest(
    [property: JsonPropertyName("btn_switch")] int BtnSwitch);

internal sealed record SetExitWarnBtnRequest(
    [property: JsonPropertyName("btn_switch")] int BtnSwitch);

/// <summary>
/// Unlike the int switch fields, this one serializes as a JSON true or false, not as a number.
/// </summary>
internal sealed record ExitWarnBtnResponse(
    [property: JsonPropertyName("btn_switch")] bool BtnSwitch);

internal sealed record SetJsLogRequest(
    [property: JsonPropertyName("log_info")] string LogInfo);

/// <summary>
/// When a message omits "type", System.Text.Json falls back to the parameter default of 0.
/// </summary>
internal sealed record VoiceprintRecordingRequest(
    [property: JsonPropertyName("type")] int Type = 0);

internal sealed record OpenMiracastWindowSelectRequest(
    [property: JsonPropertyName("device_id")] string DeviceId);

/// <summary>
/// The key here is camelCase, unlike the snake_case keys of the other records.
/// </summary>
internal sealed record MainTabChangeRequest(
    [property: JsonPropertyName("tabType")] int TabType);

internal sealed record OpenLanviraFileSelectorRequest(
    [property: JsonPropertyName("device_id")] string DeviceId);

internal sealed record LocationServiceEnabledResponse(
    [property: JsonPropertyName("enabled")] bool Enabled);
