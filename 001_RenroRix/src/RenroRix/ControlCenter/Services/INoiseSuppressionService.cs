/*
 * Microphone and speaker noise suppression. Read-only properties expose the current state, and the
 * async methods refresh or change it, reporting success as a bool. Events announce new on/off
 * states, and the microphone event also carries the mic mode.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

public interface INoiseSuppressionService
{
    string PcModel { get; }
    bool IsExternalMicConnected { get; }
    bool MicNsIsOn { get; }
    NsMicType CurrentMicMode { get; }

    IReadOnlyList<NsMicItemModel> GetMicModes();

    /// <summary>
    /// Refreshes the cached state that the properties above expose, and reports whether the refresh
    /// succeeded.
    /// </summary>
    Task<bool> RefreshAsync(CancellationToken cancellationToken = default);
    Task<bool> HasVoiceprintAsync(CancellationToken cancellationToken = default);
    Task<bool> ToggleMicrophoneNoiseAsync(bool isOn, CancellationToken cancellationToken = default);
    Task<bool> SetMicModeAsync(NsMicType mode, CancellationToken cancellationToken = default);

    bool SpeakerNsIsOn { get; }
    Task<bool> ToggleSpeakerNoiseAsync(bool isOn, CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised with the microphone on/off state and the current mic mode together.
    /// </summary>
    event Action<bool, NsMicType>? MicNoiseStateChanged;
    event Action<bool>? SpeakerNoiseStateChanged;
}
