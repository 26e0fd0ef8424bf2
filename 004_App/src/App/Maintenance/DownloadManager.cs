using ObdeLin.Plugs.Delegate;
using ObdeLin;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ObdeLin.Plugs;
using System.ComponentModel;
using Resources;

namespace App.Maintenance
{
    /// <summary>
    /// 下载控制中心
    /// </summary>
    internal class DownloadManager
    {
        #region 宣告变量

        /// <summary>
        /// 安装包缓存信息
        /// </summary>
        internal List<CacheEntry> cacheEntries;

        /// <summary>
        /// 队列信息
        /// </summary>
        internal List<StoreAppInfo> allTasks;


        /// <summary>
        /// 安装队列信息
        /// </summary>
        private List<StoreAppInfo> runningTasks = new List<StoreAppInfo>();

        /// <summary>
        /// 下载等待队列
        /// </summary>
        readonly List<StoreAppInfo> waitingTasks = new List<StoreAppInfo>();

        /// <summary>
        /// 下载直接队列
        /// </summary>
        readonly List<StoreAppInfo> downloadingTasks = new List<StoreAppInfo>();
        /// <summary>
        /// 下载任务队列
        /// </summary>
        readonly List<DownloadTask> downloadTasks = new List<DownloadTask>();

        /// <summary>
        /// 主线程通知【外部可添加】
        /// </summary>
        internal List<ProgressNotifyHandler> notifiers = new List<ProgressNotifyHandler>();

        /// <summary>
        /// 正在通知
        /// </summary>
        private bool isNotifying;

        /// <summary>
        /// 上次通知时间
        /// </summary>
        private long lastNotifyTicks;

        /// <summary>
        /// 进度步长
        /// </summary>
        private Dictionary<string, int> progressSteps = new Dictionary<string, int>();

        /// <summary>
        /// 辅助线程
        /// </summary>
        private List<Thread> auxThreads = new List<Thread>();

        /// <summary>
        /// 是否正在关闭
        /// </summary>
        private bool isClosing;

        /// <summary>
        /// 错误通知
        /// </summary>
        private ManangerError errorCallback;

        /// <summary>
        /// 用户配置
        /// </summary>
        private PendingItem config;

        /// <summary>
        /// 处理中任务队列
        /// </summary>
        internal List<string> ignoredNames = new List<string>();
        /// <summary>
        /// 写日志锁对象
        /// </summary>
        private readonly object taskLock = new object();

        /// <summary>
        /// 安装线程
        /// </summary>
        private List<Thread> installThreads = new List<Thread>();
        /// <summary>
        /// 任务操作队列
        /// </summary>
        private object queueLock = new object();
        /// <summary>
        /// 组件队列
        /// </summary>
        private object stopLock = new object();

        /// <summary>
        /// 最近操作记录
        /// </summary>
        private List<TimestampedValue> recentActions = new List<TimestampedValue>();

        /// <summary>
        /// 触发下载数量限制
        /// </summary>
        internal static int DownloadLimit = 30;

        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        internal void Initialize(string appPath, bool enableLog, ManangerReady onReady, ManangerError onError)
        {
            Console.WriteLine(StringTable.GetString186());

            CacheManager.LoggingEnabled = enableLog;
            CacheManager.EnsureDirectories();
            CacheManager.LogSystemInfo();
            CacheManager.LogIfNotEmpty(StringTable.GetString187() + Environment.SpecialFolder.CommonStartMenu.ToString());

            errorCallback = onError;

            var defaultNames = Defaults.DefaultValue.Split(';');
            foreach (var name in defaultNames)
            {
                ignoredNames.Add(name);
            }

            var t = new Thread(() =>
            {

#if !DEBUG
                try
                {
                    AppNameTable.LoadAppEntries();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(StringTable.GetString444() + ex.Message);
                }
#endif

                try
                {
                    AppCatalog.LoadState(true);// 检测一下
                }
                catch { }
                allTasks = AppCatalog.LoadSavedEntries();
                //初始化配置
                this.LoadConfig();


                // 写入默认下载路径
                if (!CacheManager.TrySetCacheDirectory(this.config.Name))
                {
                    this.config.Name = CacheManager.ExternalDirectory;
                    CacheManager.TrySetCacheDirectory(this.config.Name);
                }
                cacheEntries = CacheManager.LoadHistory();

                if (config.Count != 2)
                {
                    // 非不遍历所有
                    cacheEntries = CacheManager.FilterExpiredEntries(cacheEntries);
                }

                AppCatalog.LoadState(true);
                if (onReady != null)
                {
                    onReady();
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// 重载安装包缓存信息
        /// </summary>
        /// <returns></returns>
        internal void ReloadCacheEntries()
        {
            if (this.config.Count != 2)
            {
                // 非不遍历所有
                cacheEntries = CacheManager.FilterExpiredEntries(cacheEntries);
            }
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        /// <returns></returns>
        private void LoadConfig()
        {
            PendingItem loaded = CacheManager.LoadDatabase();
            if (loaded == null)
            {
                var created = new PendingItem();
                created.Name = CacheManager.GetExternalDirectory();
                created.Count = 1;//默认推荐扫描
                loaded = created;
            }
            this.config = loaded;
        }

        /// <summary>
        /// 提供配置引用
        /// </summary>
        internal PendingItem GetConfig()
        {
            return this.config;
        }

        /// <summary>
        /// 保存修改配置
        /// </summary>
        internal void SaveConfig(PendingItem newConfig, bool force)
        {
            this.config = newConfig;
            CacheManager.TrySetCacheDirectory(this.config.Name);
            if (force)
            {
                CacheManager.SaveDatabase(this.config);
            }
        }

        /// <summary>
        /// 添加通知方法
        /// </summary>
        internal void AddNotifier(ProgressNotifyHandler notifier)
        {
            this.notifiers.Add(notifier);
        }
        /// <summary>
        /// 根据ID搜索任务
        /// </summary>
        internal StoreAppInfo FindTask(int appId)
        {
            foreach (var task in this.allTasks)
            {
                if (task.AppId.Equals(appId))
                {
                    return task;
                }
            }
            return null;
        }

        /// <summary>
        /// 开始下载
        /// </summary>
        /// <returns></returns>
        internal void Download(StoreAppInfo task)
        {
            this.StartDownload(task);
        }

        /// <summary>
        /// 获得下载URL
        /// </summary>
        /// <returns></returns>
        async private Task<string> GetRedirectedUrlAsync(string installDownloadUrl)
        {
            // 获取重定向后的地址
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync(installDownloadUrl, HttpCompletionOption.ResponseHeadersRead);

                    if (response.StatusCode == System.Net.HttpStatusCode.Found)
                    {
                        string redirectedUrl = response.Headers.Location.AbsoluteUri;
                        return GetRedirectedUrl(redirectedUrl);
                    }
                    else
                    {
                        return installDownloadUrl;
                    }
                }
                catch (Exception e)
                {
                    CacheManager.LogIfNotEmpty(StringTable.GetString449() + e.Message);
                    return null;
                }
            }
        }

        private string GetRedirectedUrl(string url)
        {
            var task = Task.Run(() => GetRedirectedUrlAsync(url));
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// 下载
        /// </summary>
        /// <returns></returns>
        private bool StartDownload(StoreAppInfo task)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString188() + task.AppName);
            lock (this.taskLock)
            {
                var downloadInfo = AppQueryService.GetDownloadInfo(task.AppId);
                if (downloadInfo != null && !string.IsNullOrEmpty(downloadInfo.DownloadUrl))
                {
                    // 队列数据刷新
                    task.DownloadUrl = downloadInfo.DownloadUrl;
                }
                task.DownloadUrl = GetRedirectedUrl(task.DownloadUrl);
                CacheManager.LogIfNotEmpty(StringTable.GetString189() + task.AppName);
                var result = QueueDownload(task, downloadInfo);
                CacheManager.LogIfNotEmpty(StringTable.GetString190() + task.AppName);
                new Thread(() =>
                {
                    AppQueryService.GetDownloadUrl(task.AppId);
                }){Name = StringTable.GetString191() + task.AppId.ToString(), IsBackground = true}.Start();
                return result;
            }
        }

        /// <summary>
        /// 获取主程序路径
        /// </summary>
        /// <returns></returns>
        internal void GetInstallerPath(int appId, StatusCallback callback)
        {
            var item = AppQueryService.GetAppDetail(appId, true);
            if (item == null)
            {
                callback(false, StringTable.GetString12(), StringTable.GetString12());
                return;
            }
            var downloadInfo = AppQueryService.GetDownloadInfo(appId);
            if (downloadInfo != null && !string.IsNullOrEmpty(downloadInfo.DownloadUrl))
            {
                // 队列数据刷新
                item.DownloadUrl = downloadInfo.DownloadUrl;
            }
            item.DownloadUrl = GetRedirectedUrl(item.DownloadUrl);

            var filePath = GetFilePath(item, downloadInfo);
            if (filePath == null)
            {
                callback(false, StringTable.GetString12(), item.AppName);
                return;
            }
            filePath = filePath.Replace(StringTable.GetString192(), StringTable.GetString193());

            if (File.Exists(filePath))
            {
                ///是否有安装
                var packageCheck = this.CheckPackage(filePath, item.VersionNo);
                if (packageCheck == 0)
                {
                    var fullPath = Path.GetFullPath(filePath);
                    callback(true, fullPath, item.AppName);
                    return;
                }
            }
            callback(false, StringTable.GetString12(), item.AppName);
        }

        private string BuildFilePath(string downUrl, int level, string downName)
        {
            if (string.IsNullOrEmpty(downUrl))
            {
                return null;
            }
            var filename = StringTable.GetString12();
            var urlParts = downUrl.Split('/');
            if (urlParts.Length > 1 && urlParts[urlParts.Length - 1].Length > 5)
            {
                filename = urlParts[urlParts.Length - 1].Split('?')[0];
            }
            var nameParts = filename.Split('.');
            if (nameParts.Length <= 1 || nameParts[nameParts.Length - 1].Length >= 4)
            {
                filename = StringTable.GetString12();
            }
            if (filename.Length <= 5)
            {
                // 代表下载链接非最终安装链接
                var finalUrl = DownloadTask.ResolveFinalUrl(downUrl);
                if (level >= 5)
                {
                    return null;
                }
                level++;
                return BuildFilePath(finalUrl, level, downName);
            }
            return downName + StringTable.GetString91() + filename;
        }

        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <returns></returns>
        private string GetFilePath(StoreAppInfo task, DownloadInfo downloadInfo)
        {
            var filePath = BuildFilePath(task.DownloadUrl, 0, CacheManager.CurrentDirectory);
            if (downloadInfo != null && !string.IsNullOrEmpty(downloadInfo.FileName))
            {
                filePath = CacheManager.CurrentDirectory + StringTable.GetString91() + downloadInfo.FileName;
            }
            return filePath;
        }

        /// <summary>
        /// 验证安装包：0 已缓存且一致，1 不一致，2 无法生成缓存信息
        /// </summary>
        private int CheckPackage(string filePath, string version)
        {
            CacheEntry entry = CacheManager.CreateEntry(filePath, version);
            if (entry == null)
            {
                return 2;
            }

            foreach (var item in this.cacheEntries)
            {
                if (!string.IsNullOrEmpty(item.Path) && item.Path.Equals(entry.Path))
                {
                    if (item.Size == entry.Size
                        && item.Hash == entry.Hash
                        && item.Version != null
                        && item.Version.Equals(version))
                    {
                        return 0;
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// 查找下载任务
        /// </summary>
        /// <returns></returns>
        private DownloadTask FindDownloadTask(string applicationBaseName)
        {
            foreach (var item in this.downloadTasks)
            {
                if (item.GetTaskName().Equals(applicationBaseName))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// 是否尚未加入到下载任务
        /// </summary>
        private bool IsNotDownloaded(string applicationBaseName)
        {
            foreach (var item in this.downloadTasks)
            {
                if (item.GetTaskName().Equals(applicationBaseName))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 加入下载任务
        /// </summary>
        /// <returns></returns>
        private bool QueueDownload(StoreAppInfo task, DownloadInfo downloadInfo)
        {
            var waitItem = true;
            var isAddItem = false;
            DownloadTask app = null;
            lock (this.queueLock)
            {
                //文件名称
                var filePath = GetFilePath(task, downloadInfo);
                if (filePath == null)
                {
                    // 进度
                    OnDownloadProgress(task.AppName, -100, -100, -100);
                    if (errorCallback != null)
                    {
                        errorCallback(ManagerErrCode.DownloadUrlError, StringTable.GetString194());
                    }
                    return false;
                }
                filePath = filePath.Replace(StringTable.GetString192(), StringTable.GetString193());
                if (File.Exists(filePath))
                {
                    CacheManager.LogIfNotEmpty(StringTable.GetString195() + task.AppName);
                    //安装包文件存在 + 需要验证的配置文件
                    var packageCheck = CheckPackage(filePath, task.VersionNo);
                    if (packageCheck == 0)
                    {
                        waitItem = false;
                    }
                    else if (packageCheck == 2)
                    {
                        if (errorCallback != null)
                        {
                            errorCallback(ManagerErrCode.InstallAutherError, StringTable.GetString196());
                        }
                        return false;
                    }
                }
                CacheManager.LogIfNotEmpty(StringTable.GetString197() + waitItem.ToString());

                task.State = 1;
                task.DownLoadPath = filePath;


                if (!waitItem)
                {
                    //已存在，下载完毕
                    OnDownloadCompleted(task.AppName, filePath);
                    return false;
                }

                app = FindDownloadTask(task.AppName);
                if (app == null)
                {
                    isAddItem = true;
                    //初始化下载
                    app = new DownloadTask(task.AppName, task.DownloadUrl, filePath, new DownloadTask.DownloadCompletedHandler(OnDownloadCompleted), new DownloadTask.DownloadProgressHandler(this.OnDownloadProgress));
                    this.downloadTasks.Add(app);
                }
                else
                {
                    app.SetPaths(task.DownloadUrl, filePath);
                }
                IsNotDownloaded(task.AppName);
            }
            if (isAddItem)
            {
                task.RealSize = app.SetExpectedLength(task.RealSize);
                CacheManager.LogIfNotEmpty(StringTable.GetString198() + task.AppName + DateTime.Now.ToString(StringTable.GetString183()));
            }
            app.Start(true, true);
            task.State = 1;
            CacheManager.LogIfNotEmpty(StringTable.GetString199() + task.AppName + DateTime.Now.ToString(StringTable.GetString183()));
            return true;
        }

        /// <summary>
        /// 终止线程池
        /// </summary>
        /// <param name="status_Code">0 终止辅助线程 1 终止安装线程</param>
        private void RemoveThreads(string name, int status_Code)
        {
            List<Thread> remaining = new List<Thread>(installThreads);
            foreach (Thread item in remaining)
            {
                if (item.Name.Equals(name))
                {
                    if (item.IsAlive && status_Code == 1)
                    {
                        try
                        {
                            item.Abort();
                        }
                        catch { }
                    }
                    remaining.Remove(item);
                    break;
                }
            }
            installThreads = remaining;

            remaining = new List<Thread>(auxThreads);
            foreach (Thread item in remaining)
            {
                if (item.Name.Equals(name))
                {
                    if (item.IsAlive && status_Code == 0)
                    {
                        try
                        {
                            item.Abort();
                        }
                        catch { }
                    }
                    remaining.Remove(item);
                    break;
                }
            }
            auxThreads = remaining;


            List<StoreAppInfo> remainingTasks = new List<StoreAppInfo>(runningTasks);
            foreach (StoreAppInfo item in remainingTasks)
            {
                if (item.AppName.Equals(name))
                {
                    remainingTasks.Remove(item);
                    break;
                }
            }
            runningTasks = remainingTasks;

            return;

        }

        /// <summary>
        /// 终止线池关闭管理
        /// </summary>
        internal void StopAll()
        {
            isClosing = true;
            foreach (Thread item in new List<Thread>(this.installThreads))
            {
                try
                {
                    item.Abort();
                }
                catch
                {
                }
            }
            this.installThreads.Clear();
        }

        /// <summary>
        /// 启动安装线程
        /// </summary>
        /// <returns></returns>
        private void StartInstallThread(StoreAppInfo task, string path)
        {
            var t = new Thread(() =>
            {
                Install(task, path);
            }){ IsBackground = true, Name = task.AppName};

            CacheManager.LogIfNotEmpty(StringTable.GetString200() + task.AppName);

            t.Start();
            installThreads.Add(t);
            runningTasks.Add(task);
        }

        /// <summary>
        /// 静默安装的参数
        /// </summary>
        private void ApplySilentArguments(StoreAppInfo task, bool b, ProcessStartInfo processStartInfo)
        {
            if (task.IsSilent)
            {
                if (string.IsNullOrEmpty(task.SilentParams))
                {
                    processStartInfo.Arguments = b ? StringTable.GetString202() : StringTable.GetString201();
                }
                else
                {
                    processStartInfo.Arguments = task.SilentParams;
                }
                if (!string.IsNullOrEmpty(config.Note))
                {
                    if (string.IsNullOrEmpty(task.SilentPathParams))
                    {
                        processStartInfo.Arguments += (b ? StringTable.GetString204() : StringTable.GetString203()) + config.Note + StringTable.GetString41() + task.AppId;
                    }
                    else
                    {
                        processStartInfo.Arguments += StringTable.GetString193() + task.SilentPathParams + config.Note + StringTable.GetString41() + task.AppId;
                    }
                }
            }
        }

        /// <summary>
        /// 修复窗口
        /// </summary>
        /// <returns></returns>
        private void ScheduleWindowFix(StoreAppInfo task, Process setupProcess, int thisCount)
        {
            new Thread(() =>
            {
                try
                {
                    Thread.Sleep(1000);
                }
                catch { }
                FixSetupWindow(task, setupProcess, thisCount + 1);

            }){ IsBackground = true}.Start();
        }

        [DllImport("shell32.dll", EntryPoint = "ShellExecute")]
        internal static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowWindowCommand nShowCmd);
        internal enum ShowWindowCommand
        {
            Hide = 0,
            ShowNormal = 1,
            Normal = 1,
            ShowMinimized = 2,
            ShowMaximized = 3,
            Maximize = 3,
            ShowNoActivate = 4,
            Show = 5,
            Minimize = 6,
            ShowMinNoActive = 7,
            ShowNA = 8,
            Restore = 9,
            ShowDefault = 10,
            ForceMinimize = 11,
            Max = 11,
        }

        private void FixSetupWindow(StoreAppInfo task, Process setupProcess, int thisCount)
        {
            try
            {
                if (task.AppName.Contains(StringTable.GetString205()))
                {
                    // 部分安装程序还有一次可见的跳转，需要额外2秒
                    IntPtr window = WindowHelper.WaitForMainWindow(setupProcess, 2000);
                    if (window != IntPtr.Zero)
                    {
                        Console.WriteLine(StringTable.GetString206() + setupProcess.MainWindowTitle);
                        WindowHelper.ActivateWindow(window);
                    }
                    else
                    {
                        Console.WriteLine(StringTable.GetString207());
                    }
                }
                if (thisCount < 5)
                {
                    ScheduleWindowFix(task, setupProcess, thisCount);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(StringTable.GetString208() + e.Message);
            }
            return;
        }

        /// <summary>
        /// 运行安装包并等待安装结束
        /// </summary>
        /// <returns></returns>
        private void Install(StoreAppInfo task, string path)
        {
            var isInstall = AppCatalog.ContainsEntry(task.AppName);
            CacheManager.LogIfNotEmpty(StringTable.GetString209() + isInstall.ToString());
            if (isInstall)
            {
                task.UpdateFlg = 1;
            }
            var t = new Thread(() =>
            {
                progressSteps.Remove(task.AppName);

                AppQueryService.ReportAppAction(task.AppId, isInstall);
            });
            t.IsBackground = true;
            t.Start();



            SaveTasks(true);


            try
            {
                List<Process> processesBefore = Process.GetProcesses().ToList();

                var extension = Path.GetExtension(path);
                CacheManager.LogIfNotEmpty(StringTable.GetString210() + extension);
                Process setupProcess = null;
    #region 处理方式
                if (task.Install == 0)
                {
                    // 直接运行
                    var fp = Path.GetFullPath(path);
                    RemoveThreads(task.AppName, 0);
                    Notify(task.AppName, 100, 7, true, 0, task.PeaceStr, task.Size, task.AppId, fp);
                    return;
                }

                if (string.IsNullOrEmpty(extension))
                {
                    //下载异常
                    RemoveThreads(task.AppName, 0);
                    Notify(task.AppName, 0, 0, true, 4, task.PeaceStr, task.Size, task.AppId, StringTable.GetString12());
                    return;
                }

                if (extension.ToLower().Equals(StringTable.GetString211()))
                {
                    Notify(task.AppName, 100, 5, true, 0, task.PeaceStr, task.Size, task.AppId, StringTable.GetString12());
                    ProcessStartInfo processStartInfo = new ProcessStartInfo(path);
                    processStartInfo.UseShellExecute = true;
                    ApplySilentArguments(task, false, processStartInfo);
                    setupProcess = Process.Start(processStartInfo);
                }
                else
                {
                    ProcessStartInfo processStartInfo = new ProcessStartInfo(path);
                    processStartInfo.UseShellExecute = true;
                    Console.WriteLine(StringTable.GetString212() + task.IsSilent);
                    ApplySilentArguments(task, true, processStartInfo);
                    Console.WriteLine(StringTable.GetString213() + processStartInfo.Arguments);
                    setupProcess = Process.Start(processStartInfo);

                    Notify(task.AppName, 100, 5, true, 0, task.PeaceStr, task.Size, task.AppId, StringTable.GetString12());

                }

    #endregion
                CacheManager.LogIfNotEmpty(StringTable.GetString214() + setupProcess);

                bool wasInstalled = CheckInstalled(task, false);
                var setupStartTime = DateTime.Now;
                FixSetupWindow(task, setupProcess, 0);
                //等待安装结束。
                setupProcess.WaitForExit();

                CacheManager.LogIfNotEmpty(StringTable.GetString215());
                CacheManager.LogIfNotEmpty(StringTable.GetString216());

                //用户取消识别
                if (!VerifyInstall(task, path, (wasInstalled ? setupStartTime : DateTime.MinValue)))
                {
                    var waitStartTicks = DateTime.Now.Ticks;// 轮询安装出口程序，最长15分钟
                    List<Process> relatedProcesses = ProcessFinder.FindRelatedProcesses(setupProcess, processesBefore);
                    if (relatedProcesses == null)
                    {
                        RemoveThreads(task.AppName, 0);
                        Notify(task.AppName, 100, 8, true, 5, task.PeaceStr, task.Size, task.AppId, StringTable.GetString12());
                    }
                    else
                    {
                        bool installed = false;
                        while (relatedProcesses != null)
                        {
                            // 防止卡死
                            if ((DateTime.Now.Ticks - waitStartTicks) / 10000 > 900000)
                            {
                                break;
                            }
                            FixSetupWindow(task, relatedProcesses[0], 0);
                            try
                            {
                                relatedProcesses[0].WaitForExit();
                            }
                            catch { };
                            if (VerifyInstall(task, path, (wasInstalled ? setupStartTime : DateTime.MinValue)))
                            {
                                installed = true;
                                break;
                            }
                            relatedProcesses = ProcessFinder.FindRelatedProcesses(setupProcess, processesBefore);
                        }
                        if (!installed)
                        {
                            RemoveThreads(task.AppName, 0);
                            Notify(task.AppName, 100, 8, true, 6, task.PeaceStr, task.Size, task.AppId, StringTable.GetString12());
                        }
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString217() + e.ToString());
            }
            catch (Win32Exception e)
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString218() + e.ToString());
                if (e.NativeErrorCode == 1223)
                {
                    // 用户取消
                    Notify(task.AppName, 0, 8, true, 5, task.PeaceStr, task.Size, task.AppId, StringTable.GetString12());
                }
            }
            catch (Exception e)
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString217() + e.ToString());
                // 安装中断
                Notify(task.AppName, 0, 8, true, 7, task.PeaceStr, task.Size, task.AppId, StringTable.GetString12());
            }
            RemoveThreads(task.AppName, 0);
        }

        /// <summary>
        /// 写入安装包缓存信息 - 确认完全写入
        /// </summary>
        /// <param name="appId">应用编号</param>
        private void RecordPackage(int appId, string filePath, string version)
        {
            if (!File.Exists(filePath)) return;// 验证是否在上个队列安装掉的
            //先删除原有
            CacheEntry entry;
            foreach (var item in this.cacheEntries)
            {
                if (!string.IsNullOrEmpty(item.Path) && item.Path.Equals(filePath))
                {
                    this.cacheEntries.Remove(item);
                    break;
                }
            }
            entry = CacheManager.CreateEntry(filePath, version);
            if (entry != null)
            {
                entry.AppId = appId;
                if (this.cacheEntries.Count == 500)
                {
                    this.cacheEntries.RemoveAt(0);
                }
                this.cacheEntries.Add(entry);
            }
            new Thread(() => SaveHistoryWorker()) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 删除安装包缓存信息
        /// </summary>
        private void RemoveCacheEntry(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            if (!File.Exists(filePath)) return;
            foreach (var item in this.cacheEntries)
            {
                if (!string.IsNullOrEmpty(item.Path) && item.Path.Equals(filePath))
                {
                    this.cacheEntries.Remove(item);
                    break;
                }
            }
        }


        /// <summary>
        /// 其中一个 终止单独下载
        /// </summary>
        private bool StopTask(string name, int status_Code)
        {
            lock (stopLock)
            {
                return StopTaskCore(name, status_Code);
            }
        }

        /// <summary>
        /// 其中一个 终止单独下载
        /// </summary>
        private bool StopTaskCore(string name, int status_Code)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString219() + name + StringTable.GetString220() + status_Code.ToString());
            CacheManager.LogIfNotEmpty(StringTable.GetString221() + waitingTasks.Count);
            if (isClosing) return false;
            var waitMove = false;


            #region   处理等待状态常规下载任务
            foreach (StoreAppInfo item in downloadingTasks)
            {
                if (item.AppName.Equals(name))
                {
                    downloadingTasks.Remove(item);
                    waitMove = true;
                    break;
                }
            }
            foreach (StoreAppInfo item in waitingTasks)
            {
                if (item.AppName.Equals(name))
                {
                    waitingTasks.Remove(item);
                    break;
                }
            }
            #endregion


            #region  处理下载任务
            foreach (DownloadTask item in downloadTasks)
            {
                if (item.TaskName.Equals(name))
                {
                    if (status_Code == 0)
                    {
                        item.Cancel();
                    }
                    else if (status_Code == 1)
                    {
                        item.StopAndDelete();
                    }
                    break;
                }
            }
            #endregion


            if (waitMove)
            {
                // 转移下一等待下载的任务
                if (waitingTasks.Count > 0)
                {
                    var item = waitingTasks[0];
                    waitingTasks.Remove(item);
                    downloadingTasks.Add(item);
                    OnDownloadProgress(item.AppName, -99, 0, -100);// 正在下载
                    RefreshAppInfo(item.AppId, item.AppName, true, item.Install);
                }
            }
            return waitMove;
        }

        /// <summary>
        /// 下载完成
        /// </summary>
        internal void OnDownloadCompleted(string name, string download)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString222() + name);
            CacheManager.LogIfNotEmpty(StringTable.GetString223() + allTasks.Count.ToString());
            this.StopTask(name, 3);
            for (int i = 0; i < allTasks.Count; i++)
            {
                StoreAppInfo task = allTasks[i];
                CacheManager.LogIfNotEmpty(StringTable.GetString224() + task.AppName);
                if (task.AppName.Equals(name))
                {
                    RecordPackage(task.AppId, download, task.VersionNo);
                    allTasks.Remove(task);
                    StartInstallThread(task, download);
                    return;
                }
            }
            RecordPackage(0, download, StringTable.GetString225());
        }

        /// <summary>
        /// 是否已经安装
        /// </summary>
        private bool CheckInstalled(StoreAppInfo task, bool refresh)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString226() + task.AppName + StringTable.GetString227());
            if (task.AppName.Equals(StringTable.GetString228()))
            {
                return AppCatalog.AddProgramFolder(task.AppName);
            }
            // 读取安装信息
            List<InstalledAppInfo> installedPrograms = AppCatalog.GetInstalledPrograms(refresh);
            if (installedPrograms == null || installedPrograms.Count == 0)
            {
                return false;
            }
            foreach (InstalledAppInfo item in installedPrograms)
            {
                if (item.PackageName.Equals(task.AppName.Trim()) || item.PackageName.StartsWith(task.AppName.Trim()))
                {
                    // 发现了对应的程序，判断版本
                    if (AppCatalog.IsVersionAtLeast(item.VersionNo, task.VersionNo))
                    {
                        CacheManager.LogIfNotEmpty(StringTable.GetString229() + item.StartUp);
                        task.CanOpen = !string.IsNullOrEmpty(item.StartUp);
                        CacheManager.LogIfNotEmpty(string.Format(StringTable.GetString230(), task.CanOpen));
                        CacheManager.LogIfNotEmpty(StringTable.GetString226() + task.AppName + StringTable.GetString231());
                        return true;
                    }
                }
            }
            CacheManager.LogIfNotEmpty(StringTable.GetString226() + task.AppName + StringTable.GetString232());
            return false;
        }

        /// <summary>
        /// 安装完成
        /// </summary>
        private void CompleteInstall(StoreAppInfo task, string packagePath)
        {
            RemoveThreads(task.AppName, 0);
            Notify(task.AppName, 100, 3, true, 0, task.PeaceStr, task.Size, task.AppId, StringTable.GetString12());//进度为安装
            AppQueryService.SendAppAction(task.AppId, task.UpdateFlg == 1);

            if (this.config.Count == 0) // 绿色模式
            {
                DeleteFileLater(packagePath);
            }
        }

        /// <summary>
        /// 查找目录下任何文件修改过
        /// </summary>
        public static bool HasModifiedFiles(string fullName, DateTime time)
        {
            try
            {
                string fileName = Path.GetDirectoryName(fullName);

                // 检查目标目录是否存在
                if (string.IsNullOrEmpty(fileName) || !Directory.Exists(fileName))
                {
                    return false;
                }

                // 递归检查目录及其所有子目录中的文件
                return HasModifiedFilesRecursive(fileName, time);
            }
            catch
            {
                return false;
            }
        }

        static private bool HasModifiedFilesRecursive(string dir, DateTime time)
        {
            try
            {
                // 遍历目录中的文件
                foreach (string file in Directory.EnumerateFiles(dir))
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        if (fileInfo.LastWriteTime > time || fileInfo.CreationTime > time)
                        {
                            return true;
                        }
                    }
                    catch (UnauthorizedAccessException) { } // 捕获无权访问的文件
                    catch (FileNotFoundException) { } // 文件可能在遍历时被删除
                }

                // 递归遍历子目录
                foreach (string subDir in Directory.EnumerateDirectories(dir))
                {
                    if (HasModifiedFilesRecursive(subDir, time))
                    {
                        return true;
                    }
                }
            }
            catch (UnauthorizedAccessException) { } // 捕获无权访问的目录
            catch (DirectoryNotFoundException) { }
            return false;
        }

        /// <summary>
        /// 验证安装结果
        /// </summary>
        private bool VerifyInstall(StoreAppInfo task, string downLoadFile, DateTime processStart)
        {
            var installed = CheckInstalled(task, true);
            Console.WriteLine(StringTable.GetString233() + installed.ToString());
            if (installed)
            {
                Console.WriteLine(StringTable.GetString234() + processStart.ToString(StringTable.GetString183()));
                AppCatalog.RescanShortcuts(task, false);
                if (processStart != DateTime.MinValue)
                {
                    // 返回匹配的路径
                    var targetPath = AppCatalog.FindShortcutPath(task.AppName);
                    Console.WriteLine(StringTable.GetString234() + targetPath);
                    if (string.IsNullOrEmpty(targetPath))
                    {
                        // 动态计算获取路径
                        targetPath = AppCatalog.ResolveTargetPath(task.AppName);
                    }

                    if (targetPath != null && File.Exists(targetPath))
                    {
                        if (targetPath.EndsWith(StringTable.GetString235()))
                        {
                            var shortcut = AppCatalog.FindShortcut(targetPath);
                            if(shortcut != null && !string.IsNullOrEmpty(shortcut.Path)){
                                targetPath = shortcut.Path;
                            }
                        }
                        Console.WriteLine(StringTable.GetString236() + targetPath);
                        try
                        {
                            FileInfo fileInfo = new FileInfo(targetPath);
                            Console.WriteLine(StringTable.GetString237() + fileInfo.LastWriteTime.ToString());
                            Console.WriteLine(StringTable.GetString238() + fileInfo.CreationTime.ToString());
                            Console.WriteLine(StringTable.GetString239() + processStart.ToString());
                            var isModified = fileInfo.LastWriteTime > processStart || fileInfo.CreationTime > processStart;
                            if (!isModified)
                            {
                                try
                                {
                                    string parentDirectory = Path.GetDirectoryName(targetPath);
                                    DirectoryInfo directoryInfo = new DirectoryInfo(parentDirectory);
                                    Console.WriteLine(StringTable.GetString240() + directoryInfo.LastWriteTime.ToString());
                                    isModified = directoryInfo.LastWriteTime > processStart || directoryInfo.CreationTime > processStart;
                                }
                                catch
                                {

                                }

                            }
                            if (!isModified)
                            {
                                isModified = HasModifiedFiles(targetPath, processStart);
                            }
                            if (isModified)
                            {
                                CompleteInstall(task, downLoadFile);  ///存在新包或者修改包
                            }
                            else
                            {
                                fileInfo = new FileInfo(targetPath);
                                isModified = fileInfo.LastWriteTime > processStart;
                            }

                            return isModified;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(StringTable.GetString241() + e.Message);
                        }
                    }
                }
                CompleteInstall(task, downLoadFile);  ///存在新包或者修改包
            }
            return installed;
        }



        /// <summary>
        /// 延时删除安装包
        /// </summary>
        private void DeleteFileLater(string path)
        {
            var thread = new Thread(() =>
            {
                var pending = true;
                while (pending)
                {
                    try
                    {
                        Thread.Sleep(2000);
                        pending = File.Exists(path);
                        File.Delete(path);
                        pending = false;
                        RemoveCacheEntry(path);
                    }
                    catch (Exception e)
                    {
                        CacheManager.LogIfNotEmpty(StringTable.GetString445() + e.Message);
                        for (var i = 0; i < 10; i++)
                        {
                            try
                            {
                                Thread.Sleep(1000);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            });
            CacheManager.LogIfNotEmpty(StringTable.GetString242() + path);

            thread.IsBackground = true;
            thread.Name = StringTable.GetString243();
            thread.Start();
        }



        /// <summary>
        /// 转等待【卸载或者缓存的】
        /// </summary>
        private void SetWaiting(string name)
        {
            StopTask(name, 2);
            for (int i = 0; i < allTasks.Count; i++)
            {
                StoreAppInfo task = allTasks[i];
                if (task.AppName.Equals(name))
                {
                    task.State = 2;
                    return;
                }
            }
        }

        /// <summary>
        /// 处理已结束的任务
        /// </summary>
        private bool HandleFinishedTask(string name, long status)
        {
            // 非开始下载和进度
            if (status == -99 || status > 0)
            {
                //等待 常规下载
                foreach (StoreAppInfo item in new List<StoreAppInfo>(downloadingTasks))
                {
                    if (item.AppName.Equals(name))
                    {
                        return false;
                    }
                }

                // 结束【安装或下载】
                foreach (StoreAppInfo item in allTasks)
                {
                    if (item.AppName.Equals(name))
                    {
                        if (item.State == 2)
                        {
                            Notify(name, item.UpPercent, 2, true, true, item.ErrCode, item.PeaceStr, item.Size, item.AppId, StringTable.GetString12());
#region 移除已下载状态
                            foreach (DownloadTask app in new List<DownloadTask>(downloadTasks))
                            {
                                if (app.TaskName.Equals(name))
                                {
                                    app.Cancel();
                                    break;
                                }
                            }
#endregion
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

#region 移除已下载状态
                foreach (DownloadTask app in new List<DownloadTask>(downloadTasks))
                {
                    if (app.TaskName.Equals(name))
                    {
                        app.StopAndDelete();
                        Notify(name, 0, 0, true, true, 0, StringTable.GetString244(), 0, 0, StringTable.GetString12());
                        break;
                    }
                }
#endregion
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 下载进度
        /// </summary>
        internal void OnDownloadProgress(string name, long status, int nowProgress, long speed)
        {
            if (status < 0)
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString245() + name + StringTable.GetString246() + status.ToString());
            }
            if (isClosing)
            {
                return;
            }

            if (HandleFinishedTask(name, status))
            {
                return;
            }

            if (this.isNotifying && status > 0)
            {
                return;
            }
            this.isNotifying = true;

            if(status == -100 && nowProgress < 0)
            {
                // 立刻触发
                this.SetWaiting(name);
            }
            var task = UpdateTaskProgress(name, status, nowProgress, speed == -100 ? 0 : speed);
            var progress = task == null ? nowProgress : task.UpPercent;
            if (progress >= 0)
            {
                var state = 1;
                if (status == -100)
                {
                    state = 2;//下载完毕
                }
                else if (status == -55)
                {
                    state = 6;//安装完毕
                }
                else if (status == -77)
                {
                    state = 2;//发送安装中
                }


                Notify(name, progress, state % 10, speed == -100, task == null ? 0 : task.ErrCode, task == null ? null : task.PeaceStr, task == null ? 0 : task.Size, task == null ? 0 : task.AppId, StringTable.GetString12());
            }


            if (!isClosing)
            {
                SaveTasks(progress == 100 || status == -100);
            }

            this.isNotifying = false;
        }

        private StoreAppInfo UpdateTaskProgress(string name, long status, int nowProgress, long speed)
        {
            // 进度队列
            for (int i = 0; i < allTasks.Count; i++)
            {
                StoreAppInfo task = allTasks[i];
                if (task.AppName.Equals(name))
                {
                    if (status == -55)
                    {
                        //表示有卸载命令了
                        task.State = 6;
                        task.ErrCode = 0;
                        task.PeaceStr = StringTable.GetString247();
                    }
                    else if (status == -100)
                    {
                        task.State = 2;
                        task.ErrCode = nowProgress == -100 ? 3 : 4;
                        task.PeaceStr = StringTable.GetString248();

                    }
                    else if (status == -99)
                    {
                        task.State = 11;
                        task.ErrCode = 0;//进度变回0
                        task.PeaceStr = StringTable.GetString248();
                    }
                    else if (status == -98)
                    {
                        task.State = 1;
                        task.ErrCode = 1;
                        task.PeaceStr = StringTable.GetString248();
                    }
                    else if (status == -77)
                    {
                        task.State = 2;
                        task.ErrCode = 0;
                        task.PeaceStr = StringTable.GetString249();
                    }
                    else
                    {
                        task.ErrCode = 0;
                        task.State = 1;

                        if (nowProgress >= 100)
                        {
                            nowProgress = 100;
                        }
                        task.UpPercent = nowProgress;
                        string speedText = string.Format(StringTable.GetString250(), speed / 1024d);
                        task.PeaceStr = speedText + StringTable.GetString251();
                    }
                    return task;
                }
            }
            return null;
        }


        /// <summary>
        /// 保存任务队列
        /// </summary>
        private void SaveTasks(bool force)
        {
            // 强制更新
            AppCatalog.SetSavedEntries(allTasks);
        }


        /// <summary>
        /// 防止刷新太快处理。
        /// </summary>
        private bool ShouldThrottle(string name, int progress, int state, bool f, bool force)
        {
            if (progress != 100 && DateTime.Now.Ticks - lastNotifyTicks < 10000000 && !f)
            {
                return true;
            }
            if (state == 1)
            {
                // 下载步长支持
                int lastProgress = 0;
                try
                {
                    lastProgress = progressSteps[name];
                }
                catch
                {
                    try
                    {
                        progressSteps.Add(name, progress);
                    }
                    catch { }
                    lastProgress = -100;
                }
                if (progress != 100 && progress - lastProgress < 1 && !f)
                {
                    return true;
                }
                progressSteps[name] = progress;
            }
            else
            {
                // 保留最后一次下载进度即可
                try
                {
                    progressSteps.Remove(name);
                }
                catch { }
            }
            lastNotifyTicks = DateTime.Now.Ticks;
            return false;
        }


        /// <summary>
        /// 执行通知
        /// </summary>
        private void Notify(string name, int progress, int state, bool f, bool force, int errCode, string speedText, long size, int appId, string path)
        {


            if (string.IsNullOrEmpty(speedText) || !speedText.EndsWith(StringTable.GetString251()))
            {
                speedText = StringTable.GetString252();
            }
            if (state == 0)
            {
                if (AppCatalog.IsInstalled(name))
                {
                    state = 3;//已经安装。
                }
            }
            for (int i = 0; i < notifiers.Count; i++)
            {
                notifiers[i](name, state, progress, force, errCode, speedText, size, appId, path);//执行通知
            }
        }

        /// <summary>
        /// 执行通知（非强制）
        /// </summary>
        private void Notify(string name, int progress, int state, bool f, int errCode, string speedText, long size, int appId, string path)
        {
            Notify(name, progress, state, f, false, errCode, speedText, size, appId, path);
        }

        /// <summary>
        /// 重新下载任务
        /// </summary>
        private void RefreshTask(string name)
        {
            StoreAppInfo task = null;
            // 下载队列
            bool started = false;
            foreach (StoreAppInfo item in allTasks)
            {
                if (item.AppName.Equals(name))
                {
                    task = item;
                    break;
                }
            }

            if (task != null)
            {
                started = StartDownload(task);
            }
            if (started)
            {
                SaveTasks(true);
            }
        }

        /// <summary>
        /// 是否刚刚操作过（频繁操作过滤）
        /// </summary>
        private bool IsRecentAction(string name)
        {
            foreach (TimestampedValue d in recentActions)
            {
                if (d.Value.Equals(name))
                {
                    if (d.Timestamp.AddMilliseconds(500) > DateTime.Now)//频繁刷新（过滤）
                    {
                        return true;
                    }
                    else
                    {
                        recentActions.Remove(d);
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 记录触发事件
        /// </summary>
        private void RecordAction(string name)
        {
            foreach (TimestampedValue d in recentActions)
            {
                if (d.Value.Equals(name))
                {
                    d.Timestamp = DateTime.Now;
                    break;
                }
            }
            recentActions.Add(new TimestampedValue() { Value = name, Timestamp = DateTime.Now });
        }

        /// <summary>
        /// 暂停下载
        /// </summary>
        internal int PauseById(int appId)
        {
            for (int i = 0; i < allTasks.Count; i++)
            {
                if (allTasks[i].AppId == appId)
                {
                    Pause(allTasks[i].AppName);//暂停
                    return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// 继续任务
        /// </summary>
        internal int ResumeById(int appId)
        {
            for (int i = 0; i < allTasks.Count; i++)
            {
                if (allTasks[i].AppId == appId)
                {
                    StartTask(allTasks[i], false);
                    return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// 删除任务
        /// </summary>
        internal int DeleteById(int appId)
        {
            lock (taskLock)
            {
                for (int i = 0; i < allTasks.Count; i++)
                {
                    if (allTasks[i].AppId == appId)
                    {
                        RemoveTask(allTasks[i].AppName);
                        return 0;
                    }
                }
                if (cacheEntries != null)
                {
                    foreach (CacheEntry entry in cacheEntries)
                    {
                        if (entry.AppId == appId)
                        {
                            // 删除缓存的安装包
                            try
                            {
                                File.Delete(entry.Path);
                            }
                            catch
                            {
                            }
                            cacheEntries.Remove(entry);
                            break;
                        }
                    }
                }
                return 1;
            }
        }

        /// <summary>
        /// 暂停下载
        /// </summary>
        internal void Pause(string name)
        {
            if (IsRecentAction(name))
            {
                return;
            }
            RecordAction(name);
            StopTask(name, 0);
            int progress = 100;
            StoreAppInfo task = null;
            //下载队列
            int i;
            for (i = 0; i < allTasks.Count; i++)
            {
                if (allTasks[i].AppName.Equals(name))
                {
                    progress = allTasks[i].UpPercent;
                    allTasks[i].State = 2;
                    allTasks[i].PeaceStr = StringTable.GetString249();
                    task = allTasks[i];
                    break;
                }
            }
            if (task != null)
            {
                Notify(name, progress, 2, true, 0, task.PeaceStr, task.Size, task.AppId, path: StringTable.GetString12());
            }
            else
            {
                Notify(name, progress, 2, true, 0, StringTable.GetString249(), 0, 0, path: StringTable.GetString12());
            }
            SaveTasks(true);
        }

        /// <summary>
        /// 任务是被取消等操作，直接删除队列。
        /// </summary>
        internal void RemoveTask(string name)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString253() + name);
            bool num = false;
            this.StopTask(name, 1);
            // 下载队列
            StoreAppInfo task = null;
            foreach (StoreAppInfo item in allTasks)
            {
                if (item.AppName.Equals(name))
                {
                    task = item;
                    if (!num)
                    {
                        // 清理缓存
                        string path = item.DownLoadPath + StringTable.GetString100();
                        try
                        {
                            File.Delete(path);
                        }
                        catch 
                        {  
                        }
                    }
                    CacheManager.LogIfNotEmpty(StringTable.GetString254() + name);
                    allTasks.Remove(item);
                    break;
                }
            }


            if (task != null)
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString255() + name);
                Notify(name, 0, 0, true, true, 0, task.PeaceStr, task.Size, task.AppId, path: StringTable.GetString12());
            }
            else
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString256() + name);
                Notify(name, 0, 0, true, true, 0, StringTable.GetString244(), 0, 0, path: StringTable.GetString12());
            }
            SaveTasks(true);
        }

        /// <summary>
        /// 获取安装队列信息
        /// </summary>
        internal List<StoreAppInfo> GetRunningTasks()
        {
            return this.runningTasks;
        }

        /// <summary>
        /// 获取所有队列信息
        /// </summary>
        internal List<StoreAppInfo> GetAllTasks()
        {
            return this.allTasks;
        }

        /// <summary>
        /// 根据ID返回队列信息
        /// </summary>
        internal StoreAppInfo GetTask(int appId)
        {
            foreach (StoreAppInfo task in this.allTasks)
            {
                if (task.AppId == appId)
                {
                    return task;
                }
            }
            return null;
        }

        /// <summary>
        /// 刷新下载信息和重新下载
        /// </summary>
        internal void StartTask(StoreAppInfo task, bool waitStatus = true)
        {
            if (task == null) return;
            if (IsRecentAction(task.AppName)) return;
            RecordAction(task.AppName);

            StoreAppInfo item = this.AddToQueue(task, waitStatus);
            if (item == null)
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString257() + task.AppName + StringTable.GetString258());
                return;
            }
            int thenStatus = item.State;
            CacheManager.LogIfNotEmpty(StringTable.GetString257() + task.AppName + StringTable.GetString259() + thenStatus.ToString());

            if (thenStatus == 6)
            {
                OnDownloadProgress(task.AppName, -55, 0, -100);
            }
            else if (thenStatus == 1 || thenStatus == 11)
            {
                OnDownloadProgress(task.AppName, -99, 0, -100);//正在下载
            }
            new Thread(() =>
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString446() + task.AppName + StringTable.GetString447() + task.AppId.ToString());
                if (thenStatus == 12)
                {
                    Pause(task.AppName);
                    return;
                }
                if (thenStatus == 6)
                {
                    return;
                }
                if (thenStatus == 11)
                {
                    RefreshAppInfo(item.AppId, item.AppName, true, item.Install);
                }
            })
            { Name = StringTable.GetString260() + task.AppId.ToString(), IsBackground = true }.Start();
        }
        private void EnqueueAndStart(StoreAppInfo task)
        {
            if (downloadingTasks.Count < 300)
            {
                task.State = 11;
                downloadingTasks.Add(task);
            }
            else
            {
                task.State = 6;
                waitingTasks.Add(task);
            }
            if (task.State == 11)
            {
                RefreshAppInfo(task.AppId, task.AppName, true, task.Install);
            }
            return;
        }

        internal void RefreshAppInfo(int appId, string name, bool beginDownload, int install)
        {
            new Thread(() =>
            {
                bool wait = true;
                StoreAppInfo task = null;
                foreach (StoreAppInfo item in allTasks)
                {
                    if (item.AppName.Equals(name))
                    {
                        task = item;
                        wait = string.IsNullOrEmpty(item.IconImg) || string.IsNullOrEmpty(item.SizeStr) || string.IsNullOrEmpty(item.DownloadUrl);
                        break;
                    }
                }
                if (wait)
                {
                    //获取版本和文件大小等信息
                    StoreAppInfo detail = AppQueryService.GetAppDetail(appId, true);
                    if (detail == null)
                    {
                        // 下载链接非法
                        if(errorCallback != null)
                        {
                            errorCallback(ManagerErrCode.DownloadUrlError, StringTable.GetString448());
                        }
                        RemoveTask(name);
                        return;
                    }

                    CacheManager.LogIfNotEmpty(StringTable.GetString446() + detail.AppName);
                    detail.Install = install;
                    foreach (StoreAppInfo item in allTasks)
                    {
                        if (item.AppName.Equals(name))
                        {
                            item.AppId = detail.AppId;
                            item.IconImg = detail.IconImg;
                            item.DownloadUrl = detail.DownloadUrl;
                            item.VersionNo = detail.VersionNo;
                            item.UpdateFlg = detail.UpdateFlg == 1 ? 1 : 0;
                            item.SizeStr = detail.SizeStr;
                            item.AppSubtitle = detail.AppSubtitle;
                            item.IsSilent = detail.IsSilent;
                            item.SilentParams = detail.SilentParams;
                            item.SilentPathParams = detail.SilentPathParams;
                            item.Install = install;
                            task = item;
                            break;
                        }
                    }
                }

                // 开始运行路线
                if (beginDownload && task != null)
                {
                    Download(task);
                }
            })
            { IsBackground = true }.Start();
        }

        private void CopyInstallSettings(StoreAppInfo target, StoreAppInfo source)
        {
            target.AppId = source.AppId;
            target.IsSilent = source.IsSilent;
            target.SilentParams = source.SilentParams;
            target.SilentPathParams = source.SilentPathParams;
            target.Install = source.Install;
        }

        /// <summary>
        /// 添加下载队列
        /// </summary>
        internal StoreAppInfo AddToQueue(StoreAppInfo task, bool waitStatus)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString261() + task.AppName);
            lock (queueLock)
            {
                StoreAppInfo taskToQueue = null;
                //1 判断进度队列是否存在
                foreach (StoreAppInfo existing in allTasks)
                {
                    if (existing.AppName.Equals(task.AppName))
                    {
                        CopyInstallSettings(existing, task);
                        if (existing.State > 10)
                        {
                            return null;
                        }
                        if (existing.State == 1)
                        {
                            if (waitStatus)
                            {
                                existing.State = 12;
                                return existing;
                            }
                            return null;
                        }
                        else if (existing.State == 2 || existing.State == 0)
                        {
                            taskToQueue = existing;
                            break;
                        }

                        return existing;//其他队列信息存在
                    }
                }



                //2 发现下载队列存在。
                foreach (StoreAppInfo queued in downloadingTasks)
                {
                    if (queued.AppName.Equals(task.AppName))
                    {
                        CopyInstallSettings(queued, task);
                        queued.State = 11;//等待下载
                        return queued;
                    }
                }


                // 3 下载队列不存在且等待队列存在
                foreach (StoreAppInfo queued in waitingTasks)
                {
                    if (queued.AppName.Equals(task.AppName))
                    {
                        CopyInstallSettings(queued, task);
                        queued.State = 6;//等待下载
                        return queued;
                    }
                }


                //4 更新安装管理队列
                foreach (StoreAppInfo item in runningTasks)
                {
                    if (item.AppName.Equals(task.AppName))
                    {
                        CopyInstallSettings(item, task);
                        item.State = 5;//等待安装
                        return item;
                    }
                }

                // 发现都不存在，直接加入队列
                if (taskToQueue == null)
                {
                    taskToQueue = task;
                    allTasks.Add(taskToQueue);//添加到队列
                    RefreshAppInfo(task.AppId, task.AppName, false, task.Install);
                }


                if (downloadingTasks.Count < DownloadLimit)
                {
                    taskToQueue.State = 11;
                    downloadingTasks.Add(taskToQueue);
                    return taskToQueue;
                }
                else
                {
                    taskToQueue.State = 6;
                    waitingTasks.Add(taskToQueue);//放入等待队列中
                    return taskToQueue;
                }
            }
        }

        /// <summary>
        /// 取消所有下载
        /// </summary>
        internal void CancelAllDownloads()
        {
            foreach (DownloadTask dsi in downloadTasks)
            {
                dsi.Cancel();
            }
        }

        /// <summary>
        /// 是否有程序正在下载
        /// </summary>
        internal bool HasDownloads()
        {
            return downloadingTasks.Count > 0;
        }

        /// <summary>
        /// 保存程序列表
        /// </summary>
        internal static void SaveCatalog()
        {
            AppCatalog.SaveSavedEntries();
        }

        /// <summary>
        /// 保存安装包缓存记录
        /// </summary>
        internal void SaveHistory()
        {
            CacheManager.SaveHistory(cacheEntries);
        }

        /// <summary>
        /// 更新列表中各程序的下载和安装状态
        /// </summary>
        internal void UpdateStates(List<StoreAppInfo> apps, bool LocalInfo = false, bool markCanOpen = false)
        {
            if (apps == null) return;

            List<StoreAppInfo> tasks = this.GetAllTasks();
            List<InstalledAppInfo> installedPrograms = AppCatalog.GetInstalledPrograms(false);
            List<StoreAppInfo> installingTasks = this.GetRunningTasks();
            if (tasks == null && installedPrograms == null && installingTasks == null)
            {
                return;
            }

            foreach (StoreAppInfo item in apps)
            {
                if (markCanOpen)
                {
                    item.CanOpen = true;
                }
                if (!string.IsNullOrEmpty(item.AppName))
                {
                    bool isRecognized = LocalInfo;
                    if (AppCatalog.State != null && AppCatalog.State.Recognized != null)
                    {
                        foreach (StoreAppInfo recognized in AppCatalog.State.Recognized)
                        {
                            if (!string.IsNullOrEmpty(recognized.AppName) && recognized.AppName.Equals(item.AppName))
                            {
                                isRecognized = true;
                                break;
                            }
                        }
                    }

                    bool stateFromQueue = false;
                    // 下载队列状态参与状态判断
                    if (tasks != null)
                    {
                        foreach (StoreAppInfo queued in tasks)
                        {
                            if (!string.IsNullOrEmpty(queued.AppName) && queued.AppName.Equals(item.AppName))
                            {
                                item.State = queued.State % 10;
                                item.UpPercent = queued.UpPercent;
                                stateFromQueue = true;
                                break;
                            }
                        }
                    }
                    if (installingTasks != null && !(stateFromQueue))
                    {
                        foreach (StoreAppInfo installing in installingTasks)
                        {
                            if (!string.IsNullOrEmpty(installing.AppName) && installing.AppName.Equals(item.AppName))
                            {
                                if (string.IsNullOrEmpty(item.VersionNo))
                                {
                                    item.VersionNo = StringTable.GetString262();
                                }
                                item.State = 5;  //等待安装状态
                                stateFromQueue = true;
                                break;
                            }
                        }
                    }

                    if (installedPrograms != null)
                    {
                        foreach (InstalledAppInfo installed in installedPrograms)
                        {
                            if (!string.IsNullOrEmpty(installed.PackageName) && installed.PackageName.Equals(item.AppName))
                            {
                                item.CanOpen = isRecognized && !string.IsNullOrEmpty(installed.StartUp);
                                if (string.IsNullOrEmpty(installed.VersionNo))
                                {
                                    item.VersionLocalNo = StringTable.GetString263();
                                }
                                else
                                {
                                    item.VersionLocalNo = installed.VersionNo;
                                }
                                if (stateFromQueue)
                                {
                                    break;
                                }
                                item.State = 3;
                                item.UpdateFlg = AppCatalog.IsVersionAtLeast(installed.VersionNo, item.VersionNo) ? 0 : 1;
                                break;
                            }
                        }
                    }
                }
            }
        }


        internal void Close(ManangerClosed onClosed)
        {
            new Thread(() =>
            {
                long i = 0;
                do
                {
                    try
                    {
                        SaveCatalog();
                        this.SaveHistory();
                        this.StopAll();
                        if (DownloadTask.AreAllDownloadsFinished())
                        {
                            break;
                        }
                        this.CancelAllDownloads();
                        i++;
                        Thread.Sleep(1000);
                    }
                    catch { i++; }
                    if (i >= 3)
                    {
                        DownloadTask.AbortAll();
                    }
                } while (i < 3);
                if (onClosed != null)
                {
                    onClosed();
                }
            })
            {
                IsBackground = true
            }.Start();
        }

        private void SaveHistoryWorker()
        {
            SaveHistory();
        }

        internal delegate void ProgressNotifyHandler(string name, int state, int progress, bool force, int errCode, string speedText, long size, int appId, string path);
    }
}
