/*
 * Routes requests from the web page to native handlers, keeps login cookies in the WebView2 cookie
 * store, and sends intents and events back through registered JS callbacks. HandleJsRequest is the
 * hub. It checks a message in a fixed order: reserved-method rejection, the window-close
 * handshake, privacy toggles, the privacy gate, a chain of TryHandle handlers, and then
 * subscription registration. Whatever remains goes to DispatchRpcAsync. Requests that arrive
 * before privacy consent are queued, at most 256 and de-duplicated by id, and
 * DispatchPendingPrivacyRequests replays them once consent is granted. Shared state is guarded by
 * separate lock objects for intents, queued requests, HDR replay and privacy update tasks.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RenroRix;
using RenroRix.Notifications;
using RenroRix.Services.SmartShare;
using RenroRix.Settings;
using RenroRix.WebView;

namespace RenroRix.Services
{
    internal partial class WebViewService : IWebViewService
    {
        /// <summary>
        /// Returns true only when the JSON root has a "hardware_id" property whose text equals
        /// "BIOS", ignoring case. For example, {"hardware_id":"bios"} gives true, and
        /// {"hardware_id":"GPU"} gives false.
        /// </summary>
        private static bool IsBiosHardwareId(string json)
        {
            // Checked before parsing because JsonDocument.Parse throws on empty input, so blank
            // text simply counts as not BIOS.
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                // The document is disposed at the end of the scope, which returns its pooled
                // buffers.
                using var document = JsonDocument.Parse(json);
                return document.RootElement.TryGetProperty("hardware_id", out var hardwareId)
                    && string.Equals(hardwareId.GetString(), "BIOS", StringComparison.OrdinalIgnoreCase);
            }
            catch (JsonException)
            {
                // Malformed JSON is treated the same as a non-BIOS id rather than raised to the
                // caller.
                return false;
            }
        }

        /// <summary>
        /// Wraps the data in a success envelope (Code 0, empty message) and pushes it to the
        /// callbacks registered under the given method. It returns whatever PostJsCallbackResponses
        /// reports.
        /// </summary>
        public bool PublishEvent(string method, JsonObject data)
        {
            var msg = JsonSerializer.Serialize(new JsResponseContext()
            {
                Code = 0,
                Data = data,
                Message = string.Empty
            });
            return PostJsCallbackResponses(method, msg);
        }

        /// <summary>
        /// Handles two cookie methods: "set_login_cookies" parses the response and writes two
        /// cookies, and "delete_login_cookies" removes them. Nothing happens until the WebView2
        /// core exists.
        /// </summary>
        public void HandleCookiesEvent(string method, string response)
        {
            _log.Info($"HandleCookiesEvent method={method}");
            if (_coreWebView2 == null)
            {
                _log.Warn("HandleCookiesEvent: CoreWebView2 not initialized, skip");
                return;
            }
            // Method names are compared with ==, which is ordinal and case-sensitive, so a
            // different casing falls through to the unknown-method warning.
            if (method == "set_login_cookies")
            {
                JsCookieResponse? cookieResponse;
                try
                {
                    cookieResponse = JsonSerializer.Deserialize<JsCookieResponse>(response);
                }
                catch (JsonException ex)
                {
                    // On invalid JSON, the stored user id, the stored token and the existing
                    // cookies are all left as they were.
                    _log.Warn(ex, "HandleCookiesEvent: invalid JSON, skip cookie update");
                    return;
                }
                // The parsed id and token are kept in fields as well as written into cookies.
                _cUserId = cookieResponse!.Value.CUserId;
                _serviceToken = cookieResponse.Value.ServiceToken;
                // Only the last four characters of the user id reach the log. For example,
                // "12345678" logs as "****5678"; a null id or one of four characters or fewer logs
                // as just "****".
                var logUserId = _cUserId?.Length > 4 ? "****" + _cUserId[^4..] : "****";
                _log.Debug($"HandleCookiesEvent: set cookies, userId={logUserId}");

                var manager = _coreWebView2.CookieManager;
                // A null token or id is written as an empty cookie value. The token cookie uses a
                // host-only domain, while the user id cookie uses a leading-dot domain that also
                // covers subdomains.
                var cookie1 = manager.CreateCookie("serviceToken", _serviceToken ?? "", "chat.support.example", "/");
                manager.AddOrUpdateCookie(cookie1);
                var cookie2 = manager.CreateCookie("cUserId", _cUserId ?? "", ".support.example", "/");
                manager.AddOrUpdateCookie(cookie2);
            }
            else if (method == "delete_login_cookies")
            {
                _log.Debug("HandleCookiesEvent: delete cookies");
                // Deletion uses exactly the same name, domain and path pairs as the set branch; a
                // different domain or path would not match those cookies.
                _coreWebView2.CookieManager.DeleteCookiesWithDomainAndPath("serviceToken", "chat.support.example", "/");
                _coreWebView2.CookieManager.DeleteCookiesWithDomainAndPath("cUserId", ".support.example", "/");
            }
            else
            {
                _log.Warn($"HandleCookiesEvent: unknown method={method}");
            }
        }

        /// <summary>
        /// Lets native code inject a page-style request. It passes no source, so source-checked
        /// methods see a null source.
        /// </summary>
        public void SendRequest(JsMessage msg)
        {
            HandleJsRequest(msg);
        }

        /// <summary>
        /// Delivers an intent to the page's "register_intent" subscribers, or keeps it as the
        /// pending intent when delivery does not succeed. Both outcomes return true; only
        /// WebIntent.None returns false.
        /// </summary>
        public bool PublishIntent(WebIntent intent)
        {
            if (intent == WebIntent.None)
            {
                _log.Warn("PublishIntent ignored: intent=None");
                return false;
            }

            // The lock makes the delivery attempt and the update of _pendingIntent one step with
            // respect to other code holding _intentSync. Only one intent is kept pending, so a
            // later undelivered intent replaces an earlier one.
            lock (_intentSync)
            {
                var responseJson = CreateIntentResponseJson(intent);
                if (PostJsCallbackResponses("register_intent", responseJson))
                {
                    _pendingIntent = null;
                    _log.Info($"PublishIntent delivered: intent={intent}");
                    return true;
                }

                _pendingIntent = intent;
                _log.Info($"PublishIntent queued until register_intent: intent={intent}");
                return true;
            }
        }

        /// <summary>
        /// Does nothing if the WebView2 core has not been created yet.
        /// </summary>
        public void Reload()
        {
            _log.Info("WebViewService Reload");
            _coreWebView2?.Reload();
        }

        /// <summary>
        /// Central request router; the order of the checks decides which rules apply. A message
        /// without a Request or a Persistent flag is dropped without any reply. The optional source
        /// is used only by the privacy-related methods.
        /// </summary>
        private void HandleJsRequest(JsMessage msg, string? source = null)
        {
            if (msg.Request == null || msg.Persistent == null)
            {
                _log.Warn($"HandleJsRequest: null request or persistent, id={msg.Id}");
                return;
            }
            _log.Debug($"HandleJsRequest method={msg.Request.Method} persistent={msg.Persistent} id={msg.Id}");

            // Reserved internal method names are never served to the page; the caller receives the
            // privacy authorization error instead.
            if (PrivacyRpcAuthorization.IsInternalMethod(msg.Request.Method))
            {
                PostPrivacyAuthorizationError(msg.Id);
                return;
            }

            // Runs before the privacy gate, so window-close messages work even before consent has
            // been given.
            if (TryHandleClientWindowRequest(msg))
            {
                return;
            }

            if (string.Equals(msg.Request.Method, "set_privacy_enabled", StringComparison.Ordinal))
            {
                HandleSetPrivacyEnabled(msg, source);
                return;
            }

            // Both checks must pass: the source must be trusted and the gate must accept the
            // cancellation. Either failure produces the same error reply, so the page cannot tell
            // which check failed.
            if (string.Equals(msg.Request.Method, "cancel_privacy_withdrawal", StringComparison.Ordinal))
            {
                if (!_privacyAuthorizationGate.IsTrustedSource(source) || !_privacyAuthorizationGate.CancelWithdrawal())
                {
                    PostPrivacyAuthorizationError(msg.Id);
                    return;
                }

                PostJsResponse(new JsResponse
                {
                    Id = msg.Id,
                    Status = 0,
                    Response = new JsResponseContext { Code = 0, Data = new JsonObject(), Message = "" }
                });
                return;
            }

            // Until consent is given, only the two bootstrap methods pass through; every other
            // request waits in the queue instead of failing.
            if (!IsPrivacyAccepted && !IsPrivacyBootstrapMethod(msg.Request.Method))
            {
                QueueRequestUntilPrivacyAccepted(msg);
                return;
            }

            if (TryHandleMiServicePrivacyRequest(msg))
            {
                return;
            }

            if (TryHandleOsdRequest(msg))
            {
                return;
            }

            if (TryHandleFunctionKeyNavigation(msg))
            {
                return;
            }

            // Each TryHandle returns true when it has fully consumed the message; the first
            // handler to claim it stops the chain.
            if (TryHandleLocalSubscription(msg))
            {
                return;
            }

            if (TryHandleLanviRaDownloadPathRequest(msg))
            {
                return;
            }

            // Fire-and-forget work is wrapped in ObserveBackgroundTask, and the label identifies
            // that task in its log output.
            if (string.Equals(msg.Request.Method, "smartshare.lanvira.downloadFileExplorer", StringComparison.Ordinal))
            {
                ObserveBackgroundTask(OpenLanviRaDownloadFolderAsync(), "open LanviRa download folder");
                return;
            }

            if (string.Equals(msg.Request.Method, "voiceprint_record_info", StringComparison.Ordinal))
            {
                ObserveBackgroundTask(HandleVoiceprintRecordInfoAsync(msg), "voiceprint record info");
                return;
            }

            if (string.Equals(msg.Request.Method, "voiceprint_record_start", StringComparison.Ordinal))
            {
                ObserveBackgroundTask(HandleVoiceprintRecordStartAsync(msg), "voiceprint record start");
                return;
            }

            // A true result with a null response means the request was handled locally and needs
            // no reply.
            if (JsRequestHandler.HandleInternalRequest(msg, out var internalResponse))
            {
                if (internalResponse != null)
                {
                    _log.Debug($"HandleJsRequest response method={msg.Request.Method} resp={Truncate(internalResponse, 200)}");
                    PostJsResponse(new JsResponse
                    {
                        Id = msg.Id,
                        Status = 0,
                        Response = JsonNode.Parse(internalResponse)
                    });
                }
                return;
            }

            // Missing params become "{}", so downstream code always receives JSON object text.
            var paramsJson = msg.Request.Params == null
                ? "{}"
                : JsonSerializer.Serialize(msg.Request.Params);
            // A fresh completion signal and the running flag are set together under the lock
            // before dispatch, so code watching for the scan's end sees this run's signal.
            // RunContinuationsAsynchronously keeps awaiters from running inline on the thread that
            // completes the signal.
            if (msg.Request.Method == "scan_rubbish")
            {
                lock (_businessCallbackRegistrationSync)
                {
                    _rubbishScanFinishedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    Interlocked.Exchange(ref _rubbishScanRunning, 1);
                }
            }
            // This method is served entirely by the power-save prompt service and never reaches
            // RPC dispatch.
            if (msg.Request.Method == "first_popup_powersave")
            {
                ObserveBackgroundTask(
                    FirstPowerSaveNotificationService.RequestPromptForPendingModeChangeAsync(),
                    "first power save home prompt");
                return;
            }
            // Closes the first power-save prompt but does not return, so the mode change is still
            // dispatched.
            if (msg.Request.Method == "set_workLoad_mode")
            {
                FirstPowerSaveNotificationService.Close();
            }
            // Blank ids are removed and duplicates collapsed, keeping first-seen order; for
            // example, ["A", "", "A", "B"] becomes ["A", "B"]. The batch is started on the
            // accumulator, and the request still falls through to dispatch.
            if (msg.Request.Method == "repair_driver"
                && DriverRepairRequestParser.TryGetHardwareIds(paramsJson, out var repairHardwareIds))
            {
                var orderedRepairHardwareIds = repairHardwareIds
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                _driverHomePageRepairAccumulator.Begin(orderedRepairHardwareIds);
                _log.Info($"Driver optimization batch started: count={orderedRepairHardwareIds.Length}, " +
                    $"hardware_ids={string.Join(",", orderedRepairHardwareIds)}");
            }
            // The persistent callback is added first, so anything posted during the registration
            // below can already reach this subscriber.
            if (msg.Persistent == true)
            {
                _jsCallbackManager.Add(msg.Request.Method, msg.Id, true);
                // Privacy subscriptions are complete at this point and are not dispatched as RPCs.
                if (HandlePrivacySubscription(msg.Request.Method))
                {
                    return;
                }
                if (IsSmartShareEventSubscriptionMethod(msg.Request.Method))
                {
                    _log.Debug($"HandleJsRequest: registered SmartShare event subscriber method={msg.Request.Method} id={msg.Id}");
                    // Local SmartShare subscriptions are acknowledged at once, and the current
                    // host state is pushed straight away, so the subscriber does not have to wait
                    // for the next state change.
                    if (IsLocalSmartShareEventSubscriptionMethod(msg.Request.Method))
                    {
                        PostJsResponse(new JsResponse
                        {
                            Id = msg.Id,
                            Status = 0,
                            Response = new JsResponseContext
                            {
                                Code = 0,
                                Message = "SmartShare local event subscribed",
                                Data = new JsonObject
                                {
                                    ["subscribed"] = true,
                                    ["method"] = msg.Request.Method
                                }
                            }
                        }, msg.Request.Method, paramsJson);
                        OnSmartShareHostStateChanged(SmartShareService.Instance.CurrentHostState);
                        return;
                    }

                    // Other SmartShare event subscriptions go through host-side registration with
                    // the method, the id and the params.
                    EnsureSmartShareCallbackRegistrationAsync(msg.Request.Method, msg.Id, paramsJson);
                    return;
                }
                // Any persistent request outside SmartShare makes sure the business, IoT and
                // remote-control event registrations are in place.
                if (!IsSmartShareMethod(msg.Request.Method))
                {
                    EnsureBusinessCallbackRegistrationAsync();
                    EnsureIotRegisterEventCallbackRegistration();
                    EnsureRemoteControlRegisterEventCallbackRegistration();
                }
                // A late HDR subscriber is sent the last status event stored under
                // _hdrEnabledStatusSync and is not dispatched. Without a stored event, it falls
                // through to normal handling.
                if (msg.Request.Method == "register_hdr_enabled_status")
                {
                    string? replayResponse;
                    lock (_hdrEnabledStatusSync)
                    {
                        replayResponse = _lastHdrEnabledStatusResponse;
                    }
                    if (!string.IsNullOrEmpty(replayResponse))
                    {
                        _log.Info("register_hdr_enabled_status subscribed late; replaying last HDR status event");
                        PostJsResponse(new JsResponse
                        {
                            Id = msg.Id,
                            Status = 0,
                            Response = CreateRawJsResponsePayload(replayResponse)
                        }, "register_hdr_enabled_status");
                        return;
                    }
                }
                // UI event subscriptions only need the callback entry added above, so they stop
                // here without an RPC. The clean-home-page subscription also triggers a one-time
                // startup value.
                if (IsUiEventSubscriptionMethod(msg.Request.Method))
                {
                    if (msg.Request.Method == "set_clean_home_page_value")
                    {
                        SendCleanHomePageStartupValueOnce();
                    }
                    _log.Debug($"HandleJsRequest: registered UI event subscriber method={msg.Request.Method} id={msg.Id}");
                    return;
                }
            }
            // SmartShare requests are logged with their full params text and its length.
            if (IsSmartShareMethod(msg.Request.Method))
            {
                _log.Debug(
                    $"[ js -> native call 2] SmartShare JS request method={msg.Request.Method} id={msg.Id} " +
                    $"persistent={msg.Persistent == true} params_len={paramsJson.Length} params={paramsJson}");
            }
            // Some one-shot methods reply through the callback manager. Their non-persistent entry
            // is added before dispatch, so a fast reply finds it.
            var needCallback = ShouldDeferNonPersistentCallback(msg.Request.Method, msg.Persistent == true);
            if (needCallback)
            {
                _jsCallbackManager.Add(msg.Request.Method, msg.Id, false);
            }
            // The dispatch is not awaited; the OnlyOnFaulted continuation observes and logs any
            // failure, so the exception does not go unobserved.
            _ = DispatchRpcAsync(msg.Request.Method, paramsJson, msg.Id, msg.Persistent == true, needCallback)
                .ContinueWith(t =>
                {
                    _log.Error(t.Exception, "DispatchRpcAsync unhandled exception");
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Both LanviRa path methods are claimed immediately and answered later under the same id
        /// by their async handler.
        /// </summary>
        private bool TryHandleLanviRaDownloadPathRequest(JsMessage msg)
        {
            switch (msg.Request?.Method)
            {
                case "set_download_path_btn":
                    _ = HandleSetLanviRaDownloadPathAsync(msg.Id);
                    return true;
                case "get_download_path":
                    _ = HandleGetLanviRaDownloadPathAsync(msg.Id);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Asks the SmartShare host for the download folder and opens it in the shell. The page
        /// never receives a reply, and every failure is only logged.
        /// </summary>
        private async Task OpenLanviRaDownloadFolderAsync()
        {
            try
            {
                var response = await SmartShareService.Instance.GetLanviRaDownloadFolderAsync().ConfigureAwait(false);
                var folder = SmartShareProtocol.ParseLanviRaDownloadFolder(response);
                // The folder must be non-blank, fully qualified and existing. A relative path
                // would otherwise resolve against the process's current directory.
                if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
                {
                    _log.Warn("LanviRa download folder open rejected: invalid or unavailable folder path");
                    return;
                }
                _ = Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
                _log.Info($"LanviRa download folder opened: path={AppLog.MaskPath(folder)}");
            }
            catch (Exception ex)
            {
                _log.Warn($"LanviRa download folder open failed: {AppLog.MaskMessage(ex.Message)}");
            }
        }

        /// <summary>
        /// Shows a folder picker, owned by the main window when one exists. A cancel replies with
        /// status 0 and an empty path. A chosen folder is sent to the SmartShare host: an accepted
        /// result replies with status 1 and the folder, and a rejection or exception replies with
        /// an error.
        /// </summary>
        private async Task HandleSetLanviRaDownloadPathAsync(long queryId)
        {
            string? folder;
            try
            {
                var dialog = new OpenFolderDialog
                {
                    Title = "选择小米互传保存位置",
                    Multiselect = false
                };
                var owner = Application.Current?.MainWindow;
                // ShowDialog returns bool?, and only true counts as a selection. The name is
                // trimmed, so a whitespace-only result is treated like a cancel.
                folder = (owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true
                    ? dialog.FolderName?.Trim()
                    : null;
            }
            catch (Exception ex)
            {
                _log.Warn($"LanviRa download folder picker failed: {AppLog.MaskMessage(ex.Message)}");
                PostLanviRaDownloadPathError(queryId, "set_download_path_btn", "打开文件夹选择器失败");
                return;
            }

            if (string.IsNullOrWhiteSpace(folder))
            {
                _log.Info("LanviRa download folder selection canceled");
                // A cancel is a success response (Status 0) carrying status 0; it is not reported
                // as an error.
                PostLanviRaDownloadPathSelection(queryId, 0, string.Empty);
                return;
            }

            try
            {
                _log.Info($"LanviRa download folder selected: path={AppLog.MaskPath(folder)}");
                var response = await SmartShareService.Instance
                    .SetLanviRaDownloadFolderAsync(folder)
                    .ConfigureAwait(false);
                if (!SmartShareProtocol.ParseOkResult(response))
                {
                    _log.Warn("LanviRa download folder update rejected by SmartShare Host");
                    PostLanviRaDownloadPathError(queryId, "set_download_path_btn", "保存小米互传目录失败");
                    return;
                }
                PostLanviRaDownloadPathSelection(queryId, 1, folder);
            }
            catch (Exception ex)
            {
                _log.Warn($"LanviRa download folder update failed: {AppLog.MaskMessage(ex.Message)}");
                PostLanviRaDownloadPathError(queryId, "set_download_path_btn", "保存小米互传目录失败");
            }
        }

        /// <summary>
        /// Queries the host for the current download folder. Only a null parse result is treated as
        /// invalid, so unlike the open path, this does not check that the folder exists.
        /// </summary>
        private async Task HandleGetLanviRaDownloadPathAsync(long queryId)
        {
            try
            {
                var response = await SmartShareService.Instance
                    .GetLanviRaDownloadFolderAsync()
                    .ConfigureAwait(false);
                var folder = SmartShareProtocol.ParseLanviRaDownloadFolder(response);
                if (folder == null)
                {
                    _log.Warn("LanviRa download folder query returned an invalid response");
                    PostLanviRaDownloadPathError(queryId, "get_download_path", "获取小米互传目录失败");
                    return;
                }

                _log.Debug($"LanviRa download folder queried: path={AppLog.MaskPath(folder)}");
                PostJsResponse(new JsResponse
                {
                    Id = queryId,
                    Status = 0,
                    Response = new JsResponseContext
                    {
                        Code = 0,
                        Data = new JsonObject { ["path"] = folder },
                        Message = ""
                    }
                }, "get_download_path");
            }
            catch (Exception ex)
            {
                _log.Warn($"LanviRa download folder query failed: {AppLog.MaskMessage(ex.Message)}");
                PostLanviRaDownloadPathError(queryId, "get_download_path", "获取小米互传目录失败");
            }
        }

        /// <summary>
        /// The outer Status and Code stay 0; the "status" field in Data carries the outcome, with 1
        /// meaning chosen and 0 meaning canceled.
        /// </summary>
        private void PostLanviRaDownloadPathSelection(long queryId, int status, string path)
        {
            PostJsResponse(new JsResponse
            {
                Id = queryId,
                Status = 0,
                Response = new JsResponseContext
                {
                    Code = 0,
                    Data = new JsonObject
                    {
                        ["status"] = status,
                        ["path"] = path
                    },
                    Message = ""
                }
            }, "set_download_path_btn");
        }

        /// <summary>
        /// The shared error envelope sets both Status and Code to -1 with empty data and the given
        /// message. The method argument routes the reply to the matching request.
        /// </summary>
        private void PostLanviRaDownloadPathError(long queryId, string method, string message)
        {
            PostJsResponse(new JsResponse
            {
                Id = queryId,
                Status = -1,
                Response = new JsResponseContext
                {
                    Code = -1,
                    Data = new JsonObject(),
                    Message = message
                }
            }, method);
        }

        /// <summary>
        /// Returns true for the three window-close methods, so none of them reach RPC dispatch, and
        /// false for everything else. "window_event_close" is consumed and deliberately has no
        /// effect.
        /// </summary>
        private bool TryHandleClientWindowRequest(JsMessage msg)
        {
            var method = msg.Request?.Method;
            if (method == "register_close_client_window")
            {
                return HandleClientWindowCloseSubscription(msg);
            }

            // Only a JsonElement params value is passed on; any other params type becomes null.
            var parameters = msg.Request?.Params is JsonElement element
                ? element
                : (JsonElement?)null;
            if (method == "window_event_close")
            {
                _log.Warn("[CloseFlow] window_event_close ignored: no Hide, no Close, no RPC dispatch");
                return true;
            }

            if (method != "close_client_window")
            {
                return false;
            }

            // KeepOpen rejects the handshake and raises ClientWindowCloseRejected, and CloseClient
            // approves it and raises ClientWindowCloseApproved. Any other parse result changes
            // nothing and leaves the window visible.
            switch (ClientWindowCloseProtocol.ParseCloseClientWindow(parameters))
            {
                case ClientWindowCloseDecision.KeepOpen:
                    _clientWindowCloseHandshake.RejectClose();
                    _log.Info("[CloseFlow] close_client_window is_closed=false: main window remains visible");
                    ClientWindowCloseRejected?.Invoke();
                    break;
                case ClientWindowCloseDecision.CloseClient:
                    _clientWindowCloseHandshake.ApproveClose();
                    _log.Info("[CloseFlow] close_client_window is_closed=true approved: dispatching the only legal MainWindow.Hide path");
                    ClientWindowCloseApproved?.Invoke();
                    break;
                default:
                    _log.Warn("[CloseFlow] close_client_window ignored: is_closed is missing or invalid; main window remains visible");
                    break;
            }
            return true;
        }

        /// <summary>
        /// Accepts only persistent subscriptions. A non-persistent request receives a -1 error but
        /// still returns true, so it is consumed.
        /// </summary>
        private bool HandleClientWindowCloseSubscription(JsMessage msg)
        {
            if (msg.Persistent != true)
            {
                _log.Warn($"register_close_client_window rejected: persistent=false id={msg.Id}");
                PostJsResponse(new JsResponse
                {
                    Id = msg.Id,
                    Status = -1,
                    Response = new JsResponseContext
                    {
                        Code = -1,
                        Data = new JsonObject(),
                        Message = "客户端关闭通知接口仅支持订阅"
                    }
                });
                return true;
            }

            _jsCallbackManager.Add("register_close_client_window", msg.Id, true);
            _log.Info($"[CloseFlow] register_close_client_window subscribed: id={msg.Id}");
            // When the handshake reports that a close request was waiting for a subscriber, that
            // request is published to the new subscriber right away.
            if (_clientWindowCloseHandshake.SubscriberRegistered())
            {
                PublishClientWindowCloseRequest();
            }
            return true;
        }

        /// <summary>
        /// Sends the close request to the most recent "register_close_client_window" callback and
        /// records in the handshake whether it was posted. A false result leaves the request
        /// pending.
        /// </summary>
        private bool PublishClientWindowCloseRequest()
        {
            var posted = PostLatestJsCallbackResponse("register_close_client_window", CreateClientWindowCloseRequestJson());
            _clientWindowCloseHandshake.MarkNotificationResult(posted);
            if (!posted)
            {
                _log.Warn("[CloseFlow] close request pending because register_close_client_window subscriber is unavailable; main window remains visible");
            }
            return posted;
        }

        /// <summary>
        /// An empty success envelope, serialized with the shared _jsonOptions rather than the
        /// default options used in PublishEvent.
        /// </summary>
        private static string CreateClientWindowCloseRequestJson()
        {
            return JsonSerializer.Serialize(new JsResponseContext
            {
                Code = 0,
                Data = new JsonObject(),
                Message = ""
            }, _jsonOptions);
        }

        /// <summary>
        /// These two methods are needed to obtain consent, so they must pass the privacy gate.
        /// </summary>
        private static bool IsPrivacyBootstrapMethod(string method)
        {
            return string.Equals(method, "register_privacy_agree", StringComparison.Ordinal)
                || string.Equals(method, "open_privacy_window", StringComparison.Ordinal);
        }

        /// <summary>
        /// A repeated id replaces the queued message in its existing slot. New ids are capped at
        /// 256; with 256 already queued, a new id gets an immediate -1 reply, while a repeated id
        /// is still replaced.
        /// </summary>
        private void QueueRequestUntilPrivacyAccepted(JsMessage msg)
        {
            lock (_pendingPrivacyRequestsSync)
            {
                var existingIndex = _pendingPrivacyRequests.FindIndex(pending => pending.Id == msg.Id);
                if (existingIndex >= 0)
                {
                    _pendingPrivacyRequests[existingIndex] = msg;
                }
                else if (_pendingPrivacyRequests.Count >= 256)
                {
                    _log.Warn($"Deferred privacy request limit reached, method={msg.Request!.Method}, id={msg.Id}");
                    PostJsResponse(new JsResponse
                    {
                        Id = msg.Id,
                        Status = -1,
                        Response = new JsResponseContext
                        {
                            Code = -1,
                            Message = "等待隐私授权的请求过多"
                        }
                    });
                    return;
                }
                else
                {
                    _pendingPrivacyRequests.Add(msg);
                }
            }
            // Logged for both added and replaced messages; a rejected message returned earlier and
            // is not logged here.
            _log.Debug($"HandleJsRequest deferred until privacy acceptance, method={msg.Request!.Method}, id={msg.Id}");
        }

        /// <summary>
        /// Takes a snapshot and clears the queue under the lock, then replays outside it.
        /// HandleJsRequest can re-enter the queue, and new requests can keep arriving during the
        /// replay. Replayed messages carry no source.
        /// </summary>
        private void DispatchPendingPrivacyRequests()
        {
            var pending = default(JsMessage[]);
            lock (_pendingPrivacyRequestsSync)
            {
                pending = _pendingPrivacyRequests.ToArray();
                _pendingPrivacyRequests.Clear();
            }
            _log.Info($"Privacy accepted; dispatching deferred frontend requests, count={pending.Length}");
            foreach (var message in pending)
            {
                HandleJsRequest(message);
            }
        }

        /// <summary>
        /// Returns true when the method is a privacy subscription that needs no RPC.
        /// "register_privacy_agree" starts an asynchronous refresh. "open_privacy_window" opens the
        /// consent window at most once per navigation, and only when the current version is not yet
        /// accepted.
        /// </summary>
        private bool HandlePrivacySubscription(string method)
        {
            if (string.Equals(method, "register_privacy_agree", StringComparison.Ordinal))
            {
                ObserveBackgroundTask(RefreshPrivacySubscriptionAsync(), "privacy authorization refresh");
                return true;
            }
            if (!string.Equals(method, "open_privacy_window", StringComparison.Ordinal))
            {
                return false;
            }
            // Returns true even when it skips, so the request still does not reach dispatch.
            if (_privacyWindowOpenedForCurrentNavigation || _privacySettingsStore.IsCurrentVersionAccepted())
            {
                return true;
            }
            _privacyWindowOpenedForCurrentNavigation = true;
            _privacyAuthorizationGate.OpenInitialConsentWindow();
            var responseJson = JsonSerializer.Serialize(new JsResponseContext { Code = 0, Data = new JsonObject(), Message = "" });
            // The page is told to show its privacy window only if a callback for the method is
            // registered; the return value is the same either way.
            if (PostJsCallbackResponses(method, responseJson))
            {
                _log.Info("Privacy agreement is not accepted; requested frontend privacy window");
            }
            return true;
        }

        /// <summary>
        /// Delegates to the store's refresh and returns its result.
        /// </summary>
        public Task<bool> InitializePrivacyAsync()
        {
            return _privacySettingsStore.RefreshAsync();
        }

        /// <summary>
        /// Compares acceptance before and after the refresh. Visibility is applied and the status
        /// is posted on every call. Only a change from not accepted to accepted raises
        /// PrivacyAccepted, starts the update check and replays the queued requests once the
        /// business side is ready.
        /// </summary>
        private async Task RefreshPrivacySubscriptionAsync()
        {
            var previouslyAccepted = IsPrivacyAccepted;
            await _privacySettingsStore.RefreshAsync();
            await ApplyPrivacyContentVisibilityAsync();
            var accepted = _privacySettingsStore.IsCurrentVersionAccepted();
            PostPrivacyAgreementStatus(accepted);
            if (accepted && !previouslyAccepted)
            {
                PrivacyAccepted?.Invoke();
                ObserveBackgroundTask(RequestStartupCheckUpdateAsync(), "startup check update after MiService privacy accepted");
                await DispatchPendingPrivacyRequestsAfterBusinessReadyAsync();
            }
        }

        /// <summary>
        /// Starts the async update and tracks its task in _privacyUpdateTasks until it finishes.
        /// The completion callback calls GetResult so that a failure is logged, and it removes the
        /// task in finally, so the task leaves the set whether it succeeds or fails.
        /// </summary>
        private void HandleSetPrivacyEnabled(JsMessage msg, string? source)
        {
            var task = HandleSetPrivacyEnabledAsync(msg, source);
            lock (_privacyUpdateTasksSync)
            {
                _privacyUpdateTasks.Add(task);
            }
            task.GetAwaiter().OnCompleted(() =>
            {
                try
                {
                    task.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, $"Privacy agreement update observer failed, id={msg.Id}");
                }
                finally
                {
                    lock (_privacyUpdateTasksSync)
                    {
                        _privacyUpdateTasks.Remove(task);
                    }
                }
            });
        }
    }
}
