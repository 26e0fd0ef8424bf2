/*
 * Declares UI callbacks for arriving original and translated text, for showing capture as
 * suspended or resumed, and for content dialogs.
 */
using SubtitleTranscription.DialogManager;
using System;

namespace SubtitleTranscription.UIManager
{
    public interface IUIFunction
    {
        /// <summary>
        /// segID is passed by ref, so an implementation can change the caller's segment id.
        /// </summary>
        void NewDataArrived(string originTxt, string translationTxt, ref int segID);

        void CaptureSuspendMode();

        void CaptureResumeMode();

        void ShowContentDialog(ContentDialogManager.ContentDialogType type, Action leftAction, Action rightAction, Action exitAction);

        /// <summary>
        /// Default body forwards to the four-argument overload with null for every action.
        /// </summary>
        void ShowContentDialog(ContentDialogManager.ContentDialogType type) => ShowContentDialog(type, null, null, null);
    }
}
