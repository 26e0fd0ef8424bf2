/*
 * Decides, for a PC model string, which control-center functions are shown by default or offered
 * as editable, and which camera and audio features that model supports. A dictionary keyed by
 * model gives a pair of function lists, with one shared pair for unknown or blank models. Separate
 * case-insensitive sets answer the yes/no feature checks. The smart-track voiceprint version is
 * chosen from the two versioned sets, and the combined smart-track set is copied from them once
 * when the class initializes.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.MeetingAssistant;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace RenroRix.ControlCenter.Models;

public static class DeviceModelConfig
{
    /// <summary>
    /// This is both the answer for unlisted models and the base for derived entries, so it must
    /// stay above the dictionary. Static fields initialize in textual order, so it would still be
    /// null while the dictionary is built otherwise.
    /// </summary>
    private static readonly ControlCenterFunctionConfig FallbackControlCenterFunctionConfig = new(
        DefaultFunctions:
        [
            FunctionType.LanviRa,
            FunctionType.Miracast,
            FunctionType.SmartShareDesktop,
            FunctionType.HotSpotShare,
            FunctionType.KeyboardMouseShare,
            FunctionType.Clipboard,
            FunctionType.NoiseReduction,
            FunctionType.SubtitleTranscription,
            FunctionType.ElteriaApp,
            FunctionType.BratelixAISearch,
            FunctionType.EyeProtection,
            FunctionType.ScreenShot
        ],
        EditableFunctions:
        [
            FunctionType.Calc,
            FunctionType.Notebook,
            FunctionType.TaskManager,
            FunctionType.Recorder,
            FunctionType.Magnifier,
            FunctionType.LiveCaption,
            FunctionType.SystemOptimization,
            FunctionType.SystemAccelerate,
            FunctionType.PcCleaner
        ]);

    /// <summary>
    /// Keys ignore case. Two keys share the fallback instance itself, and the third is derived from
    /// it. ScreenShot is removed from the 12 defaults and ScreenTouch is appended, leaving 12.
    /// ScreenShot is added to the editable list, giving 10.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ControlCenterFunctionConfig> ControlCenterFunctionConfigs = new Dictionary<string, ControlCenterFunctionConfig>(StringComparer.OrdinalIgnoreCase)
    {
        ["TM2429"] = FallbackControlCenterFunctionConfig,
        ["TM2430"] = FallbackControlCenterFunctionConfig,

        ["TM2424"] = new ControlCenterFunctionConfig(
            DefaultFunctions:
            [
                .. FallbackControlCenterFunctionConfig.DefaultFunctions.Where(x => x != FunctionType.ScreenShot),
                FunctionType.ScreenTouch
            ],
            EditableFunctions:
            [
                .. FallbackControlCenterFunctionConfig.EditableFunctions,
                FunctionType.ScreenShot
            ])
    };

    public static ControlCenterFunctionConfig GetControlCenterFunctionConfig(string? pcModel)
    {
        // Only this method trims its input. The Is... checks below compare the raw string, so a
        // model with surrounding spaces finds its entry here but not in the feature sets.
        var normalizedPcModel = pcModel?.Trim();

        // Null, empty and whitespace-only input are all empty after trimming and get the fallback,
        // as does any model missing from the dictionary.
        if (string.IsNullOrEmpty(normalizedPcModel) || !ControlCenterFunctionConfigs.TryGetValue(normalizedPcModel, out var config))
            return FallbackControlCenterFunctionConfig;

        return config;
    }

    public sealed record ControlCenterFunctionConfig(
        IReadOnlyList<FunctionType> DefaultFunctions,
        IReadOnlyList<FunctionType> EditableFunctions)
    {
        /// <summary>
        /// A function counts as supported if it appears in either list; both lists are scanned
        /// linearly.
        /// </summary>
        public bool Supports(FunctionType type) =>
            DefaultFunctions.Contains(type) || EditableFunctions.Contains(type);
    }

    /// <summary>
    /// 人像居中支持列表
    /// </summary>
    public static readonly HashSet<string> PortraitCenterSupport = new(StringComparer.OrdinalIgnoreCase)
    {
        "TM2205",
    };

    /// <summary>
    /// 降噪支持列表
    /// </summary>
    public static readonly HashSet<string> NoiseReductionSupport = new(StringComparer.OrdinalIgnoreCase)
    {
       
        // Zaldenor PadPro 系列
        "TM2205","TM2305","TM2303","TM2301","TM2309","TM2307",
        // Zaldenor Pad Pro 2
        "TM2401","TM2403",
        // Zaldenor Pad SE8
        "TM2409",
        // Zaldenor Pad 2 Pro 12.1
        "TM2411","TM2413","TM2415","TM2417","TM2419","TM2420","TM2421","TM2424","TM2425","TM2426",
        // Zaldenor Pad2 12.1,Zaldenor Pad2 Pro 14
        "TM2427","TM2428","TM2429","TM2430"
    };

    /// <summary>
    /// 智能调焦1.0适配设备列表（自动对焦 + 手动对焦）
    /// </summary>
    public static readonly HashSet<string> SmartTrackV10Support = new(StringComparer.OrdinalIgnoreCase)
    {
        // Zaldenor Pad2 Pro 14
        "TM2429","TM2430"
    };

    /// <summary>
    /// 智能调焦2.0适配设备列表（自动对焦，支持控制中心）
    /// </summary>
    public static readonly HashSet<string> SmartTrackV11Support = new(StringComparer.OrdinalIgnoreCase)
    {
        // Zaldenor PadPro 15
        "TM2309", "TM2307",
        // Zaldenor PadSE 8
        "TM2409", "TM2411",
        // Zaldenor Pad2 12.1,Zaldenor Pad2 Pro 12.1,Zaldenor Pad2 Pro 14
        "TM2424", "TM2425", "TM2426", "TM2427", "TM2428",
    };

    /// <summary>
    /// 智能调焦支持列表（1.0 + 2.0）
    /// </summary>
    public static readonly HashSet<string> SmartTrackSupport = new(
        SmartTrackV10Support.Concat(SmartTrackV11Support), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 实时字幕支持列表
    /// </summary>
    public static readonly HashSet<string> SubtitleTranscriptionSupport = new(StringComparer.OrdinalIgnoreCase)
    {
        // Zaldenor PadPro 系列
        "TM2205","TM2305","TM2303","TM2301","TM2309","TM2307",
        // Zaldenor Pad Pro 2
        "TM2401","TM2403",
        // Zaldenor Pad SE8
        "TM2409",
        // Zaldenor Pad 2 Pro 12.1
        "TM2411","TM2413","TM2415","TM2417","TM2419","TM2420","TM2421","TM2424","TM2425","TM2426",
        // Zaldenor Pad2 12.1,Zaldenor Pad2 Pro 14
        "TM2427","TM2428","TM2429","TM2430"
    };

    /// <summary>
    /// NFC 分享支持列表
    /// </summary>
    public static readonly HashSet<string> NfcShareSupport = new(StringComparer.OrdinalIgnoreCase)
    {
        // Zaldenor Pad2 Pro 12.1
        "TM2424","TM2425","TM2426"
    };
    /// <summary>
    /// Each Is... check returns false for null or empty input before touching its set; otherwise it
    /// does a case-insensitive membership test.
    /// </summary>
    public static bool IsPortraitCenterSupported(string? pcModel) =>
        !string.IsNullOrEmpty(pcModel) && PortraitCenterSupport.Contains(pcModel);

    public static bool IsNoiseReductionSupported(string? pcModel) =>
        !string.IsNullOrEmpty(pcModel) && NoiseReductionSupport.Contains(pcModel);

    /// <summary>
    /// Tests the union of both smart-track versions. That union is a copy made at type
    /// initialization, so adding to the versioned sets afterwards does not change this result.
    /// </summary>
    public static bool IsSmartTrackSupported(string? pcModel) =>
        !string.IsNullOrEmpty(pcModel) && SmartTrackSupport.Contains(pcModel);

    public static bool IsSubtitleTranscriptionSupported(string? pcModel) =>
        !string.IsNullOrEmpty(pcModel) && SubtitleTranscriptionSupport.Contains(pcModel);

    public static bool IsNfcShareSupported(string? pcModel) =>
        !string.IsNullOrEmpty(pcModel) && NfcShareSupport.Contains(pcModel);

    /// <summary>
    /// Only version-2.0 models qualify here, so models that are only in the 1.0 set return false.
    /// </summary>
    public static bool IsControlCenterSmartTrackSupported(string? pcModel) => 
        !string.IsNullOrEmpty(pcModel) && SmartTrackV11Support.Contains(pcModel);

    public static VoiceprintRecordingVersion GetSmartTrackVoiceprintVersion(string? pcModel)
    {
        if (string.IsNullOrEmpty(pcModel)) return VoiceprintRecordingVersion.Unknown;
        // The 1.0 set is checked first. The two sets share no model, so this order matters only if
        // a model is listed in both.
        if (SmartTrackV10Support.Contains(pcModel)) return VoiceprintRecordingVersion.V10;
        if (SmartTrackV11Support.Contains(pcModel)) return VoiceprintRecordingVersion.V11;
        // A model listed in neither set reports Unknown, the same as blank input.
        return VoiceprintRecordingVersion.Unknown;
    }
}
