using System.Runtime.Serialization;

namespace ObdeLin.Model
{
    /// <summary>
    /// 应用信息（服务器返回的应用，也是下载队列中的任务）
    /// </summary>
    [DataContract]
    internal class StoreAppInfo
    {
        [DataMember(Name = "appId")] internal int AppId { get; set; }

        [DataMember(Name = "appName")] internal string AppName { get; set; }

        [DataMember(Name = "appSubtitle")] internal string AppSubtitle { get; set; }

        [DataMember(Name = "appImgs")] internal string AppImgs { get; set; }

        [DataMember(Name = "iconImg")] internal string IconImg { get; set; }

        [DataMember(Name = "imageLocalBase64")] internal string ImageLocalBase64 { get; set; }

        [DataMember(Name = "versionNo")] internal string VersionNo { get; set; }

        [DataMember(Name = "versionLocalNo")] internal string VersionLocalNo { get; set; }

        [DataMember(Name = "changeLog")] internal string ChangeLog { get; set; }

        [DataMember(Name = "publishStr")] internal string PublishStr { get; set; }

        [DataMember(Name = "installDateStr")] internal string InstallDateStr { get; set; }

        [DataMember(Name = "sizeStr")] internal string SizeStr { get; set; }

        [DataMember(Name = "size")] internal long Size { get; set; }

        [DataMember(Name = "realSize")] internal long RealSize { get; set; }

        [DataMember(Name = "downloadUrl")] internal string DownloadUrl { get; set; }

        [DataMember(Name = "downLoadPath")] internal string DownLoadPath { get; set; }

        [DataMember(Name = "startUp")] internal string StartUp { get; set; }

        [DataMember(Name = "isSilent")] internal bool IsSilent { get; set; }

        [DataMember(Name = "silentParams")] internal string SilentParams { get; set; }

        [DataMember(Name = "silentPathParams")] internal string SilentPathParams { get; set; }

        [DataMember(Name = "isSilentUninstall")] internal bool IsSilentUninstall { get; set; }

        [DataMember(Name = "silentUninstallParams")] internal string SilentUninstallParams { get; set; }

        /// <summary>0 下载后直接运行，1 下载后安装</summary>
        [DataMember(Name = "install")] internal int Install { get; set; }

        [DataMember(Name = "updateFlg")] internal int UpdateFlg { get; set; }

        [DataMember(Name = "canOpen")] internal bool CanOpen { get; set; }

        [DataMember(Name = "state")] internal int State { get; set; }

        [DataMember(Name = "upPercent")] internal int UpPercent { get; set; }

        [DataMember(Name = "errCode")] internal int ErrCode { get; set; }

        [DataMember(Name = "peaceStr")] internal string PeaceStr { get; set; }
    }
}
