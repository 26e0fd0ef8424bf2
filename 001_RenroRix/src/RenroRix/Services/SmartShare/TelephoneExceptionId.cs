/*
 * Telephone exception ids: Unknown as 0, then five causes numbered 1 to 5.
 */
namespace RenroRix.Services.SmartShare;

public enum TelephoneExceptionId
{
    Unknown = 0,
    CallTransfer = 1,
    MicDeviceTerminate = 2,
    SpeakerDeviceTerminate = 3,
    NetOffline = 4,
    DeviceBusy = 5
}
