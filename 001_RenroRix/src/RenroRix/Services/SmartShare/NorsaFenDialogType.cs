/*
 * NorsaFen dialog kinds, numbered 0 to 12; AuthUndefined sits at 11 before AuthAISearch, and the
 * default 0 is Authing.
 */
namespace RenroRix.Services.SmartShare;

public enum NorsaFenDialogType
{
    Authing = 0,
    AuthReject = 1,
    AuthFail = 2,
    AuthFailPin = 3,
    AuthTipPhonePin = 4,
    AuthTipPcPin = 5,
    VerifyPin = 6,
    AuthGuide = 7,
    AuthRiskTimeout = 8,
    AuthRiskChange = 9,
    VerifyFailed = 10,
    AuthUndefined = 11,
    AuthAISearch = 12
}
