using System.Runtime.InteropServices;

namespace ObdeLin.Plugs.Delegate
{
    /// <summary>应用状态更新（名称、状态、进度、错误码、速度、大小、应用id、路径）</summary>
    public delegate void AppStroeUpdate([MarshalAs(UnmanagedType.LPStr)] string name, int state, int progress, int errCode, [MarshalAs(UnmanagedType.LPStr)] string speed, long size, int appId, [MarshalAs(UnmanagedType.LPStr)] string path);

    public delegate void ManangerReady();

    public delegate void ManangerError(ManagerErrCode code, [MarshalAs(UnmanagedType.LPStr)] string message);

    public delegate void NeedUpdateAppList(int count);

    public delegate void ManangerClosed();

    public delegate void UninstallAppResult(bool success, [MarshalAs(UnmanagedType.LPStr)] string message, [MarshalAs(UnmanagedType.LPStr)] string appName);

    /// <summary>卸载命令（是否找到、程序、参数、应用）</summary>
    public delegate void OperationCallback(bool success, [MarshalAs(UnmanagedType.LPStr)] string fileName, [MarshalAs(UnmanagedType.LPStr)] string arguments, [MarshalAs(UnmanagedType.LPStr)] string appName);
}
