using System.Runtime.InteropServices;
using SubtitleTranscription.DialogManager;
using SubtitleTranscription.UIManager;
using SubtitleTranscription.Utils;
using SubtitleTranscription.WorkManager;
using static SubtitleTranscription.Utils.DllHelper;

namespace SubtitleTranscription.Tests;

// The engine (LibSubtitleBusiness.dll) calls back through the delegates that BusinessImplement registers in DllHelper;
// what the program makes of each call reaches the UI through InterfaceManager's IUIFunction.
public class BusinessImplementTests
{
    private class RecordingUI : IUIFunction
    {
        public List<string> Calls { get; } = new();

        public void NewDataArrived(string originTxt, string translationTxt, ref int segID) => Calls.Add($"data:{originTxt}|{translationTxt}|{segID}");
        public void CaptureSuspendMode() => Calls.Add("suspend");
        public void CaptureResumeMode() => Calls.Add("resume");
        public void ShowContentDialog(ContentDialogManager.ContentDialogType type, Action leftAction, Action rightAction, Action exitAction) => Calls.Add($"dialog:{type}");
    }

    private static RecordingUI Start()
    {
        var ui = new RecordingUI();
        InterfaceManager.GetInstance().UIFunction = ui;
        _ = new BusinessImplement();
        return ui;
    }

    [Theory]
    [InlineData(BusinessEventType.kNeedAccountLogin, "dialog:MiLoginInfo")]
    [InlineData(BusinessEventType.kAccountLoginFailed, "dialog:MiLoginFailed")]
    [InlineData(BusinessEventType.kSuspendWork, "suspend")]
    [InlineData(BusinessEventType.kResumeWork, "resume")]
    public void EngineEvent_ReachesTheUI(BusinessEventType type, string expected)
    {
        var ui = Start();

        OnBusinessEventInvokeDelegate(type, IntPtr.Zero);

        Assert.Equal(new[] { expected }, ui.Calls);
    }

    [Fact]
    public void EngineSubtitles_AndSilenceTimeout_ReachTheUI()
    {
        var ui = Start();
        IntPtr origin = Marshal.StringToHGlobalUni("你好");
        IntPtr translation = Marshal.StringToHGlobalUni("Hello");
        try
        {
            int segId = 7;
            OnArriveNewDataDelegate(origin, translation, ref segId, IntPtr.Zero);
            OnAivsEventInvokeDelegate(AivsEventType.kRefreshAutoToken, IntPtr.Zero);
            OnAivsEventInvokeDelegate(AivsEventType.kEmptyDataTimeout, IntPtr.Zero);
        }
        finally
        {
            Marshal.FreeHGlobal(origin);
            Marshal.FreeHGlobal(translation);
        }

        Assert.Equal(new[] { "data:你好|Hello|7", "suspend" }, ui.Calls);
    }
}
