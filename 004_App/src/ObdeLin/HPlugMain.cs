/*
 * Exposes static entry points, several marked COM-visible, through which a native host drives a
 * plugin. The host passes strings, flags and raw function pointers; the pointers are turned into
 * managed delegates and, with the other values, forwarded to Plug. Most methods are thin
 * pass-throughs to Plug, CacheManager or ProcessFinder that return AppInfo records, counts or
 * strings unchanged. The download-control methods share one lock so that they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ObdeLin.Plugs;
using App.Maintenance;
using Resources;
using Delegate = ObdeLin.Plugs.Delegate;

namespace ObdeLin
{
    public class PlugCPlus
    {
        //提供给其他应用调用的公开的方法
        [ComVisible(true)]
        public static void CreatePlug([MarshalAs(UnmanagedType.LPStr)] string workPath,
                                        [MarshalAs(UnmanagedType.LPStr)] string downloadPath,
                                        [MarshalAs(UnmanagedType.LPStr)] string device,
                                        [MarshalAs(UnmanagedType.LPStr)] string logPath,
                                        bool startLog,
                                        IntPtr updateCallbackPtr,
                                        IntPtr readyCallbackPtr,
                                        IntPtr errorCallbackPtr,
                                        IntPtr needUpCallbackPtr
                                        )
        {

            // Each raw pointer is wrapped as a managed delegate of the matching type.
            // GetDelegateForFunctionPointer throws ArgumentNullException for a zero pointer, so
            // all four callbacks must be supplied before Plug is reached.
            Delegate.AppStroeUpdate appStoreCB = Marshal.GetDelegateForFunctionPointer<Delegate.AppStroeUpdate>(updateCallbackPtr);
            Delegate.ManangerReady managerReadyCB = Marshal.GetDelegateForFunctionPointer<Delegate.ManangerReady>(readyCallbackPtr);
            Delegate.ManangerError managerErrorCB = Marshal.GetDelegateForFunctionPointer<Delegate.ManangerError>(errorCallbackPtr);
            Delegate.NeedUpdateAppList needUpdateAppListCB = Marshal.GetDelegateForFunctionPointer<Delegate.NeedUpdateAppList>(needUpCallbackPtr);

            // The fourth argument comes from StringTable, not from the caller. The remaining
            // values and delegates pass through in the order Plug.CreatePlug takes them.
            Plug.CreatePlug(workPath,
                downloadPath,
                device,
                StringTable.GetString0(),
                logPath,
                startLog,
                appStoreCB,
                managerReadyCB,
                managerErrorCB,
                needUpdateAppListCB);
        }

        [ComVisible(true)]
        public static void SetDownloadPath([MarshalAs(UnmanagedType.LPStr)] string downloadPath)
        {
            // The directory change goes through CacheManager rather than Plug.
            CacheManager.SetExternalDirectory(downloadPath);
        }

        [ComVisible(true)]
        public static void ClosePlug(IntPtr closeCallbackPtr)
        {
            // This uses the same pointer-to-delegate conversion as CreatePlug, so a zero pointer
            // throws here before ClosePlug runs.
            Delegate.ManangerClosed callback = Marshal.GetDelegateForFunctionPointer<Delegate.ManangerClosed>(closeCallbackPtr);
            Plug.ClosePlug(callback);
        }

        [ComVisible(true)]
        public static int GetHasInstallAppCount(bool refresh)
        {
            return Plug.CountUpdatableApps();
        }

        [ComVisible(true)]
        public static List<AppInfo> GetHasInstallAppList()
        {
            return Plug.GetAppList();
        }

        public static int GetNeedUpAppCount(bool refresh)
        {
            // The refresh flag is passed on to Plug.CountApps unchanged.
            return Plug.CountApps(refresh);
        }

        public static List<AppInfo> GetNeedUpAppList()
        {
            return Plug.ListApps();
        }

        public static string OpenApp([MarshalAs(UnmanagedType.LPStr)] string name)
        {
            return Plug.GetAppState(name);
        }

        public static void UninstallApp([MarshalAs(UnmanagedType.LPStr)] string appName, int onlySilent, IntPtr result)
        {
            // The native result pointer becomes an UninstallAppResult delegate. The app name and
            // the onlySilent integer are forwarded to Plug as given.
            Delegate.UninstallAppResult callback = Marshal.GetDelegateForFunctionPointer<Delegate.UninstallAppResult>(result);
            Plug.UninstallApp(appName, onlySilent, callback);
        }


        //下载管理
        private static readonly object _lock = new object();

        public static void SetMaxDownloadCount(int count)
        {
            // The count goes straight to Plug.StartTask. This call does not take the shared lock.
            Plug.StartTask(count);
        }


        public static void StartDownload(int appId)
        {
            // StartDownload, PauseDownload, ResumeDownload and RemoveTaskApp all take the same
            // lock. Because of this, two of these calls never run at once, even when they are for
            // different app ids.
            lock (_lock)
            {
                Plug.UpdateApp(appId, 1);
            }
        }

        public static void PauseDownload(int appId)
        {
            lock (_lock)
            {
                Plug.InstallApp(appId);
            }
        }

        public static void ResumeDownload(int appId)
        {
            lock (_lock)
            {
                Plug.StartApp(appId);
            }
        }

        public static void RemoveTaskApp(int appId)
        {
            lock (_lock)
            {
                Plug.CancelApp(appId);
            }
        }

        public static AppInfo GetTheApp([MarshalAs(UnmanagedType.LPStr)] string exePath)
        {
            return Plug.GetAppInfo(exePath);
        }

        public static int GetParentProcessId(int processId)
        {
            // GetValueOrDefault turns a null result into 0. For example, if ProcessFinder returns
            // null for id 1234, the caller receives 0.
            return ProcessFinder.GetParentProcessId(processId).GetValueOrDefault();
        }

        public static void OpenAppStoreBy(int appId,bool reInstall)
        {
            Plug.SetAutoUpdate(appId, reInstall);
        }

        public static List<AppInfo> SearchAppByName([MarshalAs(UnmanagedType.LPStr)] string name,int count)
        {
            // The search text and the count are forwarded to Plug.GetAppsByType. The returned list
            // is handed back unchanged.
            return Plug.GetAppsByType(name, count);
        }

    
        public static AppInfo GetTheAppDetail(int id)
        {
            return Plug.GetAppInfoById(id);
        }


    }

    /// <summary>
    /// This is a plain data record with no logic, filled by Plug and returned to the host. Any
    /// property Plug leaves unset keeps its default: null for strings, 0 for appId and false for
    /// the flags.
    /// </summary>
    public class AppInfo
    {
        public int appId { get; set; }
        public string appName { get; set; }
        public string appImgs { get; set; }

        public string versionLocalNo { get; set; }

        public string versionServerNo { get; set; }
        public string publishStr { get; set; }
        public string installDateStr { get; set; }

        public string log { get; set; }
        public bool canInstallSilent { get; set; }
        /// <summary>
        /// This holds the parameter string that goes with canInstallSilent, just as
        /// uninstSilentParams goes with canUninstSilent.
        /// </summary>
        public string instalLSilentParams { get; set; }
        public bool canUninstSilent { get; set; }
        public string uninstSilentParams { get; set; }


    }

}
