/*
 * Connects the WebView2 control to the native side. Messages from the page are checked and passed
 * to HandleJsQuery. Icon URLs are answered from local files as PNG, or with a 404. SmartShare host
 * events and state changes go back to JS subscribers through PostJsCallbackResponses, and update
 * events can raise a tray notification. NavigationStarting clears the pending privacy requests,
 * the cancellation sources and the callback subscriptions, because they belong to the page being
 * replaced. NavigationCompleted applies privacy visibility and then starts the startup update
 * check. Interlocked flags (_startupCheckUpdateWaiting, _startupCheckUpdateRequested,
 * _startupCheckUpdatePending, _appUpdateDownloadInProgress) pass state between that check and the
 * SmartShare update events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.Input;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Logging;
using RenroRix.Notifications;
using RenroRix.Services.SmartShare;
using RenroRix.MeetingAssistant;
using RenroRix.WebView;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Google.Protobuf.WellKnownTypes;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

#nullable enable

namespace RenroRix.Services;

internal partial class WebViewService : IWebViewService
{
    /// <summary>
    /// Gives JS structured JSON whenever it can. Valid JSON such as "42" or an object comes back as
    /// the parsed node. The literal "null" makes JsonNode.Parse return null, so it becomes
    /// {"raw":"null"}. Text that is not JSON, such as "abc", becomes
    /// {"raw":"abc","parseError":...}, so it is never lost.
    /// </summary>
    private static object CreateRawJsResponsePayload(string response)
    {
        try
        {
            JsonNode? parsed = JsonNode.Parse(response);
            if (parsed != null)
            {
                return parsed;
            }
            JsonObject wrapped = new JsonObject
            {
                ["raw"] = response
            };
            return wrapped;
        }
        catch (JsonException ex)
        {
            JsonObject wrappedWithError = new JsonObject
            {
                ["raw"] = response,
                ["parseError"] = ex.Message
            };
            return wrappedWithError;
        }
    }

    /// <summary>
    /// Only the exception message reaches the page; the type and stack trace stay native.
    /// </summary>
    private static object CreateJsErrorPayload(Exception ex)
    {
        JsonObject payload = new JsonObject
        {
            ["message"] = ex.Message
        };
        return payload;
    }

    /// <summary>
    /// Undoes a request in all three places it may still be held: the deferred privacy queue, the
    /// MiService privacy cancellation map and the callback subscriptions. Each collection is
    /// touched only under its own lock.
    /// </summary>
    private void HandleJsCancel(JsMessage msg)
    {
        lock (_pendingPrivacyRequestsSync)
        {
            _pendingPrivacyRequests.RemoveAll((JsMessage pending) => pending.Id == msg.Id);
        }
        lock (_miServicePrivacyRequestsSync)
        {
            if (_miServicePrivacyRequests.Remove(msg.Id, out CancellationTokenSource source))
            {
                source.Cancel();
            }
        }
        _jsCallbackManager.RemoveId(msg.Id);
    }

    /// <summary>
    /// Takes a snapshot of the sources and clears the map under the lock, then cancels after the
    /// lock is released. Cancel runs registered callbacks synchronously, so they never run while
    /// this lock is held.
    /// </summary>
    private void CancelMiServicePrivacyRequests()
    {
        CancellationTokenSource[] sources;
        lock (_miServicePrivacyRequestsSync)
        {
            sources = _miServicePrivacyRequests.Values.ToArray();
            _miServicePrivacyRequests.Clear();
        }

        foreach (CancellationTokenSource source in sources)
        {
            source.Cancel();
        }
    }

    /// <summary>
    /// Sends the host state to JS as a JSON-RPC 2.0 notification. The state enum name is
    /// lowercased, so a value Running is sent as "running". Failures are logged and never reach the
    /// caller.
    /// </summary>
    private void OnSmartShareHostStateChanged(SmartShareHostStateSnapshot state)
    {
        try
        {
            string eventJson = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = SmartShareHostStateChangedMethod,
                ["params"] = new JsonObject
                {
                    ["state"] = state.State.ToString().ToLowerInvariant(),
                    ["desiredEnabled"] = state.DesiredEnabled,
                    ["actualEnabled"] = state.ActualEnabled,
                    ["intentId"] = state.IntentId,
                    ["operationId"] = state.OperationId,
                    ["success"] = state.Success,
                    ["errorCode"] = state.ErrorCode,
                    ["message"] = state.Message
                }
            }.ToJsonString();

            if (!PostJsCallbackResponses(SmartShareHostStateChangedMethod, eventJson))
            {
                _log.Debug("OnSmartShareHostStateChanged: no JS subscriber");
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "OnSmartShareHostStateChanged failed");
        }
    }

    /// <summary>
    /// Forwards a raw SmartShare host callback to JS by its "method" field. On the way it also
    /// updates the download-in-progress flag and may show update notifications.
    /// </summary>
    private void OnSmartShareCallbackEvent(string eventJson)
    {
        try
        {
            JsonNode? eventNode = JsonNode.Parse(eventJson);
            string? method = eventNode?["method"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(method))
            {
                _log.Warn("OnSmartShareCallbackEvent: missing method");
                return;
            }

            // While a privacy withdrawal is running (counter above zero), the service-registration
            // error caused by that withdrawal is dropped instead of being shown in the page.
            if (Volatile.Read(ref _activePrivacyWithdrawalCount) > 0 &&
                string.Equals(method, "register_smart_share_service_error", StringComparison.Ordinal))
            {
                _log.Info("Suppressing SmartShare service error callback during privacy withdrawal");
                return;
            }

            _log.Debug($"[ nativa ->js   callback rpc  OnSmartShareCallbackEvent] SmartShare Host callback raw method={method} payload_len={eventJson.Length} payload={RpcLogSanitizer.RedactReceiveDirectoryPayload(eventJson)}");
            // A progress event marks a download as running.
            // TryStartCheckUpdateAfterMiServicePrivacyAcceptedAsync backs off while this flag is
            // 1.
            if (string.Equals(method, "smartshare.update.event.downloadProgress", StringComparison.Ordinal))
            {
                Interlocked.Exchange(ref _appUpdateDownloadInProgress, 1);
            }

            // Either of these two events ends the download phase, so the flag is set back to 0.
            bool isAppUpdateDownloadFinished = string.Equals(method, "smartshare.update.event.manualRequestPackege", StringComparison.Ordinal) ||
                                               string.Equals(method, "smartshare.update.event.autoInstallUpdate", StringComparison.Ordinal);
            if (isAppUpdateDownloadFinished)
            {
                Interlocked.Exchange(ref _appUpdateDownloadInProgress, 0);
            }

            if (string.Equals(method, "smartshare.update.event.autoInstallUpdate", StringComparison.Ordinal))
            {
                TryShowAppUpdateNotification(eventNode);
            }
            else if (string.Equals(method, "smartshare.update.event.manualCheckUpdate", StringComparison.Ordinal))
            {
                TryShowStartupCheckUpdateNotification(eventNode);
            }

            if (!PostJsCallbackResponses(method, eventJson))
            {
                _log.Debug("OnSmartShareCallbackEvent: no JS subscriber for method=" + method);
            }

            // This runs after JS is notified. A startup check that backed off while the download
            // ran gets another attempt; it returns at once if no request is waiting.
            if (isAppUpdateDownloadFinished)
            {
                ObserveBackgroundTask(TryStartCheckUpdateAfterMiServicePrivacyAcceptedAsync(), "startup check update after download finished");
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "OnSmartShareCallbackEvent: failed to forward event");
        }
    }

    private void TryShowAppUpdateNotification(JsonNode? eventNode)
    {
        TryDispatchAppUpdateNotification(eventNode, "autoInstallUpdate", false);
    }

    /// <summary>
    /// Exchange both reads and clears the pending flag in one step. Only the first
    /// manualCheckUpdate reply after a startup-triggered check can raise a notification; later
    /// replies find 0 and return.
    /// </summary>
    private void TryShowStartupCheckUpdateNotification(JsonNode? eventNode)
    {
        if (Interlocked.Exchange(ref _startupCheckUpdatePending, 0) == 0)
        {
            return;
        }

        TryDispatchAppUpdateNotification(eventNode, "manualCheckUpdate", true);
    }

    /// <summary>
    /// Applies the checks in order: params present, not suppressed, offered version newer than the
    /// running one, version not skipped, dispatcher available. Any exception is logged with a
    /// masked message and is not rethrown.
    /// </summary>
    private void TryDispatchAppUpdateNotification(JsonNode? eventNode, string eventName, bool requireHiddenMainWindow)
    {
        try
        {
            JsonObject? paramsNode = eventNode?["params"]?.AsObject();
            if (paramsNode == null)
            {
                _log.Warn(eventName + " ignored: missing params");
                return;
            }

            if (IsAppUpdateNotificationSuppressed())
            {
                _log.Warn(eventName + " AppUpdateDoNotRemind 1");
                return;
            }

            string? version = paramsNode["version"]?.GetValue<string>();
            // The current version comes from the product version resource of the running
            // executable. Any negative part, or an empty version string, cancels the notification.
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!);
            if (string.IsNullOrEmpty(fileVersion.ProductVersion) ||
                fileVersion.ProductMajorPart < 0 ||
                fileVersion.ProductMinorPart < 0 ||
                fileVersion.ProductBuildPart < 0 ||
                fileVersion.ProductPrivatePart < 0)
            {
                _log.Warn(eventName + " ignored: current app version unavailable");
                return;
            }

            Version currentVersion = new Version(
                fileVersion.ProductMajorPart,
                fileVersion.ProductMinorPart,
                fileVersion.ProductBuildPart,
                fileVersion.ProductPrivatePart);
            if (!AppUpdateNotificationItem.IsNewerVersion(version, currentVersion))
            {
                _log.Info($"{eventName} ignored: version={version}, currentVersion={currentVersion}");
                return;
            }

            if (IsAppUpdateVersionSkipped(version))
            {
                _log.Warn(eventName + " AppUpdateVersionSkipped version=" + version);
                return;
            }

            string? changeLogs = paramsNode["changeLogs"]?.GetValue<string>();
            // If canSkip is missing, skipping is allowed.
            bool canSkip = paramsNode["canSkip"]?.GetValue<bool>() ?? true;
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                _log.Warn(eventName + " ignored: dispatcher unavailable");
                return;
            }

            // The notification is built on the UI thread. When requireHiddenMainWindow is true,
            // window visibility is read at that point, so a startup check result is shown only
            // while the main window exists and is hidden.
            dispatcher.BeginInvoke(() =>
            {
                if (requireHiddenMainWindow)
                {
                    Window? mainWindow = Application.Current?.MainWindow;
                    if (mainWindow == null || mainWindow.IsVisible)
                    {
                        return;
                    }
                }

                ShowAppUpdateNotification(version, changeLogs, canSkip);
            });
        }
        catch (Exception ex)
        {
            _log.Warn(eventName + " ignored: " + AppLog.MaskMessage(ex.Message));
        }
    }

    /// <summary>
    /// Closes any notification shown earlier, so at most one update notification is tracked in
    /// _appUpdateNotification at a time.
    /// </summary>
    private void ShowAppUpdateNotification(string? version, string? changeLogs, bool canSkip)
    {
        if (_appUpdateNotification != null)
        {
            NotificationService.Instance.Close(_appUpdateNotification);
            _appUpdateNotification = null;
        }

        // The commands capture item by reference. It is assigned before Show, so any button click
        // sees the created item.
        AppUpdateNotificationItem? item = null;
        RelayCommand cancelCommand = new RelayCommand(() =>
        {
            if (item != null)
            {
                NotificationService.Instance.Close(item);
            }
        });
        // Skip needs a non-blank version. It stores that version, which IsAppUpdateVersionSkipped
        // later compares with offered versions.
        RelayCommand skipCommand = new RelayCommand(() =>
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Version))
            {
                return;
            }

            SaveAppUpdateSkippedVersion(item.Version);
            NotificationService.Instance.Close(item);
        });
        RelayCommand doNotRemindCommand = new RelayCommand(() =>
        {
            SaveAppUpdateNotificationSuppressed();
            if (item != null)
            {
                NotificationService.Instance.Close(item);
            }
        });
        // Confirm closes the notification first, then opens the main window on the check-update
        // intent, if the application is App.
        AsyncRelayCommand confirmCommand = new AsyncRelayCommand(async () =>
        {
            if (item != null)
            {
                NotificationService.Instance.Close(item);
            }

            if (Application.Current is App app)
            {
                await app.OpenMainWindowIntentAsync(WebIntent.OpenLoginSettingCheckUpdate);
            }
        });

        item = AppUpdateNotificationItem.Create(version, changeLogs, canSkip, confirmCommand, cancelCommand, skipCommand);
        item.EndButtonCommand = doNotRemindCommand;
        // Clears the field only when it still points at this item. Closing an older notification
        // then leaves a newer one tracked.
        item.OnClosed = () =>
        {
            if (_appUpdateNotification == item)
            {
                _appUpdateNotification = null;
            }
        };
        _appUpdateNotification = NotificationService.Instance.Show(item);
    }

    /// <summary>
    /// Only one skipped version is stored. An offered "1.2.3 " is trimmed to "1.2.3" and must match
    /// the stored string exactly (ordinal). Blank versions and registry access errors count as not
    /// skipped.
    /// </summary>
    private static bool IsAppUpdateVersionSkipped(string? version)
    {
        string? normalizedVersion = version?.Trim();
        if (string.IsNullOrEmpty(normalizedVersion))
        {
            return false;
        }

        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(AppUpdateNotificationRegistryPath);
            return string.Equals(
                key?.GetValue(AppUpdateSkippedVersionValueName) as string,
                normalizedVersion,
                StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private void SaveAppUpdateSkippedVersion(string version)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(AppUpdateNotificationRegistryPath, true);
            key?.SetValue(AppUpdateSkippedVersionValueName, version, RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            _log.Warn("Save app update skipped version failed: " + AppLog.MaskMessage(ex.Message));
        }
    }

    private void SaveAppUpdateNotificationSuppressed()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(AppUpdateNotificationRegistryPath, true);
            // Stores the do-not-remind choice as DWORD 1 under the same key that holds the skipped
            // version.
            key?.SetValue(AppUpdateDoNotRemindValueName, 1, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            _log.Warn("Save app update do-not-remind setting failed: " + AppLog.MaskMessage(ex.Message));
        }
    }

    /// <summary>
    /// Sends a switchModeResult event to JS so the page mode matches what the first Miracast
    /// picture reported. Device ids are masked in every log line.
    /// </summary>
    private void OnMiracastFrontendModeSyncRequested(MiracastFrontendModeSync sync)
    {
        try
        {
            string eventJson = SmartShareProtocol.CreateMiracastSwitchModeResultEvent(sync).ToJsonString();
            if (PostJsCallbackResponses("smartshare.miracast.event.switchModeResult", eventJson))
            {
                _log.Info($"Miracast frontend mode synchronized from first picture: " +
                           $"device={AppLog.MaskDeviceId(sync.DeviceId)}, mode={sync.Mode}");
                return;
            }

            _log.Debug($"Miracast frontend mode sync skipped: no JS subscriber, " +
                       $"device={AppLog.MaskDeviceId(sync.DeviceId)}, mode={sync.Mode}");
        }
        catch (Exception ex)
        {
            _log.Warn($"Miracast frontend mode sync failed: " +
                       $"device={AppLog.MaskDeviceId(sync.DeviceId)}, mode={sync.Mode}, " +
                       $"error={AppLog.MaskMessage(ex.Message)}", ex);
        }
    }

    /// <summary>
    /// Only icon names already recorded in _functionKeyIconPaths can be served. A name that does
    /// not decode, an unknown name or an unreadable file all get a 404.
    /// </summary>
    private void OnFunctionKeyIconRequested(CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (!FunctionKeyAppIconResponse.TryDecodeIconName(args.Request.Uri, out string iconName))
        {
            SetResourceNotFound(args);
            return;
        }

        string iconPath;
        lock (_functionKeyIconSync)
        {
            _functionKeyIconPaths.TryGetValue(iconName, out iconPath);
        }

        if (iconPath == null ||
            !FunctionKeyAppIconResponse.TryReadIcon(iconPath, out MemoryStream iconStream) ||
            iconStream == null)
        {
            SetResourceNotFound(args);
            return;
        }

        SetPngResourceResponse(args, iconStream);
    }

    /// <summary>
    /// Sends each request to a handler by URI prefix, ignoring case. URIs matching none of the
    /// three prefixes get no response set here, so WebView2 handles them in its default way.
    /// </summary>
    private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (args.Request.Uri.StartsWith(RubbishCleanupIconUriPrefix, StringComparison.OrdinalIgnoreCase))
        {
            OnRubbishCleanupIconRequested(args);
            return;
        }

        if (args.Request.Uri.StartsWith(FunctionKeyIconUriPrefix, StringComparison.OrdinalIgnoreCase))
        {
            OnFunctionKeyIconRequested(args);
            return;
        }

        if (!args.Request.Uri.StartsWith(SystemAccelerateIconUriPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!SystemAccelerateIconResponse.TryDecodeIconName(args.Request.Uri, out string iconName))
        {
            SetResourceNotFound(args);
            return;
        }

        string? processPath = null;
        // For a fallback name the process path lookup is skipped, so the request goes straight to
        // the generic fallback icon.
        if (!SystemAccelerateIconResponse.IsFallbackIconName(iconName))
        {
            lock (_systemAccelerateIconSync)
            {
                _systemAccelerateIconPaths.TryGetValue(iconName, out processPath);
            }
        }

        if (processPath != null &&
            SystemAccelerateIconResponse.TryReadIcon(processPath, out MemoryStream iconStream) &&
            iconStream != null)
        {
            SetPngResourceResponse(args, iconStream);
            return;
        }

        // If the process icon cannot be read, the generic icon is served; the request gets a 404
        // only when that also fails.
        if (SystemAccelerateIconResponse.TryReadFallbackIcon(out MemoryStream fallbackStream) &&
            fallbackStream != null)
        {
            SetPngResourceResponse(args, fallbackStream);
            return;
        }

        SetResourceNotFound(args);
    }

    /// <summary>
    /// The decoded name must be in _rubbishCleanupIconNames before any file is read. That set
    /// decides which names are served, and only the listed directories are searched.
    /// </summary>
    private void OnRubbishCleanupIconRequested(CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (!RubbishCleanupIconResponse.TryDecodeIconName(args.Request.Uri, RubbishCleanupIconUriPrefix, out string iconName))
        {
            SetResourceNotFound(args);
            return;
        }

        lock (_rubbishCleanupIconSync)
        {
            if (!_rubbishCleanupIconNames.Contains(iconName))
            {
                SetResourceNotFound(args);
                return;
            }
        }

        MemoryStream iconStream = RubbishCleanupIconResponse.TryReadIcon(iconName, _rubbishCleanupIconDirectories);
        if (iconStream == null)
        {
            SetResourceNotFound(args);
            return;
        }

        SetPngResourceResponse(args, iconStream);
    }

    /// <summary>
    /// Response with status 200 and PNG type. nosniff stops the browser from guessing another
    /// content type. If _coreWebView2 is null, Response stays null.
    /// </summary>
    private void SetPngResourceResponse(CoreWebView2WebResourceRequestedEventArgs args, Stream stream)
    {
        args.Response = _coreWebView2?.Environment.CreateWebResourceResponse(
            stream,
            200,
            "OK",
            "Content-Type: image/png\r\nX-Content-Type-Options: nosniff");
    }

    /// <summary>
    /// Empty 404 body with the same nosniff header.
    /// </summary>
    private void SetResourceNotFound(CoreWebView2WebResourceRequestedEventArgs args)
    {
        args.Response = _coreWebView2?.Environment.CreateWebResourceResponse(
            Stream.Null,
            404,
            "Not Found",
            "Content-Type: text/plain\r\nX-Content-Type-Options: nosniff");
    }

    /// <summary>
    /// Gate for every message from the page. The source must pass IsTrustedSource. A cancel needs
    /// data.id of 0 or more. A request needs Request mode, an id of 0 or more and a request object.
    /// Anything else is logged and dropped before HandleJsQuery is called.
    /// </summary>
    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!_privacyAuthorizationGate.IsTrustedSource(args.Source))
        {
            _log.Warn("OnWebMessageReceived: rejected untrusted source=" + PrivacyAuthorizationGate.FormatSourceForLog(args.Source));
            return;
        }

        string receivedPayload = args.WebMessageAsJson;
        if (string.IsNullOrEmpty(receivedPayload))
        {
            return;
        }

        try
        {
            JsQuery? query = JsonSerializer.Deserialize<JsQuery>(receivedPayload, _jsonOptions);
            if (query == null)
            {
                _log.Warn($"OnWebMessageReceived: malformed message. query_missing=true payloadLen={receivedPayload.Length}");
                return;
            }
            if (query.Mode == QueryMode.Cancel)
            {
                JsMessage? cancelMessage = query.Data;
                if (cancelMessage == null || cancelMessage.Id < 0L)
                {
                    _log.Warn("OnWebMessageReceived: malformed cancel message. Missing or invalid data.id");
                    return;
                }
                _log.Debug($"[JS→Native] cancel id={cancelMessage.Id}");
                HandleJsQuery(query, args.Source);
                return;
            }
            JsMessage? msg = query.Data;
            if (query.Mode != QueryMode.Request || msg == null || msg.Id < 0L || msg.Request == null)
            {
                string modeText = query.Mode.ToString();
                string idText = msg?.Id.ToString() ?? "missing";
                _log.Warn($"OnWebMessageReceived: malformed request message. mode={modeText} id={idText} payloadLen={receivedPayload.Length}");
                return;
            }
            JsRequest? request = msg.Request;
            // Missing params are logged as "{}". Full params and the raw payload are logged only
            // for SmartShare methods; other methods log only the params length.
            string rawParamsJson = request.Params == null ? "{}" : JsonSerializer.Serialize(request.Params, _jsonOptions);
            if (IsSmartShareMethod(request.Method))
            {
                _log.Info($"[ js -> native call 1] WebMessage received method={request.Method} params_len={rawParamsJson.Length} params={rawParamsJson} raw={receivedPayload}");
            }
            else
            {
                _log.Info($"[JS→Native] method={request.Method} paramsLen={rawParamsJson.Length}");
            }
            HandleJsQuery(query, args.Source);
        }
        catch (JsonException ex)
        {
            _log.Warn($"OnWebMessageReceived: failed to deserialize message. exception_type={ex.GetType().FullName} hresult=0x{ex.HResult:X8} payloadLen={receivedPayload.Length}");
        }
        catch (Exception ex)
        {
            _log.Error($"OnWebMessageReceived: failed to handle message. exception_type={ex.GetType().FullName} hresult=0x{ex.HResult:X8}");
        }
    }

    /// <summary>
    /// Caps log text at 512 characters. A 600-character value becomes its first 512 characters plus
    /// "...", 515 in all.
    /// </summary>
    private static string TruncateForLog(string value)
    {
        if (value.Length > 512)
        {
            return value.Substring(0, 512) + "...";
        }
        return value;
    }

    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Handled is set before the check, so the WebView never opens a popup of its own. https
        // links open in the default browser through the shell, and every other scheme is only
        // logged.
        args.Handled = true;
        if (args.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = args.Uri,
                UseShellExecute = true
            });
            return;
        }
        _log.Warn("OnNewWindowRequested: blocked non-https URI=" + args.Uri);
    }

    /// <summary>
    /// A new document is about to replace the current one. Recording stops and all per-document
    /// state is reset: privacy requests, the navigation gate, the close-handshake subscriptions and
    /// the JS callback ids. Callbacks left from the old page then cannot reach the new page.
    /// </summary>
    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
    {
        VoiceprintRecordingService.Instance.TerminateRecordingAsync(true);
        CancelMiServicePrivacyRequests();
        _privacyWindowOpenedForCurrentNavigation = false;
        _privacyAuthorizationGate.ResetNavigation();
        lock (_pendingPrivacyRequestsSync)
        {
            _pendingPrivacyRequests.Clear();
        }
        _clientWindowCloseHandshake.SubscriptionsCleared();
        _jsCallbackManager.Clear();
        _log.Debug($"WebView navigation starting; cleared deferred requests and subscriptions from the replaced document");
    }

    /// <summary>
    /// async void event handler: every exception is caught here, because an exception escaping
    /// would reach the dispatcher unhandled.
    /// </summary>
    private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        try
        {
            _log.Info($"WebView navigation completed: success={args.IsSuccess}");
            if (args.IsSuccess)
            {
                // Privacy visibility is applied before the update check is requested, and both
                // happen only after a successful navigation.
                await ApplyPrivacyContentVisibilityAsync();
                RequestStartupCheckUpdateAsync();
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Navigation completed privacy state calibration failed");
        }
    }

    /// <summary>
    /// Sets the waiting flag before the attempt, so a later retry (after download or privacy
    /// acceptance) still finds a request to serve.
    /// </summary>
    private Task RequestStartupCheckUpdateAsync()
    {
        Interlocked.Exchange(ref _startupCheckUpdateWaiting, 1);
        return TryStartCheckUpdateAfterMiServicePrivacyAcceptedAsync();
    }

    /// <summary>
    /// Runs one startup update check once both privacy consents are accepted and no download is
    /// running. The semaphore makes attempts run one after another, and waiting is read again after
    /// entering. Example: if MiService privacy is not accepted on the first attempt, the awaited
    /// flag is set and the attempt waits one minute. If privacy is still missing after connecting,
    /// requested is reset and waiting stays 1. A later attempt after acceptance skips the delay,
    /// because it runs at most once.
    /// </summary>
    private async Task TryStartCheckUpdateAfterMiServicePrivacyAcceptedAsync()
    {
        if (Volatile.Read(ref _startupCheckUpdateWaiting) == 0)
        {
            _log.Debug("Skip startup check update because no request is waiting");
            return;
        }

        await _startupCheckUpdateGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _startupCheckUpdateWaiting) == 0)
            {
                return;
            }

            if (!_privacySettingsStore.IsCurrentVersionAccepted())
            {
                _log.Info("Skip startup check update because PC Manager privacy is not accepted");
                return;
            }

            if (Volatile.Read(ref _appUpdateDownloadInProgress) != 0)
            {
                _log.Info("Wait for update download before startup check update");
                return;
            }

            if (!_miServicePrivacyService.IsAccepted())
            {
                _startupCheckUpdateAwaitedMiServicePrivacy = true;
                _log.Info("Wait for MiService privacy before startup check update");
            }

            // The one-minute delay happens while the semaphore is held, so other attempts queue
            // behind it.
            if (_startupCheckUpdateAwaitedMiServicePrivacy && !_startupCheckUpdatePrivacyDelayCompleted)
            {
                _startupCheckUpdatePrivacyDelayCompleted = true;
                _log.Info("Delay startup check update for 60 seconds after MiService privacy accepted");
                await Task.Delay(TimeSpan.FromMinutes(1)).ConfigureAwait(false);
            }

            // Only one attempt gets past this point. The paths below that back off reset it to 0
            // so a later attempt can try again.
            if (Interlocked.Exchange(ref _startupCheckUpdateRequested, 1) != 0)
            {
                _log.Debug("Skip startup check update because it was already requested");
                return;
            }

            try
            {
                SmartShareService smartShare = SmartShareService.Instance;
                if (!smartShare.IsConnected)
                {
                    await smartShare.ConnectAsync(
                        null,
                        (int)SmartShareRpcTimeout.TotalSeconds,
                        CancellationToken.None).ConfigureAwait(false);
                }

                // Both checks are repeated after connecting, because consent or a download may
                // have changed during ConnectAsync.
                if (!_privacySettingsStore.IsCurrentVersionAccepted() || !_miServicePrivacyService.IsAccepted())
                {
                    Interlocked.Exchange(ref _startupCheckUpdateRequested, 0);
                    _log.Info("Wait for privacy authorization after connecting for startup check update");
                    return;
                }

                if (Volatile.Read(ref _appUpdateDownloadInProgress) != 0)
                {
                    Interlocked.Exchange(ref _startupCheckUpdateRequested, 0);
                    _log.Info("Wait for update download that started while connecting");
                    return;
                }

                // Pending is set before the RPC so the manualCheckUpdate reply can show a
                // notification. Waiting is cleared so no further attempt starts.
                Interlocked.Exchange(ref _startupCheckUpdatePending, 1);
                Interlocked.Exchange(ref _startupCheckUpdateWaiting, 0);
                _log.Info("Start check update after both PC Manager and MiService privacy accepted");
                await smartShare.InvokeRawAsync(
                    "smartshare.update.checkUpdateInfo",
                    null,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _startupCheckUpdateRequested, 0);
                _log.Warn("Startup check update failed: " + AppLog.MaskMessage(ex.Message), ex);
            }
        }
        finally
        {
            _startupCheckUpdateGate.Release();
        }
    }

    /// <summary>
    /// Runs the visibility script on the UI thread. InvokeAsync with an async lambda returns an
    /// operation whose result is the inner task. Unwrap makes the caller wait until the script has
    /// actually finished. A missing dispatcher or CoreWebView2 throws.
    /// </summary>
    private async Task ApplyPrivacyContentVisibilityAsync()
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            throw new InvalidOperationException("UI dispatcher is unavailable");
        }

        await dispatcher.InvokeAsync(async () =>
        {
            await (_coreWebView2 ?? throw new InvalidOperationException("CoreWebView2 is unavailable"))
                .ExecuteScriptAsync(PrivacyContentVisibilityGate.CreateApplyScript(IsPrivacyAccepted));
        }).Task.Unwrap();
    }

    /// <summary>
    /// Recording is stopped here as well as on navigation, because a crashed browser process ends
    /// the page without a navigation event.
    /// </summary>
    private void OnBrowserProcessExited(object sender, CoreWebView2BrowserProcessExitedEventArgs args)
    {
        _log.Warn($"WebView browser process exited: {args.BrowserProcessExitKind}");
        VoiceprintRecordingService.Instance.TerminateRecordingAsync(true);
    }

    /// <summary>
    /// Sends a response on the UI thread: directly if already there, otherwise queued with
    /// BeginInvoke. Nothing is sent once dispatcher shutdown has started, and dispatch errors are
    /// logged.
    /// </summary>
    private void PostJsResponse(JsResponse rsp, string? method = null, string? requestParamsJson = null)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            _log.Warn($"PostJsResponse skipped: dispatcher unavailable or shutting down, id={rsp.Id}");
            return;
        }
        try
        {
            if (dispatcher.CheckAccess())
            {
                SendResponseToJs(rsp, method, requestParamsJson);
            }
            else
            {
                dispatcher.BeginInvoke(() => SendResponseToJs(rsp, method, requestParamsJson));
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "PostJsResponse dispatch error");
        }
    }

    /// <summary>
    /// Sends the response only to the newest subscription id registered for exactly this method. It
    /// returns false, without sending, when there is none, and otherwise responds with status 0 and
    /// the raw payload parsed.
    /// </summary>
    private bool PostLatestJsCallbackResponse(string method, string response)
    {
        if (!_jsCallbackManager.GetLatestExactId(method, out long id))
        {
            return false;
        }

        PostJsResponse(new JsResponse
        {
            Id = id,
            Status = 0,
            Response = CreateRawJsResponsePayload(response)
        }, method);
        return true;
    }

    /// <summary>
    /// Reads the battery percent through a business RPC. The policy decides whether this reading
    /// should raise a notification, and only then is it shown. Parse failures show nothing, and
    /// errors are logged.
    /// </summary>
    private async Task CheckCurrentLowBatteryAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the policy check and Show
            // run there.
            if (PerformanceModeProtocol.TryParseBatteryPercent(
                    await new ControlCenterBusinessRpcService().InvokeRawAsync("get_battery_percent", "{}").ConfigureAwait(true),
                    out int percent) &&
                _lowBatteryNotificationPolicy.ObserveBatteryPercent(percent))
            {
                LowBatteryNotificationService.Show();
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "CheckCurrentLowBatteryAsync: failed");
        }
    }
}
