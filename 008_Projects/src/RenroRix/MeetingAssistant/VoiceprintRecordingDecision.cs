namespace RenroRix.MeetingAssistant;

public sealed record VoiceprintRecordingDecision(
    VoiceprintRecordingAction Action,
    VoiceprintRecordingIssue Issue,
    int Progress = 0);
