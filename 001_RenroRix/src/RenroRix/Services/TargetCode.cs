/*
 * Result codes with explicit values: success 0, accept 1, and negative failure codes down to -502.
 */
namespace RenroRix.Services;

internal enum TargetCode
{
    kSUCCESS = 0,
    kACCEPT = 1,
    kFAIL = -1,
    kPARAM_EINVAL = -2,
    kNOT_SUPPORTED = -11,
    kALREADY_IN_CURRENT_MODE = -10,
    kNO_POWER_ADAPTER = -501,
    kPOWER_ADAPTER_CONNECTED = -502
}
