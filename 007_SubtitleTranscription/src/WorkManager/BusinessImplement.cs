/*
 * Implements IBusiness by logging each request and forwarding it to the native subtitle library
 * through DllHelper, then routing the library's callbacks into the UI through InterfaceManager.
 * Startup runs in stages. StartSubtitleWork checks connectivity, registers the business callback
 * and asks for the account. The kAuthTokenGet event then queues MainViewModel.StartSubtitleWork on
 * the UI dispatcher. Separately, CaptureStart registers the data and Aivs callbacks only after
 * StartWork succeeds, and CaptureStop removes them. The three stored actions are handed to the
 * login and network dialogs.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using SubtitleTranscription.DialogManager;
using SubtitleTranscription.Utils;
using Windows.Networking.Connectivity;
using static SubtitleTranscription.Utils.DllHelper;

namespace SubtitleTranscription.WorkManager
{
    internal class BusinessImplement : IBusiness
    {
        private string tag = "BusinessImplement";

        /// <summary>
        /// Every dialog call here passes this action in two of its three slots, and
        /// kAccountLoginReject invokes it too; it exits the whole application rather than closing a
        /// dialog.
        /// </summary>
        Action cancelAction = () =>
        {
            Application.Current.Exit();
        };

        Action loginAction = () =>
        {
            DllHelper.TryLoginAccount();
        };

        /// <summary>
        /// Goes through InterfaceManager's BusinessFunction rather than this instance, so a retry
        /// repeats the connectivity check on whichever IBusiness is registered there.
        /// </summary>
        Action retryAction = () =>
        {
            InterfaceManager.GetInstance().BusinessFunction.StartSubtitleWork();
        };

        public BusinessImplement()
        {
            // Storing the delegates in DllHelper's static fields keeps them alive while native
            // code holds them. It also lets the later UnReg calls pass the exact instances that
            // were registered.
            OnArriveNewDataDelegate = new ArriveNewData(OnArriveNewData);
            OnAivsEventInvokeDelegate = new AivsEventInvoke(OnAivsEventInvoke);
            OnBusinessEventInvokeDelegate = new BusinessEventInvoke(OnBusinessEventInvoke);
        }

        public void StartSubtitleWork()
        {
            // Because of the null-conditional, a missing connection profile yields null, which is
            // not InternetAccess; the no-profile case, no network and local-only access all take
            // the dialog branch.
            if (NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess)
            {
                // Registered before TryGetAccount so the account outcome events have a handler
                // when the library raises them.
                DllHelper.RegBusinessEventCallback(OnBusinessEventInvokeDelegate, IntPtr.Zero);
                DllHelper.TryGetAccount();
            }
            else
            {
                InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.MiLoginFailedCauseNet, cancelAction, retryAction, cancelAction);
            }
        }

        public void ReStartSubtitleWork()
        {
            // Only StopWork is called here; the business callback stays registered, so a login
            // started from the dialog can still deliver kAuthTokenGet.
            DllHelper.StopWork();
            InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.MiLoginInfo, cancelAction, loginAction, cancelAction);
        }

        public void StopSubtitleWork()
        {
            // Removes the business callback before stopping, so account and suspend events are no
            // longer handled afterwards; the data and Aivs callbacks are removed by CaptureStop
            // instead.
            DllHelper.UnRegBusinessEventCallback(OnBusinessEventInvokeDelegate);
            DllHelper.StopWork();
        }

        public bool AudioLanguageSet(LanguageType type)
        {
            LogHelper.Info(tag,$"AudioLanguageSet,LanguageType:{type}");
            DllHelper.PostSwitchLangu(type);
            // Returns true no matter what happens, because the native call returns nothing; the
            // result only means the request was posted.
            return true;
        }
        public bool AudioSourceSet(FuncType type)
        {
            LogHelper.Info(tag, $"AudioSourceSet,FuncType:{type}");
            DllHelper.PostSwitchAudioSource(type);
            return true;
        }

        public bool CaptureResume()
        {
            LogHelper.Info(tag, "CaptureResume");
            DllHelper.ResumeWork();
            return true;
        }

        public bool CaptureStart(FuncType type)
        {
            LogHelper.Info(tag, $"CaptureStart,FuncType:{type}");
            // The data and Aivs callbacks are registered only when StartWork reports success; on
            // false nothing is registered and false is returned.
            if(DllHelper.StartWork(type))
            {
                DllHelper.RegSubtitleDataArrivedCallback(OnArriveNewDataDelegate, IntPtr.Zero);
                DllHelper.RegSubtitleAivsEventCallback(OnAivsEventInvokeDelegate, IntPtr.Zero);
                return true;
            }
            return false;
        }

        public bool CaptureStop()
        {
            LogHelper.Info(tag, "CaptureStop");
            DllHelper.StopWork();
            // Unregistered after StopWork using the same delegate instances that CaptureStart
            // registered.
            DllHelper.UnRegSubtitleDataArrivedCallback(OnArriveNewDataDelegate);
            DllHelper.UnRegSubtitleAivsEventCallback(OnAivsEventInvokeDelegate);
            return true;
        }

        public bool CaptureSuspend()
        {
            LogHelper.Info(tag, "CaptureSuspend");
            DllHelper.SuspendWork();
            return true;
        }

        public DllHelper.ExportResult SubtitleExport(string destDir, bool exportAudio, IntPtr destFile)
        {
            LogHelper.Info(tag, $"SubtitleExport,destDir:{destDir},exportAudio:{exportAudio}");
            // destFile is an unmanaged pointer supplied by the caller and passed through
            // unchanged, and the native result is returned as an ExportResult.
            return DllHelper.ExportSubtitleFile(destDir,exportAudio,destFile);
        }

        public void CancelSubtitleExport()
        {
            LogHelper.Info(tag, "CancleSubtitleExport");
            DllHelper.CancelExportSubtitleFile();
        }

        public bool SubtitleTranslationSwitch(bool isChecked)
        {
            LogHelper.Info(tag, $"SubtitleTranslationSwitch,checked:{isChecked}");
            DllHelper.PostSwitchTranslationChecked(isChecked);
            return true;
        }

        private void OnArriveNewData(IntPtr originTxt, IntPtr translationTxt, ref int segId, IntPtr context)
        {
            LogHelper.Debug(tag,$"OnArriveNewData{originTxt}");
            // PtrToStringUni reads each pointer as a null-terminated UTF-16 string and returns
            // null for a zero pointer, so a missing translation arrives as null. segId is
            // forwarded by reference, so the UI can change the value the library sees. The log
            // line prints the pointer value, not the text.
            InterfaceManager.GetInstance().UIFunction.NewDataArrived(Marshal.PtrToStringUni(originTxt), Marshal.PtrToStringUni(translationTxt), ref segId);
        }

        private void OnAivsEventInvoke(AivsEventType type, IntPtr context)
        {
            // Only the empty-data timeout switches the UI to suspend mode; every other Aivs event
            // type is ignored.
            if (type == AivsEventType.kEmptyDataTimeout)
            {
                LogHelper.Info(tag, "OnEmptyDataTimeout");
                InterfaceManager.GetInstance().UIFunction.CaptureSuspendMode();
            }
        }

        private void OnBusinessEventInvoke(BusinessEventType type, IntPtr context)
        {
            LogHelper.Info(tag,$"OnBusinessEventInvoke,BusinessEventType:{type}");
            switch (type)
            {
                case BusinessEventType.kSuspendWork:
                    // 进入暂停模式。
                    InterfaceManager.GetInstance().UIFunction.CaptureSuspendMode();
                    break;
                case BusinessEventType.kResumeWork:
                    // 进入工作模式。
                    InterfaceManager.GetInstance().UIFunction.CaptureResumeMode();
                    break;
                // Starting work is queued on the stored UI dispatcher instead of running on the
                // thread that delivered the callback.
                case BusinessEventType.kAuthTokenGet:
                    // 获取到有效的账号认证信息，开启字幕上屏工作。
                    AppGlobalConsts.CurUIDispatcher.TryEnqueue(() => { SubtitleTranscription.UIManager.MainViewModel.GetInstance().StartSubtitleWork(); });
                    break;
                case BusinessEventType.kNeedAccountLogin:
                    // 登录账号
                    InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.MiLoginInfo, cancelAction, loginAction, cancelAction);
                    break;
                // ReStartSubtitleWork stops work and shows the login dialog while keeping this
                // callback registered for the next login result.
                case BusinessEventType.kAccountLogout:
                    // 退出账号，自动拉起账号登录页
                    ReStartSubtitleWork();
                    break;
                case BusinessEventType.kAccountLoginFailed:
                    InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.MiLoginFailed, cancelAction, loginAction, cancelAction);
                    break;
                case BusinessEventType.kAccountLoginReject:
                    // In one queued step on the UI dispatcher, this clears the records of all
                    // three login-related dialog types and then exits the application through
                    // cancelAction.
                    AppGlobalConsts.CurUIDispatcher.TryEnqueue(()=> {
                        ContentDialogManager.GetInstance().ClearDialogRecord(ContentDialogManager.ContentDialogType.MiLoginInfo);
                        ContentDialogManager.GetInstance().ClearDialogRecord(ContentDialogManager.ContentDialogType.MiLoginFailed);
                        ContentDialogManager.GetInstance().ClearDialogRecord(ContentDialogManager.ContentDialogType.MiLoginFailedCauseNet);
                        cancelAction?.Invoke();
                    });
                    break;
            }
        }
    }
}
