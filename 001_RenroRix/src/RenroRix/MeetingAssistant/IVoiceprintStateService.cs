/*
 * Fetches the voiceprint sample state asynchronously. Unknown is the zero default value.
 */
namespace RenroRix.MeetingAssistant;

internal interface IVoiceprintStateService
{
    Task<VoiceprintSampleState> GetStateAsync(CancellationToken cancellationToken);
}

internal enum VoiceprintSampleState
{
    Unknown,
    Loading,
    Missing,
    Available,
    Unavailable
}
