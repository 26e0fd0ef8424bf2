/*
 * Supplies Miracast runtime messages by reading two localized strings from the shared resource
 * class.
 */
using RenroRix.Resources;

namespace RenroRix.Services.Miracast;

internal sealed class ResourceMiracastRuntimeText : IMiracastRuntimeText
{
    public string ConnectFailedRetry => Strings.DeviceCenter_ConnectFailedRetry;

    public string DeviceBusy => Strings.Miracast_DeviceBusy;
}
