/*
 * Answers a set of WebView script requests inside the app instead of sending them on. It covers
 * MiService privacy queries and popups, the three OSD switches, the function-key settings page,
 * several subscription kinds and home-page snapshots, and it also picks the semaphore and timeout
 * for each RPC method. Each TryHandle method returns false when the method is not its own, so the
 * caller can try another handler. Shared state is kept in lock-guarded collections: the icon
 * caches and pending privacy requests. Subscriptions are stored in _jsCallbackManager, and the
 * Publish and On...Changed methods later reach them by method name through
 * PostJsCallbackResponses.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using RenroRix.ControlCenter.Services;
using RenroRix.Interop;
using RenroRix.Logging;
using RenroRix.Settings;
using RenroRix.Svrc.Business;
using RenroRix.WebView;

namespace RenroRix.Services;

internal partial class WebViewService : IWebViewService
{
    /// <summary>
    /// Records rubbish cleanup icon display names and returns the sanitized response.
    /// </summary>
    private string RememberRubbishCleanupIconNamesAndSanitize(string responseJson)
    {
        // A failed sanitize still clears the cached names, so a list from an earlier response does
        // not outlive a response that could not be read. The returned text is whatever TrySanitize
        // put in its out value.
        if (!RubbishCleanupIconResponse.TrySanitize(responseJson, out var sanitizedJson, out var names))
        {
            lock (_rubbishCleanupIconSync)
            {
                _rubbishCleanupIconNames.Clear();
            }
            _log.Warn("Sanitize rubbish cleanup icon response failed");
            return sanitizedJson;
        }

        // Clear and UnionWith happen under one lock, so code that reads the set under this lock
        // sees either the old set or the full new one, never a mix.
        lock (_rubbishCleanupIconSync)
        {
            _rubbishCleanupIconNames.Clear();
            _rubbishCleanupIconNames.UnionWith(names);
        }
        _log.Debug($"RememberRubbishCleanupIconNames count={names.Count}");
        return sanitizedJson;
    }

    /// <summary>
    /// Records system acceleration item icons and returns the sanitized response.
    /// </summary>
    private string RememberSystemAccelerateIconsAndSanitize(string responseJson)
    {
        // Follows the icon-name pattern: a failed sanitize empties the path map before the
        // sanitized text is returned.
        if (!SystemAccelerateIconResponse.TrySanitize(responseJson, out var sanitizedJson, out var icons))
        {
            lock (_systemAccelerateIconSync)
            {
                _systemAccelerateIconPaths.Clear();
            }
            _log.Warn("Sanitize system accelerate icon response failed");
            return sanitizedJson;
        }

        lock (_systemAccelerateIconSync)
        {
            _systemAccelerateIconPaths.Clear();
            foreach (var icon in icons)
            {
                // The indexer assignment is used instead of Add, so a repeated key overwrites the
                // earlier path instead of throwing partway through the copy.
                _systemAccelerateIconPaths[icon.Key] = icon.Value;
            }
        }

        _log.Debug($"RememberSystemAccelerateIcons count={icons.Count}");
        return sanitizedJson;
    }

    /// <summary>
    /// Handles two methods. get_miservice_privacy_agree answers at once with the stored acceptance.
    /// popup_miservice_privacy registers a cancellation source under the message id and starts the
    /// dialog in the background. Any other method returns false.
    /// </summary>
    private bool TryHandleMiServicePrivacyRequest(JsMessage msg)
    {
        if (msg.Request?.Method == "get_miservice_privacy_agree")
        {
            var accepted = _miServicePrivacyService.IsAccepted();
            PostMiServicePrivacyResponse(msg.Id, accepted);
            if (accepted)
            {
                // An accepted state starts the startup update check in the background.
                // ShowMiServicePrivacyAsync does the same after the user accepts.
                ObserveBackgroundTask(RequestStartupCheckUpdateAsync(), "startup check update after MiService privacy query");
            }
            return true;
        }

        if (msg.Request?.Method != "popup_miservice_privacy")
        {
            return false;
        }

        var cancellation = new CancellationTokenSource();
        CancellationTokenSource? previous = null;
        bool tooMany = false;
        // A repeated id replaces the pending source, and the old source is canceled below. A new
        // id is refused once 256 are pending. For example, with 256 distinct ids waiting, a 257th
        // new id gets an error, while a repeat of an existing id still proceeds because replacing
        // does not grow the count.
        lock (_miServicePrivacyRequestsSync)
        {
            if (_miServicePrivacyRequests.TryGetValue(msg.Id, out previous))
            {
                _miServicePrivacyRequests[msg.Id] = cancellation;
            }
            else if (_miServicePrivacyRequests.Count >= 256)
            {
                tooMany = true;
            }
            else
            {
                _miServicePrivacyRequests.Add(msg.Id, cancellation);
            }
        }

        if (tooMany)
        {
            // This source never reaches ShowMiServicePrivacyAsync, which otherwise owns and
            // disposes it, so it is disposed here.
            cancellation.Dispose();
            PostMiServicePrivacyError(msg.Id, "等待 MiService 隐私授权的请求过多");
            return true;
        }

        // Canceling the earlier source makes its dialog task stop. Because the dictionary now
        // holds the new source, that older task also cannot complete the id, so only the newest
        // popup answers it.
        previous?.Cancel();
        // The task is not awaited. The continuation runs only on a fault, which can come only from
        // code in the catch or finally blocks, since the try body catches every exception.
        _ = ShowMiServicePrivacyAsync(msg.Id, cancellation).ContinueWith(
            task => _log.Error(task.Exception, "ShowMiServicePrivacyAsync unhandled exception"),
            TaskContinuationOptions.OnlyOnFaulted);
        return true;
    }

    /// <summary>
    /// Owns the cancellation source passed in and disposes it on every path once the dialog
    /// finishes, fails or is superseded.
    /// </summary>
    private async Task ShowMiServicePrivacyAsync(long queryId, CancellationTokenSource cancellation)
    {
        try
        {
            var accepted = await _miServicePrivacyService.ShowAuthorizationAsync(cancellation.Token).ConfigureAwait(false);
            // If the request was superseded while the dialog was open, this drops the result and
            // falls into the cancellation catch below.
            cancellation.Token.ThrowIfCancellationRequested();
            // Only a request still registered with this exact source posts a reply, so each id
            // gets at most one answer.
            if (TryCompleteMiServicePrivacyRequest(queryId, cancellation))
            {
                PostMiServicePrivacyResponse(queryId, accepted);
                if (accepted)
                {
                    ObserveBackgroundTask(RequestStartupCheckUpdateAsync(), "startup check update after MiService privacy accepted");
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter swallows only cancellation from this request's own source. Any other
            // OperationCanceledException goes to the general catch and gets an error reply.
            _log.Debug($"MiService privacy authorization wait canceled, id={queryId}");
        }
        catch (Exception ex)
        {
            _log.Warn($"MiService privacy authorization failed, id={queryId}, exception={ex.GetType().Name}, hresult=0x{ex.HResult:X8}");
            // The error reply obeys the same rule as success: it is sent only if this source is
            // still the current one for the id.
            if (TryCompleteMiServicePrivacyRequest(queryId, cancellation))
            {
                PostMiServicePrivacyError(queryId, "MiService 隐私授权窗口打开失败");
            }
        }
        finally
        {
            // TryCompleteMiServicePrivacyRequest has usually removed the entry already. This
            // covers canceled and failed paths, and the identity check keeps a newer request with
            // the same id registered.
            lock (_miServicePrivacyRequestsSync)
            {
                if (_miServicePrivacyRequests.TryGetValue(queryId, out var current) && ReferenceEquals(current, cancellation))
                {
                    _miServicePrivacyRequests.Remove(queryId);
                }
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// The cancellation state, presence of the id and identity of the source are checked together
    /// under the lock. The removal on success is what makes any later completion attempt for the
    /// same source return false.
    /// </summary>
    private bool TryCompleteMiServicePrivacyRequest(long queryId, CancellationTokenSource cancellation)
    {
        lock (_miServicePrivacyRequestsSync)
        {
            if (cancellation.IsCancellationRequested ||
                !_miServicePrivacyRequests.TryGetValue(queryId, out var current) ||
                !ReferenceEquals(current, cancellation))
            {
                return false;
            }

            _miServicePrivacyRequests.Remove(queryId);
            return true;
        }
    }

    private void PostMiServicePrivacyResponse(long queryId, bool accepted)
    {
        // A success reply has status and code 0 and carries MiServicePrivacyResponse serialized
        // with _jsonOptions as its data object.
        var data = JsonSerializer.SerializeToNode(new MiServicePrivacyResponse(accepted), _jsonOptions) as JsonObject;
        PostJsResponse(new JsResponse
        {
            Id = queryId,
            Status = 0,
            Response = new JsResponseContext
            {
                Code = 0,
                Data = data,
                Message = string.Empty,
            },
        });
    }

    private void PostMiServicePrivacyError(long queryId, string message)
    {
        // An error reply has status and code -1, an empty data object, and the given text as its
        // message.
        PostJsResponse(new JsResponse
        {
            Id = queryId,
            Status = -1,
            Response = new JsResponseContext
            {
                Code = -1,
                Data = new JsonObject(),
                Message = message,
            },
        });
    }

    /// <summary>
    /// Serves get, set and register for three switches: the general switch, CapsLock and NumLock.
    /// Methods outside these nine return false. A matched method always returns true, even after a
    /// failure, because the failure is answered with an error reply.
    /// </summary>
    private bool TryHandleOsdRequest(JsMessage msg)
    {
        var method = msg.Request?.Method;
        if (method is not ("get_osd_enabled"
            or "set_osd_enabled"
            or "register_osd_enabled"
            or "get_osd_caps_lock_enabled"
            or "set_osd_caps_lock_enabled"
            or "register_osd_caps_lock_enabled"
            or "get_osd_num_lock_enabled"
            or "set_osd_num_lock_enabled"
            or "register_osd_num_lock_enabled"))
        {
            return false;
        }

        try
        {
            switch (method)
            {
                case "get_osd_enabled":
                {
                    var enabled = _osdSwitchRequestHandler.GetEnabled();
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD switch read locally: enabled={enabled}");
                    return true;
                }
                case "register_osd_enabled":
                {
                    // The handler receives the client's persistent flag, but the callback entry is
                    // always added as persistent. The current value is then sent as the direct
                    // reply.
                    var persistent = msg.Persistent ?? false;
                    var enabled = _osdSwitchRequestHandler.Register(persistent);
                    _jsCallbackManager.Add(method, msg.Id, persistent: true);
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD switch subscription registered: id={msg.Id}, enabled={enabled}");
                    return true;
                }
                case "set_osd_enabled":
                {
                    // Params must be a JsonElement. A missing or differently typed value throws
                    // here and becomes the generic failure reply in the catch below.
                    var paramsElement = msg.Request?.Params is JsonElement element
                        ? element
                        : throw new JsonException("missing params");
                    var payload = JsonSerializer.Deserialize<SetOsdEnabledRequest>(paramsElement, _jsonOptions)
                        ?? throw new JsonException("missing params");
                    // A null btn_switch fails the pattern and is rejected, so false and absent are
                    // never confused.
                    if (payload.BtnSwitch is not { } btnSwitch)
                    {
                        throw new JsonException("btn_switch is required");
                    }

                    // SetEnabled is given PublishOsdEnabled, so register_osd_enabled subscribers
                    // can be pushed the change. This request's own reply is posted after
                    // SetEnabled returns.
                    var enabled = _osdSwitchRequestHandler.SetEnabled(btnSwitch, PublishOsdEnabled);
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD switch updated locally: enabled={enabled}");
                    return true;
                }
                case "get_osd_caps_lock_enabled":
                {
                    var enabled = _osdCapsLockRequestHandler.GetEnabled();
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD CapsLock switch read locally: enabled={enabled}");
                    return true;
                }
                case "register_osd_caps_lock_enabled":
                {
                    var persistent = msg.Persistent ?? false;
                    var enabled = _osdCapsLockRequestHandler.Register(persistent);
                    _jsCallbackManager.Add(method, msg.Id, persistent: true);
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD CapsLock switch subscription registered: id={msg.Id}, enabled={enabled}");
                    return true;
                }
                case "set_osd_caps_lock_enabled":
                {
                    var paramsElement = msg.Request?.Params is JsonElement element
                        ? element
                        : throw new JsonException("missing params");
                    var payload = JsonSerializer.Deserialize<SetOsdEnabledRequest>(paramsElement, _jsonOptions)
                        ?? throw new JsonException("missing params");
                    if (payload.BtnSwitch is not { } btnSwitch)
                    {
                        throw new JsonException("btn_switch is required");
                    }

                    // Same parsing as the general switch. Change notifications go to
                    // register_osd_caps_lock_enabled subscribers.
                    var enabled = _osdCapsLockRequestHandler.SetEnabled(btnSwitch, PublishOsdCapsLockEnabled);
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD CapsLock switch updated locally: enabled={enabled}");
                    return true;
                }
                case "get_osd_num_lock_enabled":
                {
                    var enabled = _osdNumLockRequestHandler.GetEnabled();
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD NumLock switch read locally: enabled={enabled}");
                    return true;
                }
                case "register_osd_num_lock_enabled":
                {
                    var persistent = msg.Persistent ?? false;
                    var enabled = _osdNumLockRequestHandler.Register(persistent);
                    _jsCallbackManager.Add(method, msg.Id, persistent: true);
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD NumLock switch subscription registered: id={msg.Id}, enabled={enabled}");
                    return true;
                }
                case "set_osd_num_lock_enabled":
                {
                    var paramsElement = msg.Request?.Params is JsonElement element
                        ? element
                        : throw new JsonException("missing params");
                    var payload = JsonSerializer.Deserialize<SetOsdEnabledRequest>(paramsElement, _jsonOptions)
                        ?? throw new JsonException("missing params");
                    if (payload.BtnSwitch is not { } btnSwitch)
                    {
                        throw new JsonException("btn_switch is required");
                    }

                    // Same parsing again. Change notifications go to register_osd_num_lock_enabled
                    // subscribers.
                    var enabled = _osdNumLockRequestHandler.SetEnabled(btnSwitch, PublishOsdNumLockEnabled);
                    PostOsdResponse(msg.Id, enabled);
                    _log.Info($"OSD NumLock switch updated locally: enabled={enabled}");
                    return true;
                }
                // The method filter above admits only the nine handled names, so no method reaches
                // this case.
                default:
                    return true;
            }
        }
        catch (Exception ex)
        {
            // Parsing errors and handler errors all end here, and the client gets one fixed error
            // message.
            _log.Warn(ex, $"OSD switch request failed: method={method}, id={msg.Id}");
            PostJsResponse(new JsResponse
            {
                Id = msg.Id,
                Status = -1,
                Response = new JsResponseContext
                {
                    Code = -1,
                    Data = new JsonObject(),
                    Message = "OSD 开关操作失败",
                },
            });
        }

        return true;
    }

    /// <summary>
    /// Pushes one response body to every callback registered under register_osd_enabled. A false
    /// result from PostJsCallbackResponses is logged as having no subscriber.
    /// </summary>
    private void PublishOsdEnabled(bool enabled)
    {
        var responseJson = CreateOsdResponseJson(enabled);
        if (!PostJsCallbackResponses("register_osd_enabled", responseJson))
        {
            _log.Debug($"OSD switch changed without local subscriber: enabled={enabled}");
        }
    }

    private void PublishOsdCapsLockEnabled(bool enabled)
    {
        var responseJson = CreateOsdResponseJson(enabled);
        if (!PostJsCallbackResponses("register_osd_caps_lock_enabled", responseJson))
        {
            _log.Debug($"OSD CapsLock switch changed without local subscriber: enabled={enabled}");
        }
    }

    private void PublishOsdNumLockEnabled(bool enabled)
    {
        var responseJson = CreateOsdResponseJson(enabled);
        if (!PostJsCallbackResponses("register_osd_num_lock_enabled", responseJson))
        {
            _log.Debug($"OSD NumLock switch changed without local subscriber: enabled={enabled}");
        }
    }

    private void PostOsdResponse(long queryId, bool enabled)
    {
        // The string from CreateOsdResponseJson is parsed back into a node, so the direct reply
        // and pushed callbacks share one serialized form.
        PostJsResponse(new JsResponse
        {
            Id = queryId,
            Status = 0,
            Response = JsonNode.Parse(CreateOsdResponseJson(enabled)),
        });
    }

    private static string CreateOsdResponseJson(bool enabled)
    {
        // The switch state is sent as a number: true becomes 1 and false becomes 0 in the data
        // object.
        var data = JsonSerializer.SerializeToNode(new OsdEnabledResponse(enabled ? 1 : 0), _jsonOptions) as JsonObject;
        return JsonSerializer.Serialize(new JsResponseContext
        {
            Code = 0,
            Data = data,
            Message = string.Empty,
        }, _jsonOptions);
    }

    /// <summary>
    /// HOME native 功能键设置请求。
    /// </summary>
    private bool TryHandleFunctionKeyNavigation(JsMessage msg)
    {
        if (msg.Request?.Method != "open_setting_function_key_select")
        {
            return false;
        }

        // The task is discarded. OpenFunctionKeySettingsAsync catches failures of the open call
        // itself and always posts a reply.
        _ = OpenFunctionKeySettingsAsync(msg.Id);
        return true;
    }

    private async Task OpenFunctionKeySettingsAsync(long queryId)
    {
        var opened = false;
        try
        {
            // When the current application is not App, opened stays false and the failure reply is
            // posted.
            if (System.Windows.Application.Current is App app)
            {
                // ConfigureAwait(true) resumes on the captured synchronization context, so the
                // reply below is posted from the context the call started on.
                opened = await app.OpenMainWindowIntentAsync(WebIntent.OpenSettingFunctionKeySelect).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Open function key settings failed");
        }

        // A reply is sent on every path. The data field result mirrors the status: 1 with status 0
        // when the page opened, 0 with status -1 otherwise.
        PostJsResponse(new JsResponse
        {
            Id = queryId,
            Status = opened ? 0 : -1,
            Response = new JsResponseContext
            {
                Code = opened ? 0 : -1,
                Data = new JsonObject
                {
                    ["result"] = opened ? 1 : 0,
                },
                Message = opened ? string.Empty : "打开功能键设置页失败",
            },
        }, "open_setting_function_key_select");
    }

    /// <summary>
    /// Dispatches by method name, and the first match wins. Most handlers always return true, but a
    /// non-persistent voiceprint_record_live returns false and so stays available to other
    /// handlers.
    /// </summary>
    private bool TryHandleLocalSubscription(JsMessage msg)
    {
        if (msg.Request?.Method == "set_acc_home_page_value")
        {
            return HandleAccHomePageValueSubscription(msg);
        }

        if (msg.Request?.Method == "set_driver_home_page_value")
        {
            return HandleDriverHomePageValueSubscription(msg);
        }

        if (msg.Request?.Method == "register_intent")
        {
            return HandleIntentSubscription(msg);
        }

        if (msg.Request?.Method == "register_exit_warn_btn")
        {
            return HandleExitWarningSubscription(msg);
        }

        if (msg.Request?.Method == "voiceprint_record_live")
        {
            return HandleVoiceprintLiveSubscription(msg);
        }

        if (IsBusinessCallbackOnlySubscriptionMethod(msg.Request?.Method))
        {
            return HandleBusinessCallbackOnlySubscription(msg);
        }

        return false;
    }

    private bool HandleVoiceprintLiveSubscription(JsMessage msg)
    {
        // Unlike the other subscription handlers, a non-persistent request is not rejected with an
        // error. It returns false so it can be handled elsewhere.
        if (!(msg.Persistent ?? false))
        {
            return false;
        }

        _jsCallbackManager.Add(msg.Request!.Method!, msg.Id, true);
        // The initial reply is sent only when the internal request was handled and produced text.
        // Otherwise the subscription stays registered with no direct reply.
        if (JsRequestHandler.HandleInternalRequest(msg, out var responseJson) && responseJson != null)
        {
            _log.Debug($"HandleJsRequest response method={msg.Request.Method} resp={Truncate(responseJson, 200)}");
            PostJsResponse(new JsResponse { Id = msg.Id, Status = 0, Response = JsonNode.Parse(responseJson) }, msg.Request.Method);
        }

        return true;
    }

    private bool HandleBusinessCallbackOnlySubscription(JsMessage msg)
    {
        if (!(msg.Persistent ?? false))
        {
            // A non-persistent call gets an error reply but still returns true, so it is not
            // forwarded.
            _log.Warn($"HandleBusinessCallbackOnlySubscription: non-persistent request rejected, method={msg.Request!.Method}, id={msg.Id}");
            PostJsResponse(new JsResponse
            {
                Id = msg.Id,
                Status = -1,
                Response = new JsResponseContext
                {
                    Code = -1,
                    Data = new JsonObject(),
                    Message = "该接口仅支持订阅",
                },
            }, msg.Request.Method);
            return true;
        }

        _jsCallbackManager.Add(msg.Request!.Method!, msg.Id, true);
        // Called without waiting on it. The empty success reply below is posted right away, and
        // data later arrives through the registered callbacks.
        EnsureBusinessCallbackRegistrationAsync();
        PostJsResponse(new JsResponse
        {
            Id = msg.Id,
            Status = 0,
            Response = JsonNode.Parse(CreateEmptySuccessResponseJson()),
        }, msg.Request.Method);
        return true;
    }

    /// <summary>
    /// Four method names, compared exactly and case-sensitively, are accepted only as persistent
    /// subscriptions.
    /// </summary>
    private static bool IsBusinessCallbackOnlySubscriptionMethod(string? method)
    {
        return method == "register_ai_noise_canceling_mode_change"
            || method == "register_spk_noise_canceling_mode_change"
            || method == "register_function_key_changed"
            || method == "register_eye_protection_change";
    }

    private static string CreateEmptySuccessResponseJson()
    {
        // This builder serializes without _jsonOptions, unlike the other response builders, so its
        // property names follow the serializer defaults.
        return JsonSerializer.Serialize(new JsResponseContext
        {
            Code = 0,
            Data = new JsonObject(),
            Message = string.Empty,
        });
    }

    /// <summary>
    /// 推送一次清理主界面的首屏快照。
    /// </summary>
    private void SendCleanHomePageStartupValueOnce()
    {
        // The publisher decides whether the delegate runs. When it does, the snapshot goes to
        // every set_clean_home_page_value callback, not to a single request id.
        _cleanHomePageStartupValuePublisher.TryPublish(
            _cleanHomePageStartupValue,
            value =>
            {
                var responseJson = CreateCleanHomePageValueResponseJson(value);
                PostJsCallbackResponses("set_clean_home_page_value", responseJson);
                _log.Info($"Clean home page startup value published: state={value.State}, value={value.Value}");
            });
    }

    private static string CreateCleanHomePageValueResponseJson(CleanHomePageValue value)
    {
        // The state enum is sent as its integer value, next to the value field.
        var data = JsonSerializer.SerializeToNode(new CleanHomePageValueResponse((int)value.State, value.Value), _jsonOptions) as JsonObject;
        return JsonSerializer.Serialize(new JsResponseContext
        {
            Code = 0,
            Data = data,
            Message = string.Empty,
        }, _jsonOptions);
    }

    private bool HandleAccHomePageValueSubscription(JsMessage msg)
    {
        if (!(msg.Persistent ?? false))
        {
            // A non-persistent request gets an error reply and returns true, so it is not
            // forwarded.
            _log.Warn($"HandleAccHomePageValueSubscription: non-persistent request rejected, id={msg.Id}");
            PostJsResponse(new JsResponse
            {
                Id = msg.Id,
                Status = -1,
                Response = new JsResponseContext
                {
                    Code = -1,
                    Data = new JsonObject(),
                    Message = "系统加速首页状态接口仅支持订阅",
                },
            });
            return true;
        }

        // The startup snapshot, when the publisher releases it, is answered on this request's id,
        // while later updates go through the registered callback.
        _jsCallbackManager.Add("set_acc_home_page_value", msg.Id, true);
        _accHomePageStartupValuePublisher.TryPublish(
            _accHomePageStartupValue,
            value => PostJsResponse(new JsResponse
            {
                Id = msg.Id,
                Status = 0,
                Response = CreateAccHomePageValueResponse(value),
            }));
        return true;
    }

    private bool HandleDriverHomePageValueSubscription(JsMessage msg)
    {
        // A non-persistent request is rejected the same way as on the acceleration home page, but
        // nothing is logged.
        if (!(msg.Persistent ?? false))
        {
            PostJsResponse(new JsResponse
            {
                Id = msg.Id,
                Status = -1,
                Response = new JsResponseContext
                {
                    Code = -1,
                    Data = new JsonObject(),
                    Message = "驱动管理首页状态接口仅支持订阅",
                },
            });
            return true;
        }

        _jsCallbackManager.Add("set_driver_home_page_value", msg.Id, true);
        // Mirrors the acceleration flow: the subscription is registered and then the publisher may
        // answer this id with the startup driver snapshot.
        _driverHomePageStartupValuePublisher.TryPublish(
            _driverHomePageStartupValue,
            value => PostJsResponse(new JsResponse
            {
                Id = msg.Id,
                Status = 0,
                Response = CreateDriverHomePageValueResponse(value),
            }));
        return true;
    }

    private static JsResponseContext CreateDriverHomePageValueResponse(DriverHomePageValue value)
    {
        // Builds the data object by hand with fixed state and value keys, and the state enum is
        // sent as an integer.
        return new JsResponseContext
        {
            Code = 0,
            Data = new JsonObject
            {
                ["state"] = (int)value.State,
                ["value"] = value.Value,
            },
            Message = string.Empty,
        };
    }

    /// <summary>
    /// register_intent 请求。持久订阅会保存 callback 并取出待处理的 intent；
    /// 非持久请求返回 None。
    /// </summary>
    private bool HandleIntentSubscription(JsMessage msg)
    {
        var persistent = msg.Persistent ?? false;
        var intent = WebIntent.None;

        // Registering the callback and taking the pending intent share one lock, so a pending
        // intent goes to exactly one persistent subscriber and is then cleared. Non-persistent
        // requests never consume it.
        lock (_intentSync)
        {
            if (persistent)
            {
                _jsCallbackManager.Add("register_intent", msg.Id, true);
                if (_pendingIntent is { } pendingIntent)
                {
                    intent = pendingIntent;
                    _pendingIntent = null;
                }
            }
        }

        // Posted outside the lock. The intent is None unless a pending intent was just taken.
        PostJsResponse(new JsResponse
        {
            Id = msg.Id,
            Status = 0,
            Response = JsonNode.Parse(CreateIntentResponseJson(intent)),
        });
        _log.Info($"register_intent handled locally: persistent={persistent}, initial={intent}");
        return true;
    }

    private bool HandleExitWarningSubscription(JsMessage msg)
    {
        // Persistent subscriptions stay registered for later switch updates;
        // both kinds receive the current switch once.
        if (msg.Persistent ?? false)
        {
            _jsCallbackManager.Add("register_exit_warn_btn", msg.Id, true);
        }

        // Both persistent and one-off requests receive the current ShowConfirmation value as their
        // direct reply.
        var responseJson = CreateExitWarningResponseJson(_exitConfirmationSettings.ShowConfirmation);
        PostJsResponse(new JsResponse
        {
            Id = msg.Id,
            Status = 0,
            Response = JsonNode.Parse(responseJson),
        });
        return true;
    }

    private static string CreateIntentResponseJson(WebIntent intent)
    {
        // The intent is sent as its integer value, with an empty second field.
        var data = JsonSerializer.SerializeToNode(new IntentResponse((int)intent, string.Empty), _jsonOptions) as JsonObject;
        return JsonSerializer.Serialize(new JsResponseContext
        {
            Code = 0,
            Data = data,
            Message = string.Empty,
        }, _jsonOptions);
    }

    /// <summary>
    /// Pushes the new exit-confirmation value to every register_exit_warn_btn callback, and logs
    /// when none is registered.
    /// </summary>
    private void OnExitConfirmationChanged(bool enabled)
    {
        var responseJson = CreateExitWarningResponseJson(enabled);
        if (!PostJsCallbackResponses("register_exit_warn_btn", responseJson))
        {
            _log.Debug("Exit confirmation setting changed without JS subscriber");
        }
    }

    private static string CreateExitWarningResponseJson(bool enabled)
    {
        var data = JsonSerializer.SerializeToNode(new ExitWarnBtnResponse(enabled), _jsonOptions) as JsonObject;
        return JsonSerializer.Serialize(new JsResponseContext
        {
            Code = 0,
            Data = data,
            Message = string.Empty,
        }, _jsonOptions);
    }

    private static bool ShouldDeferNonPersistentCallback(string method, bool persistent)
    {
        // Only a non-persistent get_rubbish_detail is deferred. For example,
        // ("get_rubbish_detail", false) gives true, and the same method with persistent true gives
        // false.
        return !persistent && method == "get_rubbish_detail";
    }

    private static bool IsExpectedDeferredResponse(string method, string responseJson)
    {
        // Every other method's deferred response is accepted without inspection.
        if (method != "get_rubbish_detail")
        {
            return true;
        }

        try
        {
            // For get_rubbish_detail, the root must be an object whose data is an array. For
            // example, {"data":[]} passes, {"data":{}} fails, a root array makes the cast null and
            // fails, and unparsable text fails through the catch.
            var root = JsonNode.Parse(responseJson) as JsonObject;
            return root?["data"] is JsonArray;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Callback subscription requests handled by the native driver-event router.
    /// </summary>
    private static bool IsDriverEventMethod(string method)
    {
        return SvrcLegacyMethodRegistry.IsCallbackSubscription(method);
    }

    private static SemaphoreSlim SelectRpcSemaphore(string method)
    {
        // The checks run in order, and the first match wins. The two repair methods get their own
        // semaphore before the smart-share, performance-mode and svrc checks are reached. Non-svrc
        // methods share the default semaphore.
        if (method is "repair_mi_service" or "repair_mi_device_service")
        {
            return _rpcMiServiceRepairSemaphore;
        }

        if (IsSmartShareMethod(method))
        {
            return _rpcSmartShareSemaphore;
        }

        if (IsPerformanceModeCoreMethod(method))
        {
            return _rpcPerformanceModeSemaphore;
        }

        if (!IsSvrcMethod(method))
        {
            return _rpcSemaphore;
        }

        return _rpcSvrcSemaphore;
    }

    private static TimeSpan SelectRpcTimeout(string method)
    {
        // The order decides the timeout when several checks match. The repair methods share the
        // app-install timeout, although they use a different semaphore. scan_startup gets its
        // timeout only if no earlier check matched it.
        if (method is "install_app_store" or "install_replacement_assistant" or "install_remote_control" or "repair_mi_service" or "repair_mi_device_service")
        {
            return DownloadableAppInstallRpcTimeout;
        }

        if (method == "request_login")
        {
            return LoginRpcTimeout;
        }

        if (IsSmartShareMethod(method))
        {
            return SmartShareRpcTimeout;
        }

        if (IsIotMethod(method))
        {
            return IotRpcTimeout;
        }

        if (IsRemoteControlMethod(method))
        {
            return RemoteControlRpcTimeout;
        }

        if (IsPerformanceModeCoreMethod(method))
        {
            return PerformanceModeRpcTimeout;
        }

        if (SvrcLegacyMethodRegistry.IsPcInfoMethod(method))
        {
            return PcInfoRpcTimeout;
        }

        if (method == "scan_startup")
        {
            return StartupScanRpcTimeout;
        }

        if (!IsSvrcMethod(method))
        {
            return DefaultRpcTimeout;
        }

        return SvrcRpcTimeout;
    }

    private static bool IsPerformanceModeCoreMethod(string method)
    {
        // Exact, case-sensitive name matches. The IoT and remote-control checks below match by
        // prefix and ignore case.
        return method is
            "get_workLoad_mode"
            or "set_workLoad_mode"
            or "get_workLoad_mode_decepticon_enable"
            or "get_turbo_engine_enable"
            or "get_first_set_powersave"
            or "register_turbo_engine_changed"
            or "register_workLoad_mode_change"
            or "set_turbo_engine"
            or "is_support_longbatterylife_and_intelligent";
    }

    private static bool IsSvrcMethod(string method)
    {
        return SvrcLegacyMethodRegistry.IsSvrcMethod(method);
    }

    private static bool IsIotMethod(string method)
    {
        // The prefix is compared ordinally, ignoring case, so any casing of the prefix counts as
        // an IoT method.
        return method.StartsWith(IotMethodPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRemoteControlMethod(string method)
    {
        return method.StartsWith(RemoteControlMethodPrefix, StringComparison.OrdinalIgnoreCase);
    }
}
