/*
 * Wraps a download manager and a set of catalog and query services behind one object. A host calls
 * it through static and instance entry points, many of which take native function pointers and
 * turn them into delegates with Marshal.GetDelegateForFunctionPointer. The constructor sets up
 * cache paths, the download manager and the API client, then starts a background upgrade check and
 * a polling thread that reloads cache entries every hour and reports how many updates are pending.
 * Static entry points go through the shared Instance field, so they act only once it has been set.
 * Most instance methods return null or do nothing once CloseManager has stopped polling and
 * cleared manager. Download progress reaches the host through OnStatusUpdate, which passes each
 * update on to every registered update callback.
 */
using Resources;
using App.Maintenance;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using ObdeLin.Plugs;
using ObdeLin.Plugs.Delegate;
using System.Reflection;

namespace ObdeLin
{
    public class PlugCSharp
    {
        /// <summary>
        /// Null after CloseManager. Nearly every method treats a null manager as "closed" and
        /// returns null or does nothing, and IsInitialized reports exactly this.
        /// </summary>
        private DownloadManager manager;

        /// <summary>
        /// Incremented by each constructor call; nothing in this class decrements it.
        /// </summary>
        internal static int instanceCount = 0;

        /// <summary>
        /// Volatile so the poll thread sees the write made by StopPolling on another thread without
        /// caching the old value.
        /// </summary>
        private volatile bool stopRequested = false;

        /// <summary>
        /// Lets StopPolling wake the poll thread out of its hour-long wait at once instead of
        /// waiting for the timeout.
        /// </summary>
        private ManualResetEvent stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// Created without IsBackground, so it is a foreground thread and keeps the process alive
        /// until StopPolling ends its loop.
        /// </summary>
        private Thread pollThread;

        /// <summary>
        /// Updated only when RefreshCatalog reloads app entries without throwing; until then it
        /// holds the construction time.
        /// </summary>
        private DateTime lastLoadTime = DateTime.Now;

        /// <summary>
        /// Target of every static entry point; a static call made while this is null either returns
        /// null, does nothing, or dereferences it directly.
        /// </summary>
        internal static PlugCSharp Instance;

        /// <summary>
        /// Used only by GetInstance's lock.
        /// </summary>
        private static object syncRoot = new object();

        private static GCHandle handle;

        /// <summary>
        /// Host error callback. Errors from the download manager also reach it through
        /// RaiseManagerError.
        /// </summary>
        private ObdeLin.Plugs.Delegate.ManangerError errorCallback;

        /// <summary>
        /// Invoked by CheckForUpdates with the number of pending items.
        /// </summary>
        private ObdeLin.Plugs.Delegate.NeedUpdateAppList needUpdateCallback;

        /// <summary>
        /// Every delegate in this list receives each progress notification. Duplicates are allowed,
        /// so a delegate added twice is called twice per update.
        /// </summary>
        private List<AppStroeUpdate> updateCallbacks = new List<AppStroeUpdate>();

        /// <summary>
        /// The CacheManager paths are configured before the DownloadManager is created and
        /// initialized. The manager's error delegate wraps RaiseManagerError instead of the raw
        /// error parameter, so its errors always go to whatever errorCallback currently holds.
        /// </summary>
        internal PlugCSharp(string path, string softData, string preSetPath, string device, string downloadPath, bool isOpenLatestVersion, ManangerReady ready, ManangerError error, NeedUpdateAppList needUpdateAppList)
        {
            CacheManager.InitializePaths(path);
            CacheManager.SetExternalDirectory(softData);
            CacheManager.SetLogDirectory(downloadPath);
            // Counted before any other setup, so it also includes constructions whose later steps
            // throw.
            instanceCount++;
            this.errorCallback = error;
            this.needUpdateCallback = needUpdateAppList;
            manager = new DownloadManager();
            manager.Initialize(downloadPath, isOpenLatestVersion, ready, new ObdeLin.Plugs.Delegate.ManangerError(RaiseManagerError));

            // Routes every progress report from the manager through OnStatusUpdate, which fans it
            // out to updateCallbacks.
            manager.AddNotifier(new DownloadManager.ProgressNotifyHandler(OnStatusUpdate));

            // ApiClient errors go to IgnoreError and are discarded, so failed API calls are not
            // reported to the host through errorCallback.
            ApiClient.Configure(preSetPath, new ApiClient.ErrorCallback(IgnoreError));

            // Both ServicePointManager settings are process-wide statics, so they apply to every
            // HTTP connection in the process, not just this instance's. The connection limit
            // raises how many concurrent connections to one host are allowed.
            System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            // 设置 TLS 版本（推荐）
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            string id = device;
            // The upgrade check runs on a background thread so the constructor does not wait for
            // it, and that thread does not keep the process alive.
            new Thread(delegate ()
            {
                AppQueryService.CheckUpgrade(id);
            })
            { IsBackground = true }.Start();
            // Started last, after manager exists, because each poll cycle calls into manager.
            pollThread = new Thread(new ThreadStart(RunPollLoop));
            pollThread.Start();
        }

        /// <summary>
        /// Logs only statuses 7, 5 and 3 to the console, then forwards every status to each
        /// registered callback. isSilent is not part of what the callbacks receive.
        /// </summary>
        private void OnStatusUpdate(string key, int status, int progress, bool isSilent, int speed, string message, long totalSize, int remaining, string detail)
        {
            if (status == 7)
            {
                Console.WriteLine(StringTable.GetString1() + key + StringTable.GetString2() + status.ToString() + StringTable.GetString3() + detail);
            }
            if (status == 5 || status == 3)
            {
                Console.WriteLine(StringTable.GetString1() + key + StringTable.GetString2() + status.ToString() + StringTable.GetString4() + progress.ToString() + StringTable.GetString5() + speed.ToString() + StringTable.GetString6() + remaining.ToString());
            }
            try
            {
                // An exception thrown by any callback, or a change to the list while it is being
                // enumerated, ends the loop. The catch below swallows it, so the remaining
                // callbacks miss that one update.
                foreach (AppStroeUpdate callBack in updateCallbacks)
                {
                    callBack?.Invoke(key, status, progress, speed, message, totalSize, remaining, detail);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Error sink passed to ApiClient.Configure; it drops the code and message.
        /// </summary>
        private void IgnoreError(int code, string message)
        {
        }

        /// <summary>
        /// Forwards a download-manager error to the host callback, or does nothing when none was
        /// given.
        /// </summary>
        [ComVisible(true)]
        internal void RaiseManagerError(ManagerErrCode code, string message)
        {
            errorCallback?.Invoke(code, message);
        }

        /// <summary>
        /// The lock covers only the read and the log line; the returned reference can be used after
        /// the lock is released.
        /// </summary>
        internal static PlugCSharp GetInstance()
        {
            lock (syncRoot)
            {
                Console.WriteLine(StringTable.GetString7() + Instance?.ToString());
                return Instance;
            }
        }

        /// <summary>
        /// Converts the native pointer into a delegate and appends it to updateCallbacks. When
        /// Instance is null the pointer is dropped without any error.
        /// </summary>
        internal static void RegisterUpdateCallback(IntPtr callBack)
        {
            if (Instance != null)
            {
                AppStroeUpdate update = Marshal.GetDelegateForFunctionPointer<AppStroeUpdate>(callBack);
                Instance.AddUpdateCallback(update);
            }
        }

        /// <summary>
        /// Reads the pending list through Instance, not this, and calls the host only when there is
        /// at least one entry, so a count of zero is never reported.
        /// </summary>
        private void CheckForUpdates()
        {
            List<StoreAppInfo> pendingApps = Instance?.GetPendingItems(filterUninstalled: true);
            if (pendingApps != null && pendingApps.Count > 0)
            {
                needUpdateCallback(pendingApps.Count);
            }
        }

        /// <summary>
        /// WaitOne returns true when stopEvent is set, which exits the loop, and false after
        /// 3,600,000 ms, which is one hour. The first reload therefore happens an hour after start,
        /// not immediately. After that, each reload-and-check cycle is followed by another full
        /// hour's wait.
        /// </summary>
        private void RunPollLoop()
        {
            while (!stopRequested)
            {
                if (stopEvent.WaitOne(3600000))
                {
                    break;
                }
                manager?.ReloadCacheEntries();
                CheckForUpdates();
            }
        }

        /// <summary>
        /// Reloads the app-name table. Any exception is swallowed and leaves lastLoadTime
        /// unchanged, so callers go on with whatever table was loaded before.
        /// </summary>
        private void RefreshCatalog()
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString8());
            try
            {
                AppNameTable.LoadAppEntries();
                lastLoadTime = DateTime.Now;
            }
            catch
            {
            }
        }

        /// <summary>
        /// True until CloseManager clears manager; Shutdown does not change the result.
        /// </summary>
        internal bool IsInitialized()
        {
            return manager != null;
        }

        /// <summary>
        /// Reinitializes the existing manager with a new path and ready callback, keeping the same
        /// error routing as the constructor. It does nothing after CloseManager.
        /// </summary>
        internal void RequestUpdate(string inputFilePath, bool force, ObdeLin.Plugs.Delegate.ManangerReady readyCall)
        {
            manager?.Initialize(inputFilePath, force, readyCall, new ObdeLin.Plugs.Delegate.ManangerError(RaiseManagerError));
        }

        [ComVisible(true)]
        internal List<AppPage> GetAppListItems()
        {
            if (manager == null)
            {
                return null;
            }
            return AppService.GetAppList();
        }

        [ComVisible(true)]
        internal void SubmitItems(List<StoreAppInfo> apps)
        {
            manager?.UpdateStates(apps, true, true);
        }

        [ComVisible(true)]
        internal List<ResponseEnvelope> GetItemsByCategory(int page)
        {
            if (manager == null)
            {
                return null;
            }
            List<ResponseEnvelope> items = AppService.GetPageApps(page, new AppService.AppListCallback(SubmitItems));
            if (items == null || items.Count == 0)
            {
                errorCallback(ManagerErrCode.NetError, StringTable.GetString9());
                return items;
            }
            List<ResponseEnvelope> list = new List<ResponseEnvelope>();
            list.AddRange(items);
            return list;
        }

        /// <summary>
        /// Always asks for the first page of results.
        /// </summary>
        internal static List<StoreAppInfo> FindItemsByName([MarshalAs(UnmanagedType.LPStr)] string keyword, int pageSize)
        {
            Console.WriteLine(StringTable.GetString10() + keyword);
            if (Instance == null)
            {
                return null;
            }
            return Instance.SearchItems(keyword, 1, pageSize);
        }

        /// <summary>
        /// Logs the requested id, then defers to SelectItem, which also reloads the local catalog.
        /// </summary>
        internal static StoreAppInfo GetItemById(int vid)
        {
            Console.WriteLine(StringTable.GetString11() + vid.ToString());
            if (Instance == null)
            {
                return null;
            }
            return Instance.SelectItem(vid);
        }

        /// <summary>
        /// Read-modify-write: fetches the manager config, replaces Name and saves it with
        /// shareEvent set to true. SetSecondaryValue does the same with Note.
        /// </summary>
        internal static void SetCatalogValue([MarshalAs(UnmanagedType.LPStr)] string value)
        {
            if (Instance != null)
            {
                PendingItem settings = Instance.GetSettings();
                settings.Name = value;
                Instance.ApplySettings(settings, true);
            }
        }

        internal static void SetSecondaryValue([MarshalAs(UnmanagedType.LPStr)] string value)
        {
            if (Instance != null)
            {
                PendingItem settings = Instance.GetSettings();
                settings.Note = value;
                Instance.ApplySettings(settings, true);
            }
        }

        /// <summary>
        /// The first lookup is cheap. Only when it yields null or empty are the shortcuts rescanned
        /// and the local catalog reloaded with state reset, and the lookup's second result is
        /// returned whatever it is.
        /// </summary>
        internal static string ResolveValue([MarshalAs(UnmanagedType.LPStr)] string appClassName)
        {
            string result = ProcessLauncher.OpenPath(appClassName);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
            AppCatalog.RescanShortcuts(null, false);
            Instance.LoadItems(StringTable.GetString12(), false, true, true);
            return ProcessLauncher.OpenPath(appClassName);
        }

        /// <summary>
        /// Same two-step lookup as ResolveValue, but the retry only rescans shortcuts and does not
        /// reload the item list.
        /// </summary>
        internal static string ResolveCachedValue([MarshalAs(UnmanagedType.LPStr)] string vid)
        {
            string targetPath = AppCatalog.ResolveTargetPath(vid);
            if (!string.IsNullOrEmpty(targetPath))
            {
                return targetPath;
            }
            AppCatalog.RescanShortcuts(null, false);
            return AppCatalog.ResolveTargetPath(vid);
        }

        internal static void LogMessage([MarshalAs(UnmanagedType.LPStr)] string message)
        {
            CacheManager.LogIfNotEmpty(message);
        }

        /// <summary>
        /// The converted callback is called later by UninstallApp, either through ProcessLauncher
        /// or directly when the name is refused.
        /// </summary>
        internal static void UninstallAppWithCallback([MarshalAs(UnmanagedType.LPStr)] string vid, int sign, IntPtr result)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString13() + vid);
            UninstallAppResult uninstallAppResult = Marshal.GetDelegateForFunctionPointer<UninstallAppResult>(result);
            Instance.UninstallApp(vid, sign, uninstallAppResult);
        }

        /// <summary>
        /// Hands the id and the converted callback to ProcessLauncher.RunUninstallerAsync with mode
        /// 0, no UninstallAppResult and the flag set to true. It does not go through UninstallApp's
        /// sign check.
        /// </summary>
        internal static void InstallAppWithCallback([MarshalAs(UnmanagedType.LPStr)] string vid, IntPtr callBack)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString14() + vid);
            OperationCallback invokeBlock = Marshal.GetDelegateForFunctionPointer<OperationCallback>(callBack);
            ProcessLauncher.RunUninstallerAsync(vid, 0, null, true, invokeBlock);
        }

        /// <summary>
        /// Registers the converted delegate for one version id through AddStatusCallback, which
        /// passes it to the manager's GetInstallerPath.
        /// </summary>
        internal static void SetStatusCallback(int appVersionId, IntPtr appResultBlock)
        {
            StatusCallback callback = Marshal.GetDelegateForFunctionPointer<StatusCallback>(appResultBlock);
            Instance.AddStatusCallback(appVersionId, callback);
        }

        /// <summary>
        /// Fetches fresh app details from the server and stamps them with policy as Install before
        /// passing them to StopItem, which starts the task. An unknown id is reported as
        /// DownloadUrlError and nothing starts.
        /// </summary>
        internal static void SetItemState(int vid, int policy)
        {
            if (Instance == null)
            {
                return;
            }
            StoreAppInfo app = AppQueryService.GetAppDetail(vid, true);
            if (app == null)
            {
                Instance.errorCallback?.Invoke(ManagerErrCode.DownloadUrlError, StringTable.GetString15());
                return;
            }
            app.Install = policy;
            Console.WriteLine(StringTable.GetString16() + app.IsSilent.ToString());
            Instance.StopItem(app);
        }

        /// <summary>
        /// Pause, resume and cancel are each ignored without error when either Instance or its
        /// manager is null.
        /// </summary>
        internal static void PauseDownload(int vid)
        {
            Instance?.manager?.PauseById(vid);
        }

        internal static void ResumeDownload(int vid)
        {
            Instance?.manager?.ResumeById(vid);
        }

        internal static void CancelDownload(int vid)
        {
            Instance?.manager?.DeleteById(vid);
        }

        /// <summary>
        /// Closing goes through CloseManager, so polling stops and Instance's manager is cleared
        /// after the call.
        /// </summary>
        internal static void RegisterClosedCallback(IntPtr callBack)
        {
            ManangerClosed closed = Marshal.GetDelegateForFunctionPointer<ManangerClosed>(callBack);
            Instance?.CloseManager(closed);
        }

        /// <summary>
        /// Shutdown saves the catalog and stops all downloads but leaves manager set and the poll
        /// thread running, unlike CloseManager.
        /// </summary>
        internal static void StopInstance()
        {
            Instance?.Shutdown();
        }

        [ComVisible(true)]
        internal List<StoreAppInfo> LoadItems(string jsonConfig, bool forceRescan, bool showAll, bool resetState)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString17() + forceRescan.ToString());
            if (manager == null)
            {
                return null;
            }
            this.RefreshCatalog();
            CacheManager.LogIfNotEmpty(StringTable.GetString18());
            if (forceRescan)
            {
                try
                {
                    AppCatalog.RescanShortcuts(null, true);
                }
                catch
                {
                }
                AppCatalog.LoadState(true);
            }

            CacheManager.LogIfNotEmpty(StringTable.GetString19());
            List<StoreAppInfo> apps = AppCatalog.BuildEntryList(showAll);

            CacheManager.LogIfNotEmpty(StringTable.GetString20());
            if (resetState)
            {
                // The reset comes before UpdateStates, so whatever UpdateStates writes is not
                // overwritten here. Each entry gets State 3 and its ImageLocalBase64 replaced.
                foreach (StoreAppInfo appModel in apps)
                {
                    appModel.State = 3;
                    appModel.ImageLocalBase64 = StringTable.GetString12();
                }
            }
            manager?.UpdateStates(apps, false, false);
            // The timestamp format and the bracketing log lines come from StringTable.
            string toAppend = DateTime.Now.ToString(StringTable.GetString21());
            CacheManager.WriteLog(StringTable.GetString22() + toAppend + StringTable.GetString22());

            foreach (StoreAppInfo appModel in apps)
            {
                CacheManager.WriteLog(appModel.AppId.ToString() + StringTable.GetString23() + appModel.AppName + StringTable.GetString23() + appModel.StartUp);
            }

            CacheManager.WriteLog(StringTable.GetString24());
            CacheManager.LogIfNotEmpty(StringTable.GetString25());
            return apps;
        }

        [ComVisible(true)]
        internal void AddUpdateCallback(AppStroeUpdate callBack)
        {
            // List.Add keeps duplicates, and RemoveUpdateCallback removes only the first matching
            // occurrence, so a delegate added twice needs two removals.
            updateCallbacks.Add(callBack);
        }

        internal void RemoveUpdateCallback(AppStroeUpdate callBack)
        {
            updateCallbacks.Remove(callBack);
        }

        [ComVisible(true)]
        internal string GetLocalValue(string key)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString26() + key);
            if (manager == null)
            {
                return null;
            }
            return ProcessLauncher.OpenPath(key);
        }

        [ComVisible(true)]
        internal List<AppClassify> GetCollections()
        {
            if (manager == null)
            {
                return null;
            }
            return AppListLoader.LoadCategories();
        }

        [ComVisible(true)]
        internal List<StoreAppInfo> LoadItemsByRange(int classifyId, int page, int pageSize)
        {
            if (manager == null)
            {
                return null;
            }
            List<StoreAppInfo> items = AppQueryService.GetAppsByClassify(classifyId, page, pageSize);
            manager?.UpdateStates(items, true, true);
            return items;
        }

        [ComVisible(true)]
        internal StoreAppInfo SelectItem(int vid)
        {
            if (manager == null)
            {
                return null;
            }
            StoreAppInfo task = AppQueryService.GetAppDetail(vid, true);
            if (task != null)
            {
                task.CanOpen = true;
                var list = new List<StoreAppInfo> { task };
                if (list != null)
                {
                    Instance.LoadItems(StringTable.GetString12(), false, true, true);
                    manager?.UpdateStates(list, true, false);
                }
            }

            return task;
        }

        [ComVisible(true)]
        internal List<string> GetListByKey(string key)
        {
            if (manager == null)
            {
                return null;
            }
            return AppService.GetKeywords(key);
        }

        [ComVisible(true)]
        internal List<StoreAppInfo> SearchItems(string keyword, int pageNum, int pageSize)
        {
            if (manager == null)
            {
                return null;
            }
            RefreshCatalog();

            List<StoreAppInfo> apps = AppQueryService.SearchApps(keyword, pageNum, pageSize);
            Console.WriteLine(StringTable.GetString27() + apps?.ToString());
            this.LoadItems(StringTable.GetString12(), false, true, true);
            manager?.UpdateStates(apps, true, true);

            return apps;
        }

        [ComVisible(true)]
        internal List<StoreAppInfo> LoadItemsByIds(int[] appIds)
        {
            if (manager == null)
            {
                return null;
            }
            RefreshCatalog();

            List<StoreAppInfo> list = AppQueryService.GetAppsByIds(appIds, 1, appIds.Length);
            manager?.UpdateStates(list, true, true);

            return list;
        }

        [ComVisible(true)]
        internal void UpdateItemPriority(int vid, int policy)
        {
            StoreAppInfo task = AppQueryService.GetAppDetail(vid, true);
            if (task == null)
            {
                Instance.errorCallback?.Invoke(ManagerErrCode.DownloadUrlError, StringTable.GetString15());
                return;
            }

            task.Install = policy;

            manager?.StartTask(task, false);
        }

        [ComVisible(true)]
        internal void StopItem(StoreAppInfo app)
        {
            if (manager == null)
            {
                return;
            }
            manager?.StartTask(app, false);
        }

        /// <summary>
        /// DownloadLimit is static on DownloadManager, so the new limit applies to every manager
        /// and not only this instance's.
        /// </summary>
        internal void SetConnectionLimit(int limit)
        {
            DownloadManager.DownloadLimit = limit;
        }

        [ComVisible(true)]
        internal void PauseItem(int vid)
        {
            manager?.PauseById(vid);
        }

        [ComVisible(true)]
        internal void ActivateItem(int vid)
        {
            StoreAppInfo task = manager?.FindTask(vid);
            if (task == null)
            {
                this.UpdateItemPriority(vid, 1);
                return;
            }
            manager?.StartTask(task, false);
        }

        [ComVisible(true)]
        internal void CancelItemById(int vid)
        {
            manager?.DeleteById(vid);
        }

        [ComVisible(true)]
        internal List<StoreAppInfo> GetPendingItems(bool filterUninstalled)
        {
            if (manager == null)
            {
                return null;
            }
            List<StoreAppInfo> list = AppCatalog.GetVisibleEntries(filterUninstalled);
            manager?.UpdateStates(list, false, false);
            foreach (StoreAppInfo appModel in list)
            {
                if (appModel.State == 0)
                {
                    appModel.State = 3;
                }
            }

            CacheManager.LogIfNotEmpty(StringTable.GetString28());
            foreach (StoreAppInfo appModel in list)
            {
                CacheManager.LogIfNotEmpty(appModel.AppName + StringTable.GetString29() + appModel.UpdateFlg.ToString() + StringTable.GetString2() + appModel.State.ToString());
            }

            CacheManager.LogIfNotEmpty(StringTable.GetString30());

            return list;
        }

        [ComVisible(true)]
        internal void UninstallApp(string appName, int sign, UninstallAppResult result)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString31() + appName + StringTable.GetString32() + sign.ToString());
            if (manager == null)
            {
                return;
            }
            this.RefreshCatalog();
            if (sign == 0)
            {
                ProcessLauncher.RunUninstallerAsync(appName, 0, result, false, null);
                return;
            }
            foreach (string ignoredName in manager.ignoredNames)
            {
                if (ignoredName.Equals(appName))
                {
                    ProcessLauncher.RunUninstallerAsync(appName, 1, result, false, null);
                    return;
                }
            }
            CacheManager.LogIfNotEmpty(StringTable.GetString31() + appName + StringTable.GetString33());
            result(false, StringTable.GetString34(), appName);
        }

        [ComVisible(true)]
        internal PendingItem GetSettings()
        {
            if (manager == null)
            {
                return null;
            }
            return manager?.GetConfig();
        }

        [ComVisible(true)]
        internal void ApplySettings(PendingItem settings, bool shareEvent)
        {
            if (manager == null)
            {
                return;
            }
            manager?.SaveConfig(settings, shareEvent);
        }

        [ComVisible(true)]
        internal void Shutdown()
        {
            if (manager == null)
            {
                return;
            }
            DownloadManager.SaveCatalog();
            manager?.StopAll();
        }

        /// <summary>
        /// Registers the callback for one version id by passing it to the manager's
        /// GetInstallerPath.
        /// </summary>
        internal void AddStatusCallback(int appVid, StatusCallback downloadCallback)
        {
            if (manager == null)
            {
                return;
            }
            manager?.GetInstallerPath(appVid, downloadCallback);
        }

        /// <summary>
        /// Sets the flag and signals the event so the loop exits whether it is waiting or about to
        /// test the flag. Join then blocks until any reload or update check in progress finishes.
        /// Exceptions from Join are swallowed.
        /// </summary>
        internal void StopPolling()
        {
            stopRequested = true;
            stopEvent.Set();
            if (pollThread != null && pollThread.IsAlive)
            {
                try
                {
                    pollThread.Join();
                }
                catch (Exception)
                {
                }
            }
        }

        [ComVisible(true)]
        internal void CloseManager(ManangerClosed closed)
        {
            StopPolling();
            manager?.Close(closed);
            manager = null;
        }

        [ComVisible(true)]
        internal List<TagBanner> GetRecommendations()
        {
            if (manager == null)
            {
                return null;
            }
            return AppService.GetAppTags();
        }

        [ComVisible(true)]
        internal List<TagGroup> GetItemsByCsvIds(string ids)
        {
            this.RefreshCatalog();
            List<string> packageNames = Enumerable.ToList(Enumerable.Select(AppCatalog.GetInstalledPrograms(false), (InstalledAppInfo i) => i.PackageName));
            List<int> tagIds = Enumerable.ToList(Enumerable.Select(ids.Split(','), int.Parse));
            return AppService.GetTagApps(packageNames, tagIds);
        }

        [ComVisible(true)]
        internal void SyncState()
        {
            manager?.ReloadCacheEntries();
        }

        /// <summary>
        /// Both launchers run the same tool and differ only in the argument they pass.
        /// </summary>
        internal void LaunchPrimaryTool()
        {
            RunTool(StringTable.GetString35());
        }

        internal void LaunchSecondaryTool()
        {
            RunTool(StringTable.GetString36());
        }

        /// <summary>
        /// The tool path is built relative to the directory of the executing assembly. A missing
        /// file is logged and skipped. Otherwise the tool is started through the shell and this
        /// call blocks until the process exits.
        /// </summary>
        private void RunTool(string persistStoreName)
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), StringTable.GetString37(), StringTable.GetString38());
            if (!File.Exists(path))
            {
                Console.WriteLine(StringTable.GetString39() + path);
                return;
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Arguments = persistStoreName
            };
            Process.Start(startInfo).WaitForExit();
            Console.WriteLine(StringTable.GetString40() + persistStoreName);
        }

        [ComVisible(true)]
        internal List<AppSummary> GetLocalPackages()
        {
            if (manager == null)
            {
                return null;
            }
            return SearchDataLoader.LoadAppSummaries();
        }

        [ComVisible(true)]
        internal List<HotWord> GetUpdateInfos()
        {
            if (manager == null)
            {
                return null;
            }
            return SearchDataLoader.LoadHotWords();
        }

        [ComVisible(true)]
        internal List<SearchHint> GetDownloadTasks()
        {
            if (manager == null)
            {
                return null;
            }
            return SearchDataLoader.LoadSearchHints();
        }

        /// <summary>
        /// Reduces a path to a folder key: the first root found, tested in the order Program Files,
        /// Program Files x86, AppData, Temp, plus up to two folder levels below it. The remainder
        /// is taken by cutting the root's length plus one separator character from the start. A
        /// null or empty remainder returns the input's parent directory. One segment returns null,
        /// two segments keep the first, and more keep the first two. For example,
        /// "&lt;root&gt;\Vendor\App\app.exe" gives root, Vendor and App joined by the separator
        /// string.
        /// </summary>
        private string getBundleIdForCheck(string appNameOrBundleId)
        {
            string appPath = StringTable.GetString12();
            string appPathPrefix = StringTable.GetString12();
            if (appNameOrBundleId.Contains(CacheManager.ProgramFilesDirectory))
            {
                appPath = appNameOrBundleId.Substring(CacheManager.ProgramFilesDirectory.Length + 1);
                appPathPrefix = CacheManager.ProgramFilesDirectory;
            }
            else if (appNameOrBundleId.Contains(CacheManager.ProgramFilesX86Directory))
            {
                appPath = appNameOrBundleId.Substring(CacheManager.ProgramFilesX86Directory.Length + 1);
                appPathPrefix = CacheManager.ProgramFilesX86Directory;
            }
            else if (appNameOrBundleId.Contains(CacheManager.AppDataRoot))
            {
                appPath = appNameOrBundleId.Substring(CacheManager.AppDataRoot.Length + 1);
                appPathPrefix = CacheManager.AppDataRoot;
            }
            else if (appNameOrBundleId.Contains(CacheManager.TempRoot))
            {
                appPath = appNameOrBundleId.Substring(CacheManager.TempRoot.Length + 1);
                appPathPrefix = CacheManager.TempRoot;
            }
            if (string.IsNullOrEmpty(appPath))
            {
                return Path.GetDirectoryName(appNameOrBundleId);
            }
            string[] pathParts = appPath.Split('\\');
            if (pathParts.Length < 2)
            {
                return null;
            }
            if (pathParts.Length == 2)
            {
                return appPathPrefix + StringTable.GetString41() + pathParts[0];
            }
            return appPathPrefix + StringTable.GetString41() + pathParts[0] + StringTable.GetString41() + pathParts[1];
        }

        /// <summary>
        /// Matches when toCompare's folder key equals the target ignoring case, or appears anywhere
        /// inside it after lowercasing. So a shorter key such as root plus Vendor matches a target
        /// of root plus Vendor plus App. A path with no usable key never matches.
        /// </summary>
        private bool compareBundleId(string toCompare, string targetBundle)
        {
            string compareBundleId = getBundleIdForCheck(toCompare);
            if (string.IsNullOrWhiteSpace(compareBundleId))
            {
                return false;
            }
            if (compareBundleId.Equals(targetBundle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (targetBundle.ToLower().Contains(compareBundleId.ToLower()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the cached catalog first and accepts only a match with a non-zero AppId. Otherwise
        /// it reloads with forceRescan and returns the second search's result as is, which can be
        /// null or an entry whose AppId is 0.
        /// </summary>
        internal StoreAppInfo FindItemByName(string appNameOrBundleId)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString42() + appNameOrBundleId);
            if (string.IsNullOrWhiteSpace(appNameOrBundleId))
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString43());
                return null;
            }
            List<StoreAppInfo> ldApps;
            StoreAppInfo plugApp;
            ldApps = this.LoadItems(StringTable.GetString12(), false, false, true);
            plugApp = FindMatchingItem(appNameOrBundleId, ldApps);
            if (plugApp != null && plugApp.AppId != 0)
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString44() + plugApp.AppName);
                CacheManager.LogIfNotEmpty(StringTable.GetString45() + plugApp.AppId.ToString());
                return plugApp;
            }
            ldApps = this.LoadItems(StringTable.GetString12(), true, false, true);
            return FindMatchingItem(appNameOrBundleId, ldApps);
        }

        /// <summary>
        /// Two passes over apps in list order. The first looks for exact matches: the special name
        /// when the input has a certain suffix, a StartUp equal to the input, or a shortcut whose
        /// target path equals it. The second compares folder keys from getBundleIdForCheck. The
        /// first hit in either pass wins, so list order decides between several candidates.
        /// </summary>
        internal StoreAppInfo FindMatchingItem(string appNameOrBundleId, List<StoreAppInfo> apps)
        {
            bool endWithZip = false;
            if (appNameOrBundleId.EndsWith(StringTable.GetString46()))
            {
                endWithZip = true;
            }
            foreach (StoreAppInfo app in apps)
            {
                // Tested per app inside the loop, so an earlier app matching by StartUp or
                // shortcut is returned before the specially named app is reached.
                if (endWithZip && app.AppName.Equals(StringTable.GetString47()))
                {
                    CacheManager.LogIfNotEmpty(StringTable.GetString48());
                    return app;
                }

                if (!string.IsNullOrWhiteSpace(app.StartUp))
                {
                    if (app.StartUp.EndsWith(StringTable.GetString49()))
                    {
                        if (appNameOrBundleId.Equals(app.StartUp, StringComparison.OrdinalIgnoreCase))
                        {
                            CacheManager.LogIfNotEmpty(StringTable.GetString50() + app.AppName + StringTable.GetString51());
                            return app;
                        }
                        // A StartUp with this suffix is compared only directly; it is never also
                        // tried as a shortcut below.
                        continue;
                    }

                    if (app.StartUp.EndsWith(StringTable.GetString52()))
                    {
                        NamedItem shortcut = AppCatalog.FindShortcut(app.StartUp);
                        if (shortcut != null && !string.IsNullOrEmpty(shortcut.Path) && shortcut.Path.Equals(appNameOrBundleId, StringComparison.OrdinalIgnoreCase))
                        {
                            CacheManager.LogIfNotEmpty(StringTable.GetString50() + app.AppName + StringTable.GetString53());
                            return app;
                        }
                    }
                }
            }
            // Reached only when no exact match was found. Without a usable folder key for the
            // input, the fuzzy pass is skipped and null is returned.
            string targetBundleId = getBundleIdForCheck(appNameOrBundleId);
            CacheManager.LogIfNotEmpty(StringTable.GetString54() + targetBundleId);
            if (string.IsNullOrWhiteSpace(targetBundleId))
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString55());
                return null;
            }
            foreach (StoreAppInfo app in apps)
            {
                if (!string.IsNullOrWhiteSpace(app.StartUp))
                {
                    if (app.StartUp.EndsWith(StringTable.GetString49()))
                    {
                        if (!compareBundleId(app.StartUp, targetBundleId))
                        {
                            continue;
                        }
                        CacheManager.LogIfNotEmpty(StringTable.GetString50() + app.AppName + StringTable.GetString56());
                        return app;
                    }

                    if (app.StartUp.EndsWith(StringTable.GetString52()))
                    {
                        NamedItem shortcut = AppCatalog.FindShortcut(app.StartUp);
                        if (shortcut != null && !string.IsNullOrEmpty(shortcut.Path) && compareBundleId(shortcut.Path, targetBundleId))
                        {
                            CacheManager.LogIfNotEmpty(StringTable.GetString50() + app.AppName + StringTable.GetString57());
                            return app;
                        }
                    }
                }
            }
            CacheManager.LogIfNotEmpty(StringTable.GetString58());
            return null;
        }
    }
}
