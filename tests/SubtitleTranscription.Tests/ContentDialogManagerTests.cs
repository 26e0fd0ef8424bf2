using SubtitleTranscription.DialogManager;
using static SubtitleTranscription.DialogManager.ContentDialogManager;

namespace SubtitleTranscription.Tests;

// The record of shown dialogs keeps one window per type; opening a dialog ends at a WinUI window, which can't be made
// here, so ShowContentDialog is followed up to that step.
public class ContentDialogManagerTests
{
    private readonly ContentDialogManager _manager = ContentDialogManager.GetInstance();

    [Theory]
    [InlineData(ContentDialogType.SubtitleExportMain, ContentDialogType.ExitingNotice)]
    [InlineData(ContentDialogType.ExitingNotice, ContentDialogType.SubtitleExportMain)]
    public void ExportAndExitNotice_DisplaceEachOther(ContentDialogType shown, ContentDialogType displaced)
    {
        _manager.AddDialogRecord(displaced, null);
        _manager.AddDialogRecord(ContentDialogType.NetworkWarning, null);

        Record.Exception(() => _manager.ShowContentDialog(shown, null, null, null));

        Assert.False(_manager.ClearDialogRecord(displaced));
        Assert.True(_manager.ClearDialogRecord(ContentDialogType.NetworkWarning));
    }

    [Fact]
    public void ClearDialogRecord_RemovesOnlyThatType()
    {
        _manager.AddDialogRecord(ContentDialogType.MiLoginInfo, null);
        _manager.AddDialogRecord(ContentDialogType.MiLoginFailed, null);

        Assert.True(_manager.ClearDialogRecord(ContentDialogType.MiLoginInfo));
        Assert.False(_manager.ClearDialogRecord(ContentDialogType.MiLoginInfo));
        Assert.True(_manager.ClearDialogRecord(ContentDialogType.MiLoginFailed));
    }
}
