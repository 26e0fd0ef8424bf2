/*
 * Records that System.Text.Json fills from snake_case JSON keys for voiceprint recording state,
 * operation outcomes and recording info, plus a mutable metadata class.
 */
using System.Text.Json.Serialization;

namespace RenroRix.MeetingAssistant;

/// <summary>
/// Each parameter gets its JSON key from the property-targeted attribute, so renaming a parameter
/// leaves its key unchanged.
/// </summary>
internal sealed record VoiceprintRecordingJsResult(
    [property: JsonPropertyName("code")] int Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("recording")] bool Recording,
    [property: JsonPropertyName("checking_microphone")] bool CheckingMicrophone,
    [property: JsonPropertyName("has_enroll_train_data")] bool HasEnrollTrainData,
    [property: JsonPropertyName("record_time")] string RecordTime,
    [property: JsonPropertyName("status")] int Status,
    [property: JsonPropertyName("dw_progress")] int DwProgress,
    [property: JsonPropertyName("dw_result")] int DwResult,
    [property: JsonPropertyName("dw_noise")] int DwNoise,
    [property: JsonPropertyName("mic_result")] int MicResult);

/// <summary>
/// Code is read from the "result" key here, while the recording record reads its Code from "code".
/// </summary>
internal sealed record VoiceprintOperationJsResult(
    [property: JsonPropertyName("result")] int Code,
    [property: JsonPropertyName("message")] string Message);

internal sealed record VoiceprintInfoJsResult(
    [property: JsonPropertyName("result")] int Result,
    [property: JsonPropertyName("record_time")] string RecordTime);

/// <summary>
/// Settable properties with defaults: Version is 1 and RecordedAt is empty until assigned.
/// </summary>
internal sealed class VoiceprintRecordingMetadata
{
    public int Version { get; set; } = 1;

    public string RecordedAt { get; set; } = string.Empty;
}
