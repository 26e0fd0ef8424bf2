/*
 * Telephone release kinds, numbered 0 to 7, with Unknown set apart at 16 rather than 0.
 */
namespace RenroRix.Services.SmartShare;

public enum TelephoneReleaseType
{
    LocalAnswered = 0,
    SwitchLocalAudio = 1,
    TransferRelay = 2,
    OtherRelayAnswered = 3,
    OtherRelayRejected = 4,
    RelayNotSupported = 5,
    RelayUpgradeVideo = 6,
    RelayEnd = 7,
    Unknown = 16
}
