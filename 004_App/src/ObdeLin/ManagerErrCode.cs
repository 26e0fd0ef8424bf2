/*
 * Names failure kinds: network, local time, installation, download URL and initialization errors.
 */
using System.Windows;
using System.Windows.Controls;
using ObdeLin;

namespace ObdeLin
{
    public enum ManagerErrCode
    {
        NetError,
        LocalTimeError,
        InstallAutherError,
        DownloadUrlError,
        InitError,
    }
}
