/*
 * Declares the host side of the WebView2 bridge: setup against a CoreWebView2 instance and
 * teardown, routing of JavaScript queries and responses, publishing events and intents to the
 * page, starting background checks, and raising events when a client window close is approved or
 * rejected or privacy is accepted. Several publish and close calls return a bool rather than
 * throwing, so callers should check it.
 */
using Microsoft.Web.WebView2.Core;
using System.Text.Json.Nodes;
using RenroRix.WebView;

namespace RenroRix.Services;

/// <summary>
/// Host-side WebView bridge consumed by native controllers and cleanup owners.
/// 原生 controller 与 cleanup owner 消费的主进程 WebView bridge。
/// </summary>
public interface IWebViewService
{
    event Action ClientWindowCloseApproved;
    event Action ClientWindowCloseRejected;
    event Action PrivacyAccepted;

    bool IsWebDebugMode { get; }
    bool IsPrivacyAccepted { get; }

    void SetTrustedWebOrigin(string origin);
    void StartBackgroundServices();
    void StartAutoRunDiskSpaceReminderCheck();
    void StartBatteryNotOriginalStartupCheck();

    Task InitAsync(CoreWebView2 coreWebView2);
    Task StopRubbishScanBeforeExitAsync();
    void Uninit();

    void HandleJsQuery(JsQuery query);
    bool HandleJsResponse(string method, string response, long queryId, int errorCode, string? requestParamsJson = null);
    bool PublishEvent(string method, JsonObject data);
    void HandleCookiesEvent(string method, string response);

    void SendRequest(JsMessage msg);
    bool PublishIntent(WebIntent intent);
    bool RequestClientWindowClose();
    void Reload();
}
