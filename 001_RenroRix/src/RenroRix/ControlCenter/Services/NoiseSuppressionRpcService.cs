/*
 * Keeps the control center's microphone and speaker noise-suppression state in step with a
 * meeting-assistant backend reached over JSON RPC, and raises events whenever that state is
 * applied. Every outgoing call goes through InvokeAsync. Every reply or pushed notification is
 * parsed by a Try or Handle method that requires an integer code of 0 before it writes the
 * properties and publishes. Microphone set calls register with a pending-set arbiter before
 * sending, so a push report that arrives mid-request can be suppressed, and a reply to a call that
 * no longer owns the arbiter is not applied. Backend mode integers are translated both ways by
 * ToMicMode and ToRpcMode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RenroRix.ControlCenter.Models;
using RenroRix.Interop;
using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.Services
{
    public sealed class NoiseSuppressionRpcService : INoiseSuppressionService
    {
        /// <summary>
        /// The single shared instance; the private constructor means all callers see the same state
        /// and the same event subscribers.
        /// </summary>
        public static NoiseSuppressionRpcService Instance { get; } = new NoiseSuppressionRpcService();

        private static readonly AppLogger Log = AppLog.For<NoiseSuppressionRpcService>();
        /// <summary>
        /// Upper bound for each RPC. InvokeAsync combines it with the caller's token, so whichever
        /// fires first cancels the call.
        /// </summary>
        private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Assigned only by a successful RefreshAsync, so it stays null until then; GetMicModes
        /// passes whatever it holds to the SmartTrack device check.
        /// </summary>
        public string? PcModel { get; private set; }
        public bool IsExternalMicConnected => NoiseSuppressionPresentationPolicy.IsExternalMicrophoneMode(CurrentMicMode);
        public bool MicNsIsOn { get; private set; }
        /// <summary>
        /// Starts as Single. External has no entry in GetMicModes, so while External is current no
        /// item is checked.
        /// </summary>
        public NsMicType CurrentMicMode { get; private set; } = NsMicType.Single;
        public event Action<bool, NsMicType>? MicNoiseStateChanged;
        public bool SpeakerNsIsOn { get; private set; }
        public event Action<bool>? SpeakerNoiseStateChanged;

        /// <summary>
        /// Shared by both microphone set paths and the push handler. Each set call takes a sequence
        /// from Begin and checks Owns after the await before touching state.
        /// </summary>
        private readonly PendingMicSetArbiter _micSetArbiter = new();

        private NoiseSuppressionRpcService() { }

        public IReadOnlyList<NsMicItemModel> GetMicModes()
        {
            // Enabled and IsChecked both mirror CurrentMicMode, so at most one item is checked; a
            // fresh list is built on each call.
            var micModes = new List<NsMicItemModel>
            {
                new()
                {
                    MicType = NsMicType.Single,
                    ItemType = NsItemType.DoubleLine,
                    Title = "单人语音降噪",
                    SubTitle = "拾取屏幕正前方的人声，对方听的更清楚",
                    IsDisabled = false,
                    Enabled = CurrentMicMode == NsMicType.Single,
                    IsChecked = CurrentMicMode == NsMicType.Single,
                },
                new()
                {
                    MicType = NsMicType.Multi,
                    ItemType = NsItemType.DoubleLine,
                    Title = "多人语音降噪",
                    SubTitle = "360度拾取多人声音，远距离收音，对方听的更清楚",
                    IsDisabled = false,
                    Enabled = CurrentMicMode == NsMicType.Multi,
                    IsChecked = CurrentMicMode == NsMicType.Multi,
                },
            };

            // SmartTrack is appended third, and only when the device check accepts the current
            // PcModel.
            if (DeviceModelConfig.IsControlCenterSmartTrackSupported(PcModel))
            {
                micModes.Add(new NsMicItemModel
                {
                    MicType = NsMicType.SmartTrack,
                    ItemType = NsItemType.DoubleLine,
                    Title = "智能跟踪降噪",
                    SubTitle = "录制声纹后，跟踪拾取录制人的声音，对方听的更清楚",
                    IsDisabled = false,
                    Enabled = CurrentMicMode == NsMicType.SmartTrack,
                    IsChecked = CurrentMicMode == NsMicType.SmartTrack,
                });
            }

            return micModes;
        }

        public async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
        {
            Log.Info("Refresh noise suppression settings from meeting assistant");
            // Any exception thrown by the RPC call itself is not caught here and reaches the
            // caller; only a malformed or failed reply yields false.
            var resp = await InvokeAsync("get_meeting_assistant_settings", "{}", cancellationToken).ConfigureAwait(false);
            if (!TryApplyMeetingSettings(resp))
                return false;

            return true;
        }

        public async Task<bool> ToggleMicrophoneNoiseAsync(bool isOn, CancellationToken cancellationToken = default)
        {
            // Turning on always selects Multi, which is RPC mode 2. Turning off sends 0, which
            // ToMicMode reads back as Single and IsDisabledMode treats as off.
            var mode = isOn ? ToRpcMode(NsMicType.Multi) : 0;
            // Registers the mode being sent before the request leaves, so the push handler can
            // consult the arbiter while this request is pending.
            var setSeq = _micSetArbiter.Begin(mode);
            try
            {
                var resp = await InvokeAsync("set_ai_noise_canceling_mode", $"{{\"mode\":{mode}}}", cancellationToken).ConfigureAwait(false);
                // Only the code is checked, and the new state comes from isOn rather than from the
                // reply. A parse failure throws into the catch below.
                if (IsSuccessResponse(JsonNode.Parse(resp) as JsonObject))
                {
                    // If another set call has taken over the arbiter meanwhile, this reply is
                    // dropped without touching state and true is returned.
                    if (!_micSetArbiter.Owns(setSeq)) return true;
                    MicNsIsOn = isOn;
                    CurrentMicMode = isOn ? NsMicType.Multi : NsMicType.Single;
                    PublishMicState();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "ToggleMicrophoneNoiseAsync failed");
            }

            // Reached on a non-zero code or an exception. The pending set is cleared only while
            // this call still owns it.
            if (!_micSetArbiter.Owns(setSeq)) return true;
            _micSetArbiter.TryClear(setSeq);
            return false;
        }

        public async Task<bool> HasVoiceprintAsync(CancellationToken cancellationToken = default)
        {
            var resp = await InvokeAsync("get_enroll_train_data", "{}", cancellationToken).ConfigureAwait(false);
            return TryReadVoiceprintResult(resp);
        }

        public async Task<bool> SetMicModeAsync(NsMicType mode, CancellationToken cancellationToken = default)
        {
            // Unlike ToggleMicrophoneNoiseAsync, this path checks ownership right after the await
            // and before the reply is parsed.
            var rpcMode = ToRpcMode(mode);
            var setSeq = _micSetArbiter.Begin(rpcMode);
            try
            {
                var resp = await InvokeAsync("set_ai_noise_canceling_mode", $"{{\"mode\":{rpcMode}}}", cancellationToken).ConfigureAwait(false);
                if (!_micSetArbiter.Owns(setSeq)) return true;

                // On code 0 the requested mode is applied as-is with suppression on; the reply's
                // data is ignored.
                var success = TryApplyMicrophoneResponse(resp, true, mode);
                if (!success)
                    _micSetArbiter.TryClear(setSeq);
                return success;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "SetMicModeAsync failed");
                // Same ownership rule as the success path: a superseded call reports true and
                // leaves the arbiter alone.
                if (!_micSetArbiter.Owns(setSeq)) return true;
                _micSetArbiter.TryClear(setSeq);
                return false;
            }
        }

        public async Task<bool> ToggleSpeakerNoiseAsync(bool isOn, CancellationToken cancellationToken = default)
        {
            // The flag is sent as a JSON boolean, e.g. {"on":true}; bool.ToString gives "True",
            // hence the lower-casing.
            var resp = await InvokeAsync(
                "set_spk_noise_canceling_mode",
                $"{{\"on\":{isOn.ToString().ToLowerInvariant()}}}",
                cancellationToken).ConfigureAwait(false);

            return TryApplySpeakerResponse(resp, isOn);
        }

        public bool HandleMicrophoneNoiseStateChanged(string responseJson)
        {
            try
            {
                if (JsonNode.Parse(responseJson) is not JsonObject root ||
                    root["data"] is not JsonObject data ||
                    !IsSuccessResponse(root))
                {
                    return false;
                }

                // Accepts either key, preferring microphone_noise_canceling when both are present.
                var modeNode = data["microphone_noise_canceling"] ?? data["ai_noise_canceling_mode"];
                if (modeNode is null) return false;

                // A non-integer value becomes null, which is still passed to the arbiter rather
                // than rejected.
                var reportedMode = (modeNode as JsonValue)?.TryGetValue<int>(out var mode) == true ? mode : (int?)null;
                // Lets the arbiter drop reports it judges stale while a set is pending, so they
                // neither change state nor raise the event.
                if (_micSetArbiter.ShouldSuppressMicReport(reportedMode))
                {
                    Log.Warn($"Suppress stale mic report during pending set: reported={reportedMode?.ToString() ?? "?"}");
                    return false;
                }

                // The on-state is resolved before the mode is updated, so the previous
                // CurrentMicMode is the fallback for values ToMicMode does not recognise.
                MicNsIsOn = ResolveMicNsIsOn(modeNode, MicNsIsOn, CurrentMicMode);
                CurrentMicMode = ToMicMode(modeNode, CurrentMicMode);
                PublishMicState();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "HandleMicrophoneNoiseStateChanged failed");
                return false;
            }
        }

        public bool HandleSpeakerNoiseStateChanged(string responseJson)
        {
            try
            {
                if (JsonNode.Parse(responseJson) is not JsonObject root ||
                    root["data"] is not JsonObject data ||
                    !IsSuccessResponse(root))
                {
                    return false;
                }

                // A missing value, or one that is neither boolean nor integer, keeps the current
                // speaker state, but the event is still raised.
                SpeakerNsIsOn = ToBool(data["spk_noise_canceling_mode"], SpeakerNsIsOn);
                PublishSpeakerState();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "HandleSpeakerNoiseStateChanged failed");
                return false;
            }
        }

        /// <summary>
        /// A new client is created and disposed for each call. The linked source cancels on either
        /// the caller's token or the 10-second timeout.
        /// </summary>
        private static async Task<string> InvokeAsync(string method, string requestJson, CancellationToken cancellationToken)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RpcTimeout);

            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
            return await rpc.InvokeJsonAsync(method, requestJson, timeoutCts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Full-state apply used by RefreshAsync. Unlike the push handlers, it sets every property
        /// and publishes both events.
        /// </summary>
        private bool TryApplyMeetingSettings(string responseJson)
        {
            try
            {
                if (JsonNode.Parse(responseJson) is not JsonObject root ||
                    root["data"] is not JsonObject data ||
                    !IsSuccessResponse(root))
                {
                    return false;
                }

                var modeNode = data["ai_noise_canceling_mode"];
                // A model value that is present but not a string throws here, before any property
                // is written, so the whole refresh returns false.
                PcModel = data["model"]?.GetValue<string>();
                // Here the mode is set first with Single as fallback, so an unrecognised value
                // resets to Single and ResolveMicNsIsOn then uses that new mode. A missing speaker
                // value likewise resets to off.
                CurrentMicMode = ToMicMode(modeNode, NsMicType.Single);
                MicNsIsOn = ResolveMicNsIsOn(modeNode, MicNsIsOn, CurrentMicMode);
                SpeakerNsIsOn = ToBool(data["spk_noise_canceling_mode"], false);
                PublishMicState();
                PublishSpeakerState();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "TryApplyMeetingSettings failed");
                return false;
            }
        }

        private bool TryApplyMicrophoneResponse(string responseJson, bool fallbackIsOn, NsMicType fallbackMode)
        {
            try
            {
                if (JsonNode.Parse(responseJson) is not JsonObject root || !IsSuccessResponse(root))
                    return false;

                MicNsIsOn = fallbackIsOn;
                CurrentMicMode = fallbackMode;
                PublishMicState();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "TryApplyMicrophoneResponse failed");
                return false;
            }
        }

        private bool TryApplySpeakerResponse(string responseJson, bool fallbackIsOn)
        {
            try
            {
                if (JsonNode.Parse(responseJson) is not JsonObject root || !IsSuccessResponse(root))
                    return false;

                // Prefers the backend's reported value. With no data object, or an unreadable
                // value, the requested state is assumed.
                if (root["data"] is JsonObject data)
                    SpeakerNsIsOn = ToBool(data["spk_noise_canceling_mode"], fallbackIsOn);
                else
                    SpeakerNsIsOn = fallbackIsOn;

                PublishSpeakerState();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "TryApplySpeakerResponse failed");
                return false;
            }
        }

        /// <summary>
        /// Handlers run synchronously on whichever thread resumed the awaited RPC; after
        /// ConfigureAwait(false) that need not be the UI thread.
        /// </summary>
        private void PublishMicState() => MicNoiseStateChanged?.Invoke(MicNsIsOn, CurrentMicMode);
        private void PublishSpeakerState() => SpeakerNoiseStateChanged?.Invoke(SpeakerNsIsOn);

        private static bool TryReadVoiceprintResult(string responseJson)
        {
            try
            {
                // A missing piece, a non-zero code or any result other than integer 1 gives false.
                // Parse errors are logged and also give false.
                return JsonNode.Parse(responseJson) is JsonObject root &&
                       root["data"] is JsonObject data &&
                       IsSuccessResponse(root) &&
                       data["result"] is JsonValue value &&
                       value.TryGetValue<int>(out var result) &&
                       result == 1;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "TryReadVoiceprintResult failed");
                return false;
            }
        }

        /// <summary>
        /// An absent, string-typed or non-zero code counts as failure, and a null root yields
        /// false.
        /// </summary>
        private static bool IsSuccessResponse(JsonObject? root) =>
            root?["code"] is JsonValue code && code.TryGetValue<int>(out var value) && value == 0;

        /// <summary>
        /// Mode 0 is the off value sent by ToggleMicrophoneNoiseAsync.
        /// </summary>
        private static bool IsDisabledMode(JsonNode node) =>
            (node as JsonValue)?.TryGetValue<int>(out var value) == true && value == 0;

        /// <summary>
        /// A missing node keeps the current on-state. Otherwise the decision is delegated to the
        /// presentation policy with the mapped mode and whether the raw value was 0.
        /// </summary>
        private static bool ResolveMicNsIsOn(JsonNode? modeNode, bool currentIsOn, NsMicType fallbackMode)
        {
            if (modeNode is null)
                return currentIsOn;

            return NoiseSuppressionPresentationPolicy.ResolveMicNoiseState(
                ToMicMode(modeNode, fallbackMode),
                IsDisabledMode(modeNode),
                currentIsOn);
        }

        /// <summary>
        /// Accepts JSON booleans or integers, e.g. 1 gives true and 0 gives false; strings and
        /// other shapes return the fallback.
        /// </summary>
        private static bool ToBool(JsonNode? node, bool fallback = false)
        {
            if (node is JsonValue value)
            {
                if (value.TryGetValue<bool>(out var boolValue))
                    return boolValue;
                if (value.TryGetValue<int>(out var intValue))
                    return intValue != 0;
            }

            return fallback;
        }

        /// <summary>
        /// Both 0 (off) and 1 map to Single, so off is not a distinct mode. Values outside 0 to 4,
        /// and non-integers, keep the fallback.
        /// </summary>
        private static NsMicType ToMicMode(JsonNode? node, NsMicType fallback = NsMicType.Single) =>
            node is JsonValue value && value.TryGetValue<int>(out var mode)
                ? mode switch
                {
                    0 => NsMicType.Single,
                    1 => NsMicType.Single,
                    2 => NsMicType.Multi,
                    3 => NsMicType.External,
                    4 => NsMicType.SmartTrack,
                    _ => fallback,
                }
                : fallback;

        /// <summary>
        /// Inverse of ToMicMode for the four known modes; any other enum value is sent as 1, and 0
        /// is never produced here.
        /// </summary>
        private static int ToRpcMode(NsMicType mode) =>
            mode switch
            {
                NsMicType.Single => 1,
                NsMicType.Multi => 2,
                NsMicType.External => 3,
                NsMicType.SmartTrack => 4,
                _ => 1,
            };
    }
}
