using RenroRix.ControlCenter.Services;
using RenroRix.MeetingAssistant;
using Xunit;

namespace RenroRix.WebViewContracts.Tests;

public class ProtocolTests
{
    [Theory]
    [InlineData("""{"ok":true}""", true)]
    [InlineData("""{"error":null,"result":{"code":0}}""", true)]
    [InlineData("""{"result":{"success":false}}""", false)]
    [InlineData("""{"error":{"code":-32601},"result":{"ok":true}}""", false)]
    [InlineData("""{"code":3}""", false)]
    [InlineData("""{"data":{}}""", false)]
    [InlineData("broken", false)]
    public void BusinessRpcResponse_IsOkOnlyOnExplicitSuccess(string json, bool ok)
    {
        Assert.Equal(ok, ControlCenterBusinessRpcResponseParser.IsOkResponse(json));
    }

    [Fact]
    public void EyeProtection_ReadsModelStateAndBuildsRequest()
    {
        var model = EyeProtectionProtocol.ParseProductModel("""{"code":0,"data":{"pc_model":" tm2425 "}}""");

        Assert.Equal(EyeProtectionVersion.Dynamic, EyeProtectionProtocol.ResolveVersion(model));
        Assert.Equal(EyeProtectionVersion.Basic, EyeProtectionProtocol.ResolveVersion("TM9999"));
        Assert.Equal(new EyeProtectionStateResult(true, true, null, 1),
            EyeProtectionProtocol.ParseState("""{"result":{"on_off":"1","type":"1"}}"""));
        Assert.Equal("""{"on_off":1,"type":0}""", EyeProtectionProtocol.BuildDynamicSetRequest(true, 7));
        Assert.Equal(new EyeProtectionSetResult(true, false, null, 0),
            EyeProtectionProtocol.ParseSet("""{"code":0,"data":{"on_off":0,"type":0}}"""));
    }

    [Theory]
    [InlineData("""{"code":-1,"message":"method not found"}""", false, "method not found")]
    [InlineData("""{"code":-1,"message":"busy"}""", true, "busy")]
    [InlineData("""{"data":{"on_off":2}}""", true, "eye protection state not found in response")]
    [InlineData("[]", true, "response root must be object, actual=Array")]
    public void EyeProtection_StateFailures(string json, bool supported, string error)
    {
        Assert.Equal(new EyeProtectionStateResult(supported, null, error, null), EyeProtectionProtocol.ParseState(json));
    }

    [Theory]
    [InlineData("""{"on_off":1}""", false, "explicit success not found in response")]
    [InlineData("""{"ok":false,"on_off":1}""", false, "ok=false")]
    [InlineData("""{"success":true,"on_off":1}""", true, null)]
    public void EyeProtection_SetNeedsExplicitSuccess(string json, bool success, string? error)
    {
        var result = EyeProtectionProtocol.ParseSet(json);

        Assert.Equal((success, error), (result.Success, result.Error));
    }

    [Theory]
    [InlineData("""{"data":{"on_off":true,"available":"0"}}""", true, true, false, null)]
    [InlineData("""{"error":"unsupported"}""", false, null, null, "unsupported")]
    [InlineData("""{"data":{}}""", true, null, null, "HDR state not found in response")]
    public void EyeProtection_HdrState(string json, bool supported, bool? enabled, bool? available, string? error)
    {
        Assert.Equal(new EyeProtectionHdrStateResult(supported, enabled, available, error),
            EyeProtectionProtocol.ParseHdrState(json));
    }

    [Theory]
    [InlineData(false, 1, 30, VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.System)]
    [InlineData(true, 1, 30, VoiceprintRecordingAction.BeginEnrollment, VoiceprintRecordingIssue.None)]
    [InlineData(true, 1, 10, VoiceprintRecordingAction.Wait, VoiceprintRecordingIssue.None)]
    [InlineData(true, 4, 30, VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.Muted)]
    [InlineData(true, 9, 30, VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.System)]
    public void Voiceprint_MicrophoneCheck(bool success, int status, int delay, VoiceprintRecordingAction action, VoiceprintRecordingIssue issue)
    {
        Assert.Equal(new VoiceprintRecordingDecision(action, issue), VoiceprintRecordingPolicy.EvaluateMicrophone(success, status, delay));
    }

    [Theory]
    [InlineData(true, 40, 0, 0, 1, VoiceprintRecordingAction.ContinueRecording, VoiceprintRecordingIssue.None, 40)]
    [InlineData(true, 130, 1, 0, 1, VoiceprintRecordingAction.Complete, VoiceprintRecordingIssue.None, 100)]
    [InlineData(true, 100, 1, 2, 1, VoiceprintRecordingAction.Complete, VoiceprintRecordingIssue.None, 100)]
    [InlineData(true, 100, 0, 0, 1, VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.System, 100)]
    [InlineData(true, 50, 0, 2, 1, VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.NoSpeech, 50)]
    [InlineData(true, 50, 0, 5, 1, VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.MicrophoneUnavailable, 50)]
    [InlineData(true, 50, 0, 42, 1, VoiceprintRecordingAction.Failure, VoiceprintRecordingIssue.System, 50)]
    [InlineData(true, 50, 0, 0, 4, VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.Muted, 50)]
    [InlineData(false, -5, 0, 0, 2, VoiceprintRecordingAction.Abnormal, VoiceprintRecordingIssue.RecordingServiceUnavailable, 0)]
    public void Voiceprint_EnrollmentProgress(bool success, int progress, int result, int noise, int mic,
        VoiceprintRecordingAction action, VoiceprintRecordingIssue issue, int expectedProgress)
    {
        Assert.Equal(new VoiceprintRecordingDecision(action, issue, expectedProgress),
            VoiceprintRecordingPolicy.EvaluateEnrollment(success, progress, result, noise, mic));
    }
}
