/*
 * Provides an in-memory INoiseSuppressionService that makes no RPC calls. Each setter logs a
 * warning, updates private fields and raises the matching event, and every task completes
 * synchronously with true. The constructor can start in external-microphone mode or report no
 * voiceprint. Unlike the RPC service, its mode list greys out Single and Multi while the external
 * mode is current.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services
{
    /// <summary>
    /// 降噪服务 Stub（临时实现）
    /// </summary>
    public class NoiseSuppressionServiceStub : INoiseSuppressionService
    {
        public string? PcModel { get; }

        public bool IsExternalMicConnected =>
            NoiseSuppressionPresentationPolicy.IsExternalMicrophoneMode(_currentMicMode);

        public bool MicNsIsOn => _micNsIsOn;
        public NsMicType CurrentMicMode => _currentMicMode;
        public event Action<bool, NsMicType>? MicNoiseStateChanged;

        public bool SpeakerNsIsOn => _speakerNsIsOn;
        public event Action<bool>? SpeakerNoiseStateChanged;

        private bool _micNsIsOn;
        private NsMicType _currentMicMode = NsMicType.Single;
        private bool _speakerNsIsOn;
        private readonly bool _hasVoiceprint;

        /// <summary>
        /// 创建 Stub 实例
        /// </summary>
        /// <param name="pcModel">真实 PC 型号；null 表示 fallback 到 PerformanceModeModelProvider.CurrentModel</param>
        /// <param name="isExternalMicConnected">初始状态是否有外接麦克风</param>
        /// <param name="hasVoiceprint">初始状态是否录制过声纹</param>
        public NoiseSuppressionServiceStub(string? pcModel = null, bool isExternalMicConnected = false, bool hasVoiceprint = true)
        {
            // A null model falls back to the performance-mode provider's current model, which then
            // drives the SmartTrack check in GetMicModes.
            PcModel = pcModel ?? PerformanceModeModelProvider.CurrentModel;
            // Starting with an external microphone also marks microphone suppression as on, so the
            // initial state is External with MicNsIsOn true.
            if (isExternalMicConnected)
            {
                _currentMicMode = NsMicType.External;
                _micNsIsOn = true;
            }
            _hasVoiceprint = hasVoiceprint;
        }

        public IReadOnlyList<NsMicItemModel> GetMicModes()
        {
            // In external mode, Single and Multi are disabled and neither is checked; SmartTrack
            // stays selectable regardless.
            var isExternalMode = NoiseSuppressionPresentationPolicy.IsExternalMicrophoneMode(_currentMicMode);
            var micModes = new List<NsMicItemModel>
            {
                new()
                {
                    MicType = NsMicType.Single,
                    ItemType = NsItemType.DoubleLine,
                    Title = "单人语音降噪",
                    SubTitle = "拾取屏幕正前方的人声，对方听的更清楚",
                    IsDisabled = isExternalMode,
                    Enabled = !isExternalMode && _currentMicMode == NsMicType.Single,
                    IsChecked = !isExternalMode && _currentMicMode == NsMicType.Single,
                },
                new()
                {
                    MicType = NsMicType.Multi,
                    ItemType = NsItemType.DoubleLine,
                    Title = "多人语音降噪",
                    SubTitle = "360度拾取多人声音，远距离收音，对方听的更清楚",
                    IsDisabled = isExternalMode,
                    Enabled = !isExternalMode && _currentMicMode == NsMicType.Multi,
                    IsChecked = !isExternalMode && _currentMicMode == NsMicType.Multi,
                },
            };

            if (DeviceModelConfig.IsControlCenterSmartTrackSupported(PcModel))
            {
                micModes.Add(new NsMicItemModel
                {
                    MicType = NsMicType.SmartTrack,
                    ItemType = NsItemType.DoubleLine,
                    Title = "智能跟踪降噪",
                    SubTitle = "录制声纹后，跟踪拾取录制人的声音，对方听的更清楚",
                    IsDisabled = false,
                    Enabled = _currentMicMode == NsMicType.SmartTrack,
                    IsChecked = _currentMicMode == NsMicType.SmartTrack,
                });
            }

            return micModes;
        }

        public Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
        {
            // Nothing is fetched, so the state set by the constructor is kept as-is.
            return Task.FromResult(true);
        }

        public Task<bool> HasVoiceprintAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(_hasVoiceprint);
        }

        public Task<bool> ToggleMicrophoneNoiseAsync(bool isOn, CancellationToken cancellationToken = default)
        {
            AppLog.Warn($"NoiseSuppression.ToggleMicrophoneNoise isOn={isOn} (RPC not implemented)");
            // The event fires only when the on-state actually changes; passing the current value
            // is a silent success.
            if (_micNsIsOn != isOn)
            {
                _micNsIsOn = isOn;
                // An external mode is kept while toggling, so only the on flag changes; otherwise
                // on means Multi and off means Single.
                if (!NoiseSuppressionPresentationPolicy.IsExternalMicrophoneMode(_currentMicMode))
                {
                    _currentMicMode = isOn ? NsMicType.Multi : NsMicType.Single;
                }
                MicNoiseStateChanged?.Invoke(isOn, _currentMicMode);
            }
            return Task.FromResult(true);
        }

        public Task<bool> SetMicModeAsync(NsMicType mode, CancellationToken cancellationToken = default)
        {
            AppLog.Warn($"NoiseSuppression.SetMicMode mode={mode} (RPC not implemented)");
            // Any mode, including External, is accepted and always turns suppression on, and the
            // event fires even if nothing changed.
            _currentMicMode = mode;
            _micNsIsOn = true;
            MicNoiseStateChanged?.Invoke(true, mode);
            return Task.FromResult(true);
        }

        public Task<bool> ToggleSpeakerNoiseAsync(bool isOn, CancellationToken cancellationToken = default)
        {
            AppLog.Warn($"NoiseSuppression.ToggleSpeakerNoise isOn={isOn} (RPC not implemented)");
            // Unlike the microphone toggle, the speaker event is raised on every call.
            _speakerNsIsOn = isOn;
            SpeakerNoiseStateChanged?.Invoke(isOn);
            return Task.FromResult(true);
        }
    }
}
