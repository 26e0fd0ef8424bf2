/*
 * Turns LanviRa result and error codes into localized, user-facing messages from the Strings
 * resources. The string properties are expression-bodied, so each read fetches the resource text
 * again rather than caching it. DescribeTaskError and DescribeReceiveTaskError share one code
 * table and differ only in code 1: it names the peer's full disk when sending and the local full
 * disk when receiving. Both send code 105 through DescribeConnectDeviceWlanError, which inserts a
 * device name.
 */
using RenroRix.Resources;

namespace RenroRix.Services.SmartShare;

internal static class LanviRaErrorDescription
{
    internal static string SendFailedTitle => Strings.LanviRa_SendFailed;

    internal static string SendFailed => Strings.LanviRa_SendFailedRetry;

    internal static string TransferFailedTitle => Strings.LanviRa_TransferFailedTitle;

    internal static string LanviRaDialogTitle => Strings.LanviRa_LanviRaTitle;

    internal static string TransferFailed => Strings.LanviRa_TransferFailed;

    internal static string NetworkError => Strings.LanviRa_NetworkError;

    internal static string ConnectionTimeout => Strings.LanviRa_ConnectionTimeout;

    internal static string ChannelOccupied => Strings.LanviRa_ChannelOccupied;

    internal static string OtherBusinessBusy => Strings.LanviRa_OtherBusinessBusy;

    internal static string ConnectDeviceBusy => Strings.LanviRa_ConnectDeviceBusy;

    /// <summary>
    /// Alias of ChannelOccupied, so the MiracastSet dialog shows the same text as task codes 103
    /// and 104.
    /// </summary>
    internal static string HotspotOrWirelessProjectionBusy => ChannelOccupied;

    internal static string BleError => Strings.LanviRa_BleError;

    internal static string DescribeCreateTaskResult(int result)
    {
        // Only 0 counts as success; any other value, negative ones included, yields the generic
        // retry message.
        return result == 0
            ? Strings.LanviRa_Ready
            : SendFailed;
    }

    internal static string DescribeTaskError(int error, string? deviceName = null)
    {
        // Code 4, the listed transfer codes and every unlisted code all resolve to TransferFailed;
        // for example, 999 gives the same text as 201.
        return error switch
        {
            1 => Strings.LanviRa_PeerDiskFull,
            2 => Strings.LanviRa_FileChanged,
            3 => Strings.LanviRa_OpenFileError,
            4 => TransferFailed,
            5 => Strings.LanviRa_FileNameTooLong,
            6 => BleError,
            101 or
            102 or
            202 or
            402 or
            403 => NetworkError,
            103 or
            104 => ChannelOccupied,
            105 => DescribeConnectDeviceWlanError(deviceName),
            201 or
            303 or
            304 or
            401 or
            404 => TransferFailed,
            301 => OtherBusinessBusy,
            302 => ConnectDeviceBusy,
            _ => TransferFailed,
        };
    }

    internal static string? DescribeDialogError(LanviRaDialogType dialogType)
    {
        // Returns null for dialog types that have no error text here.
        return dialogType switch
        {
            LanviRaDialogType.MiracastSet => HotspotOrWirelessProjectionBusy,
            LanviRaDialogType.OtherBusinessBusy => OtherBusinessBusy,
            _ => null,
        };
    }

    internal static string DescribeReceiveTaskError(int error, string? deviceName = null)
    {
        return error switch
        {
            1 => Strings.LanviRa_ReceiveDiskFull,
            2 => Strings.LanviRa_FileChanged,
            3 => Strings.LanviRa_OpenFileError,
            4 => TransferFailed,
            5 => Strings.LanviRa_FileNameTooLong,
            6 => BleError,
            101 or
            102 or
            202 or
            402 or
            403 => NetworkError,
            103 or
            104 => ChannelOccupied,
            105 => DescribeConnectDeviceWlanError(deviceName),
            201 or
            303 or
            304 or
            401 or
            404 => TransferFailed,
            301 => OtherBusinessBusy,
            302 => ConnectDeviceBusy,
            _ => TransferFailed,
        };
    }

    private static string DescribeConnectDeviceWlanError(string? deviceName)
    {
        // A null, empty or whitespace name is replaced by the fallback device label; otherwise
        // surrounding spaces are trimmed, so "  Pad " is inserted as "Pad".
        var resolvedDeviceName = global::System.String.IsNullOrWhiteSpace(deviceName)
            ? Strings.LanviRa_DeviceFallback
            : deviceName.Trim();
        return global::System.String.Format(Strings.LanviRa_ConnectDeviceWlan, resolvedDeviceName);
    }
}
