/*
 * Earphone noise modes: off, noise cancellation and transparency, numbered 0 to 2.
 */
namespace RenroRix.Services.SmartShare;

public enum EarphoneNoiseMode
{
    Close = 0,
    NoiseCancellation = 1,
    Transparency = 2
}
