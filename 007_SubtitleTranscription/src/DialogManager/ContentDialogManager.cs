/*
 * Keeps a record, per dialog type, of dialog windows that are on screen, so that asking again for
 * a type already shown raises the recorded window instead of opening a second one.
 * ShowContentDialog first drops the record of the type that conflicts with the requested one. It
 * then either brings the recorded window to the top through SetWindowPos or builds and activates a
 * new ContentDialogContainer. ShowContentDialog never adds to the record: entries arrive only
 * through AddDialogRecord and leave only through ClearDialogRecord.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PInvoke;
using SubtitleTranscription.Utils;
using WinRT.Interop;
using static PInvoke.User32;

namespace SubtitleTranscription.DialogManager
{
    public partial class ContentDialogManager
    {
        public enum ContentDialogType
        {
            SubtitleExportMain,
            SubtitleExporting,
            SubtitleExportFail,
            SubtitleExportSuccess,
            MicroPhoneWarning,
            NetworkWarning,
            ExitingNotice,
            MiLoginInfo,
            MiLoginFailed,
            MiLoginFailedCauseNet
        }

        private static ContentDialogManager instance = null;

        /// <summary>
        /// Created on the first call; every later call returns that same instance.
        /// </summary>
        public static ContentDialogManager GetInstance()
        {
            if (instance == null)
            {
                instance = new ContentDialogManager();
            }
            return instance;
        }

        private ContentDialogManager()
        {
            // The record is a static field but is only created here, so it exists only after
            // GetInstance has run once.
            ContentDialogManager.dialogRecord = new Dictionary<ContentDialogType, ContentDialogContainer>();
        }

        /*保存已显示的窗体记录*/
        private static Dictionary<ContentDialogType, ContentDialogContainer> dialogRecord;

        public void ShowContentDialog(ContentDialogType type, Action leftAction, Action rightAction, Action exitAction)
        {
            /*导出对话框和其他对话框冲突*/
            switch (type)
            {
                // The export main dialog and the exiting notice conflict, so showing one drops the
                // other's record, and that other type can then be opened again even if its window
                // is still recorded.
                case ContentDialogType.SubtitleExportMain:
                    ClearDialogRecord(ContentDialogType.ExitingNotice);
                    break;
                case ContentDialogType.ExitingNotice:
                    ClearDialogRecord(ContentDialogType.SubtitleExportMain);
                    break;
            }

            if (ContentDialogManager.dialogRecord.ContainsKey(type))
            {
                LogHelper.Info("ContentDialogManager", $"Cannot ShowContentDialogAsync{type} casuse show already.");
                // Raises the recorded window to topmost and shows it; SWP_NOSIZE and SWP_NOMOVE
                // keep its size and position, which is why the zero coordinates are ignored.
                PInvoke.User32.SetWindowPos(ContentDialogManager.dialogRecord[type].GetCurHandle(), PInvoke.User32.SpecialWindowHandles.HWND_TOPMOST, 0, 0, 0, 0,
                    PInvoke.User32.SetWindowPosFlags.SWP_NOSIZE | PInvoke.User32.SetWindowPosFlags.SWP_NOMOVE | PInvoke.User32.SetWindowPosFlags.SWP_SHOWWINDOW);
                return;
            }
            LogHelper.Info("ContentDialogManager", $"ShowContentDialogAsync{type}");
            // The new container is not recorded here, so a second call for this type opens another
            // window until AddDialogRecord stores one.
            ContentDialogContainer container = new ContentDialogContainer(type, leftAction, rightAction, exitAction);

            container.Activate();
        }

        public void AddDialogRecord(ContentDialogType type, ContentDialogContainer container)
        {
            // A duplicate type is ignored, so the first container recorded for a type stays until
            // ClearDialogRecord removes it.
            if (!ContentDialogManager.dialogRecord.ContainsKey(type))
            {
                ContentDialogManager.dialogRecord.Add(type, container);
            }
        }

        /*清除窗体记录，该类型的弹窗可再次显示；返回是否有记录被清除*/
        public bool ClearDialogRecord(ContentDialogType type)
        {
            return ContentDialogManager.dialogRecord.Remove(type);
        }
    }
}
