/*
 * Exposes the app-management plugin through static methods that share one PlugCSharp instance held
 * in a static field. CreatePlug must run first: it builds the instance, publishes it as
 * PlugCSharp.Instance and registers the state-update callback. ClosePlug closes the instance and
 * clears the field. The query and action methods reach the instance through the null-conditional
 * operator, so with no instance they return 0, null or an empty list, or do nothing. Results come
 * back as StoreAppInfo and are converted to AppInfo before leaving this class.
 */
using ObdeLin.Model;
using App.Maintenance;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ObdeLin.Plugs
{
    public class Plug
    {
        private static PlugCSharp plugCSharp;

        #region PlugCSharp的基本方法
        /// <summary>
        /// 生成一个CSharp插件对象
        /// </summary>
        /// <param name="workPath"> 工作目录(应用中心缓存的文件，提前下载)</param>
        /// <param name="downPath"> 下载目录</param>
        /// <param name="device"> 设备标识(设备的唯一标识，如果传入具有相同设备标识的设置，会全部重置)</param> 
        /// <param name="verison"> 客户端的版本 如果传入的值与上一次不同则对本地存储进行重置</param>
        /// <param name="logPath"> 日志存放位置，要求为目录</param>
        /// <param name="startLog"> 是否开启日志</param>
        /// <param name="appStateUp"> 应用状态更新的回调地址</param>
        /// <param name="ready"> 初始化成功后的回调，回调首先执行</param>
        /// <param name="error"> 初始化失败后的回调，回调首先执行</param>
        /// <param name="upCallback"> 车载订阅应用管理的需要更新的应用的回调  cb（是否有需要更新的应用）</param>
        #region
        [ComVisible(true)]
        public static void CreatePlug(string workPath, string downPath, string device, string verison, string logPath, bool startLog, 
            Delegate.AppStroeUpdate appStateUp, Delegate.ManangerReady ready, Delegate.ManangerError error, Delegate.NeedUpdateAppList upCallback)
        {
            // Each call builds a new instance from the arguments and replaces the static
            // reference. The ready, error and update-list callbacks go to the constructor.
            plugCSharp = new PlugCSharp(workPath, downPath, device, verison, logPath, startLog, ready, error, upCallback);
            // Also stored in PlugCSharp.Instance, so code that reaches the plugin through that
            // property sees this same object.
            PlugCSharp.Instance = plugCSharp;
            // appStateUp is registered after construction through AddUpdateCallback, rather than
            // passed to the constructor like the other callbacks.
            plugCSharp?.AddUpdateCallback(appStateUp);
        }
        /// <summary>
        /// 关闭CSharp插件对象
        /// </summary>
        /// <param name="closed">关闭后管理的回调</param>
        [ComVisible(true)]
        public static void ClosePlug(Delegate.ManangerClosed closed)
        {
            // With no instance this does nothing and closed is not invoked. Afterwards the field
            // is null, so the forwarding methods fall back to their empty results until CreatePlug
            // runs again.
            plugCSharp?.CloseManager(closed);
            plugCSharp = null;
        }
        #endregion
        #endregion

        /// <summary>
        /// 转换方法
        /// </summary>
        #region
        internal static AppInfo ToAppInfo(StoreAppInfo appEntry)
        {
            // A null entry maps to null rather than throwing, so lists built by ToAppInfoList can
            // hold null elements.
            if(appEntry==null)
            {
                return null;
            }
            // VersionNo becomes versionServerNo and VersionLocalNo becomes versionLocalNo, so an
            // AppInfo holds both versions side by side. ChangeLog maps to log.
            AppInfo appInfo = new AppInfo
            {
                appId = appEntry.AppId,
                appName = appEntry.AppName,
                appImgs = appEntry.AppImgs,
                versionServerNo = appEntry.VersionNo,
                log = appEntry.ChangeLog,
                canInstallSilent = appEntry.IsSilent,
                instalLSilentParams = appEntry.SilentParams,
                canUninstSilent = appEntry.IsSilentUninstall,
                uninstSilentParams = appEntry.SilentUninstallParams,
                versionLocalNo = appEntry.VersionLocalNo,
                publishStr = appEntry.PublishStr,
                installDateStr = appEntry.InstallDateStr
            };
            return appInfo;

        }

        internal static List< AppInfo> ToAppInfoList(List<StoreAppInfo> appEntries)
        {
            List< AppInfo > appInfos = new List<AppInfo > ();            
            // A null source list, including the case where no plugin exists, yields an empty list,
            // so the list methods below return a list rather than null.
            if(appEntries==null)
            {
                return appInfos;
            }
            
            foreach (StoreAppInfo entry in appEntries)
            {
                // Entries map one-to-one in order. For example, three entries with a null in the
                // middle give three slots with null in the middle.
                appInfos.Add(ToAppInfo(entry));
            }

            return appInfos;
        }
        #endregion

        #region 对外方法
        /// <summary>
        /// 获取可更新应用列表的数量
        /// </summary>
        /// <returns>小于等于0表示没有获取到</returns>
        [ComVisible(true)]
        internal static int CountUpdatableApps()
        {
            // No instance, or a null result from LoadItems, gives 0. Otherwise the result is the
            // list length, so 3 returned items give 3.
            List<StoreAppInfo> apps = plugCSharp?.LoadItems(Resources.StringTable.GetString12(), true, false, true);

            if(apps==null)
            {
                return 0;
            }

            return apps.Count;
        }

        /// <summary>
        /// 获取可更新列表
        /// </summary>
        /// <returns> 参照<see cref="AppInfo"/></returns>
        [ComVisible(true)]
        internal static List< AppInfo> GetAppList()
        {
            // Uses the same string-table entry as CountUpdatableApps but passes false for all
            // three flags, so the two methods can see different lists.
            List<StoreAppInfo> apps = plugCSharp?.LoadItems(Resources.StringTable.GetString12(), false, false, false);
            return ToAppInfoList(apps); 
        }

        /// <summary>
        /// 检查是否有需要更新的应用
        /// </summary>
        /// <param name="refresh">是否刷新数据</param>
        /// <returns>0表示没有取到</returns>
        [ComVisible(true)]
        internal static int CountApps(bool refresh)
        {
            // refresh is passed straight to GetPendingItems, and the result follows the same
            // 0-when-null rule as CountUpdatableApps.
            List<StoreAppInfo> apps = plugCSharp?.GetPendingItems(refresh);

            if(apps==null)
            {
                return 0;
            }

            return apps.Count;
        }

        /// <summary>
        /// 获取已安装列表
        /// </summary>
        /// <returns> 参照<see cref="AppInfo"/></returns>
        [ComVisible(true)]
        internal static List<AppInfo> ListApps()
        {
           // Calls GetPendingItems without refresh, so it reads the same source that
           // CountApps(false) counts.
           return ToAppInfoList(plugCSharp?.GetPendingItems(false)); 
        }

        /// <summary>
        /// 根据key获取值
        /// </summary>
        /// <param name="key">key</param>
        [ComVisible(true)]
        internal static string GetAppState(string key)
        {
            // Returns null both when no plugin exists and whenever GetLocalValue returns null.
            return plugCSharp?.GetLocalValue(key);
        }

        /// <summary>
        /// 卸载应用
        /// </summary>
        /// <param name="appId">应用id，通过方法<see cref="ListApps()"/></param>
        /// <param name="appType">应用类型</param>
        /// <param name="appResult">结果回调</param>
        [ComVisible(true)]
        internal static void UninstallApp(string appId, int appType, Delegate.UninstallAppResult appResult)
        {            
            plugCSharp?.UninstallApp(appId, appType, appResult);
        }

        [ComVisible(true)]
        internal static void StartTask(int limit)
        {
            // limit is forwarded unchanged to SetConnectionLimit, with no range check here.
            plugCSharp?.SetConnectionLimit(limit);
        }

        [ComVisible(true)]
        internal static void UpdateApp(int appId,int type)
        {
            plugCSharp?.UpdateItemPriority(appId, type);
        }

        [ComVisible(true)]
        internal static void InstallApp(int appId)
        {
            plugCSharp?.PauseItem(appId);
        }

        [ComVisible(true)]
        internal static void StartApp(int appId)
        {
            plugCSharp?.ActivateItem(appId);
        }

        [ComVisible(true)]
        internal static void CancelApp(int appId)
        {
            plugCSharp?.CancelItemById(appId);
        }

        /// <summary>
        ///  获取app详细信息<see cref="GetAppList"/>
        /// </summary>
        /// <param name="appId">应用id</param>
        /// <returns>参照 <see cref="AppInfo"/></returns>

        [ComVisible(true)]
        internal static AppInfo GetAppInfo(string appId)
        {
            // The id is passed to FindItemByName. A missing plugin or item yields null through
            // ToAppInfo's null check.
            return ToAppInfo(plugCSharp?.FindItemByName(appId));
        }

        /// <summary>
        /// 联网搜索
        /// </summary>
        /// <param name="word">搜索词</param>
        /// <param name="page">页码</param>
        /// <returns>参照<see cref="AppInfo"/></returns>
        [ComVisible(true)]
        internal static List < AppInfo> GetAppsByType(string word, int page)
        {
            // The second argument to SearchItems is fixed at 1 and page goes third. A null result
            // becomes an empty list.
            return ToAppInfoList(plugCSharp?.SearchItems(word,1,page));
        }

        /// <summary>
        /// 获取应用详细信息
        /// </summary>
        /// <param name="position">参照服务器返回的index</param>
        /// <returns> 参照<see cref="AppInfo"/></returns>
        [ComVisible(true)]
        internal static AppInfo GetAppInfoById(int position)
        {
            // position goes to SelectItem unchanged, and a null item or a missing plugin yields
            // null.
            return ToAppInfo(plugCSharp?.SelectItem(position));
        }

        [ComVisible(true)]
        internal static void SetAutoUpdate(int appId, bool enable)
        {
        }

        #endregion
    }
}
