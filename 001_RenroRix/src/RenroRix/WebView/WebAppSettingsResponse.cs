/*
 * Two immutable records whose properties System.Text.Json binds to explicit snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace RenroRix.WebView;

/// <summary>
/// A missing "btn_switch" key leaves BtnSwitch false.
/// </summary>
internal sealed record DoubleClickTrayBtnResponse(
    [property: JsonPropertyName("btn_switch")]
    bool BtnSwitch
);
internal sealed record ElteriaInstallationResponse(
    [property: JsonPropertyName("result")]
    int Result
);
