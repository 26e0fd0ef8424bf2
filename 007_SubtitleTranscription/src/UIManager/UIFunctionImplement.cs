/*
 * Moves capture-state changes, new subtitle text and dialog requests onto the UI thread by posting
 * closures to the dispatcher queue held by the UIManager singleton, where they update the
 * MainViewModel singleton or open a dialog. Each method returns once the work is posted, not when
 * it has run. While UIManager has no queue, the capture and subtitle updates are skipped. Dialog
 * requests fall back to a second dispatcher and then to a direct call.
 */
using Microsoft.UI.Dispatching;
using SubtitleTranscription.DialogManager;
using SubtitleTranscription.UserControls;
using SubtitleTranscription.Utils;
using System;

namespace SubtitleTranscription.UIManager
{
    internal class UIFunctionImplement : IUIFunction
    {
        /*
         * 内部逻辑tag
         */
        private string tag = "UIFunctionImplement";

        /*
         * 继续采集
         */
        public void CaptureResumeMode()
        {
            LogHelper.Info(tag, "CaptureResumeMode", "CaptureResumeMode");
            UIManager.GetInstance().UIDispatcherQueue?.TryEnqueue(
                    new DispatcherQueueHandler(() =>
                    {
                        MainViewModel.GetInstance().WorkState = SubtitleWorkState.kListening;
                    }));
        }

        /*
         * 暂停采集
         */
        public void CaptureSuspendMode()
        {
            LogHelper.Info(tag, "CaptureSuspendMode", "CaptureSuspendMode");
            UIManager.GetInstance().UIDispatcherQueue?.TryEnqueue(
                    new DispatcherQueueHandler(() =>
                    {
                        // Only the segment id is reset here; WorkState is not changed, unlike in
                        // CaptureResumeMode.
                        MainViewModel.GetInstance().SegID = -1;
                    }));
        }

        /*
         * 收到新的字幕
         */
        public void NewDataArrived(string originTxt, string translationTxt, ref int segID)
        {
            // A lambda cannot capture a ref parameter, so the value is copied first; the closure
            // runs later on the UI thread and sees segID as it was at this call, not any later
            // change the caller makes.
            int tempSegID = segID;
            UIManager.GetInstance().UIDispatcherQueue?.TryEnqueue(
                    new DispatcherQueueHandler(() =>
            {
                // SegID is assigned before both text setters, all within the same UI-thread call,
                // so the id and the two strings are applied together.
                MainViewModel.GetInstance().SegID = tempSegID;
                MainViewModel.GetInstance().SetNewOriginalTxt(originTxt);
                MainViewModel.GetInstance().SetNewTranslationTxt(translationTxt);
            }));
        }

        
        /*
         * 显示自定义弹窗
         */
        public void ShowContentDialog(ContentDialogManager.ContentDialogType type, Action leftAction, Action rightAction, Action exitAction)
        {
            LogHelper.Info(tag, "ShowContentDialogAsync,ContentDialogType:" + type, "ShowContentDialog");
            // Dispatcher choice runs in order: the UIManager queue, then
            // AppGlobalConsts.CurUIDispatcher, and only if both are null a direct call on the
            // current thread.
            if (UIManager.GetInstance().UIDispatcherQueue != null)
            {
                UIManager.GetInstance().UIDispatcherQueue?.TryEnqueue(
                        new DispatcherQueueHandler(() =>
                        {
                            ContentDialogManager.GetInstance().ShowContentDialog(type, leftAction, rightAction, exitAction);
                        })
                        );
            }
            else if (AppGlobalConsts.CurUIDispatcher != null)
            {
                AppGlobalConsts.CurUIDispatcher.TryEnqueue(
                        new DispatcherQueueHandler(() =>
                        {
                            ContentDialogManager.GetInstance().ShowContentDialog(type, leftAction, rightAction, exitAction);
                        })
                        );
            }
            else
            {
                // With no dispatcher the dialog is shown on the calling thread; any exception from
                // it is logged and not rethrown, so the caller never sees a failure.
                try
                {
                    ContentDialogManager.GetInstance().ShowContentDialog(type, leftAction, rightAction, exitAction);
                }
                catch(Exception err)
                {
                    LogHelper.Error(tag, "ShowContentDialog error:" + err.Message, "ShowContentDialog");
                }
                
            }
        }
    }
}
