/*
 * Stateless decision rules for a voiceprint enrollment flow. They set which business events are
 * handled natively and when they are consumed, and map a microphone status reply to begin, wait or
 * an abnormal issue. Enrollment progress, result, noise and microphone codes map to an action, an
 * issue and a clamped progress. Callers keep the checking and recording flags and the previous
 * progress, and pass them in.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroRix.MeetingAssistant;

public static class VoiceprintRecordingPolicy
{
    public const string GetMicrophoneStatusMethod = "get_microphone_status";
    public const string SetStartEnrollMethod = "set_start_enroll";

    public static bool IsNativeOnlyBusinessEvent(string method) =>
        string.Equals(method, GetMicrophoneStatusMethod, StringComparison.Ordinal) ||
        string.Equals(method, SetStartEnrollMethod, StringComparison.Ordinal);

    public static bool IsSupportedStartType(int type) => type is 1 or 2;

    public static bool ShouldConsumeMicrophoneEvent(bool checkingMicrophone, bool recording) =>
        checkingMicrophone || recording;

    public static bool ShouldConsumeEnrollmentEvent(bool recording) => recording;

    /// <summary>
    /// Inverts the flag into a number: abnormal gives 0, otherwise 1.
    /// </summary>
    public static int GetFrontendStatus(bool abnormal) => abnormal ? 0 : 1;

    public static bool ShouldDelayEnrollmentFailure(VoiceprintRecordingIssue issue) =>
        issue == VoiceprintRecordingIssue.NoSpeech;

    /// <summary>
    /// Progress must strictly increase, so 40 followed by 40 does not restart the timeout.
    /// </summary>
    public static bool ShouldRestartEnrollmentTimeout(int previousProgress, int currentProgress) =>
        currentProgress > previousProgress;

    /// <summary>
    /// A failed call is a System failure. Status 1 begins enrollment only once delayTime reaches
    /// 20: 19 waits and 20 begins. Status 5 also waits, known error codes map to specific issues,
    /// and unknown codes map to System.
    /// </summary>
    public static VoiceprintRecordingDecision EvaluateMicrophone(bool success, int microphoneStatus, int delayTime)
    {
        if (!success)
            return new(VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.System);

        return microphoneStatus switch
        {
            1 => delayTime >= 20
                ? new(VoiceprintRecordingAction.BeginEnrollment, VoiceprintRecordingIssue.None)
                : new(VoiceprintRecordingAction.Wait, VoiceprintRecordingIssue.None),
            5 => new(VoiceprintRecordingAction.Wait, VoiceprintRecordingIssue.None),
            0 => new(VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.ExternalMicrophone),
            3 => new(VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.MicrophoneUnavailable),
            2 => new(VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.RecordingServiceUnavailable),
            4 => new(VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.Muted),
            _ => new(VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.System)
        };
    }

    public static VoiceprintRecordingDecision EvaluateEnrollment(
        bool success,
        int progress,
        int result,
        int noise,
        int microphoneStatus)
    {
        // Clamping happens before every branch, so a reported 130 becomes 100 and can then satisfy
        // the completion check.
        var clampedProgress = Math.Clamp(progress, 0, 100);
        if (!success)
            return new(VoiceprintRecordingAction.Abnormal, MicrophoneIssue(microphoneStatus), clampedProgress);
        // Statuses 0, 3 and 4 end recording as Abnormal even on a successful reply. Status 2 does
        // not stop it here, unlike in EvaluateMicrophone.
        if (microphoneStatus is 0 or 3 or 4)
            return new(VoiceprintRecordingAction.Abnormal, MicrophoneIssue(microphoneStatus), clampedProgress);
        // Completion is checked before noise, so progress 100 with result 1 completes even when
        // noise reports a problem.
        if (clampedProgress == 100 && result == 1)
            return new(VoiceprintRecordingAction.Complete, VoiceprintRecordingIssue.None, clampedProgress);

        // Noise 0 falls through to the guarded arms: below 100 it keeps recording, and at 100 with
        // a result other than 1 it fails as System.
        return noise switch
        {
            1 => new(VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.ExcessiveNoise, clampedProgress),
            2 => new(VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.NoSpeech, clampedProgress),
            3 => new(VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.Timeout, clampedProgress),
            4 or 5 => new(
                VoiceprintRecordingAction.Abnormal,
                VoiceprintRecordingIssue.MicrophoneUnavailable,
                clampedProgress),
            99 => new(VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.System, clampedProgress),
            _ when noise is < 0 or > 5 => new(
                VoiceprintRecordingAction.Failure,
                VoiceprintRecordingIssue.System,
                clampedProgress),
            _ when clampedProgress < 100 => new(
                VoiceprintRecordingAction.ContinueRecording,
                VoiceprintRecordingIssue.None,
                clampedProgress),
            _ when result != 1 => new(VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.System, clampedProgress),
            _ => new(VoiceprintRecordingAction.Complete, VoiceprintRecordingIssue.None, clampedProgress)
        };
    }

    /// <summary>
    /// There is no arm for statuses 1 or 5 here, so an unsuccessful enrollment reply carrying
    /// status 1 is reported as a System issue.
    /// </summary>
    private static VoiceprintRecordingIssue MicrophoneIssue(int microphoneStatus) => microphoneStatus switch
    {
        0 => VoiceprintRecordingIssue.ExternalMicrophone,
        2 => VoiceprintRecordingIssue.RecordingServiceUnavailable,
        3 => VoiceprintRecordingIssue.MicrophoneUnavailable,
        4 => VoiceprintRecordingIssue.Muted,
        _ => VoiceprintRecordingIssue.System
    };
}
