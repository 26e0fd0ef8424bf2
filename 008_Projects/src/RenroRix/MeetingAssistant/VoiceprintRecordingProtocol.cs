/*
 * Voiceprint recording protocol vocabulary: versions, issue codes and step actions. Their explicit
 * numeric values fix the integer encoding of each member.
 */
namespace RenroRix.MeetingAssistant;

public enum VoiceprintRecordingVersion
{
    Unknown = 0,
    V10 = 10,
    V11 = 11,
}

public enum VoiceprintRecordingIssue
{
    None = 0,
    System = 1,
    ExternalMicrophone = 2,
    RecordingServiceUnavailable = 3,
    MicrophoneUnavailable = 4,
    Muted = 5,
    ExcessiveNoise = 6,
    NoSpeech = 7,
    Timeout = 8,
}

public enum VoiceprintRecordingAction
{
    Wait = 0,
    BeginEnrollment = 1,
    ContinueRecording = 2,
    Complete = 3,
    Failure = 4,
    Abnormal = 5,
}
