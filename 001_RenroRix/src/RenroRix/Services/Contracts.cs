/*
 * Immutable records that System.Text.Json maps to and from snake_case JSON fields, one record per
 * request or response body.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using RenroRix.Logging;

namespace RenroRix.Services;

internal sealed record SetPrivacyEnabledRequest([property: JsonPropertyName("btn_switch")] int BtnSwitch);
internal sealed record MiServicePrivacyResponse([property: JsonPropertyName("agree")] bool Agree);
internal sealed record OsdEnabledResponse([property: JsonPropertyName("btn_switch")] int BtnSwitch);
/// <summary>
/// Unlike the other btn_switch records, this one takes a nullable int, so it can be built without a
/// switch value.
/// </summary>
internal sealed record SetOsdEnabledRequest([property: JsonPropertyName("btn_switch")] int? BtnSwitch);
internal sealed record IntentResponse([property: JsonPropertyName("intent")] int Intent, [property: JsonPropertyName("param")] string Param);
/// <summary>
/// Value is a long, so it holds 64-bit numbers.
/// </summary>
internal sealed record CleanHomePageValueResponse([property: JsonPropertyName("state")] int State, [property: JsonPropertyName("value")] long Value);
