/*
 * Chooses which performance modes to offer for a model code, a modern-mode support flag and the
 * power state, and which mode to fall back to. GetVisibleModes tests the groups in a fixed order:
 * P58AndP59, then the modern group, M59A2AndM59A3, M54AndM54S, M59As, and finally the traditional
 * list. RequiresRatedPowerAdapter and GetPowerSaveExitMode repeat that precedence, so their
 * answers agree with the chosen list.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

internal static class PerformanceModeMapping
{
    private const string M59AsModelCode = "TM2417";
    /// <summary>
    /// Membership ignores case but needs the whole string to match, so "tm2409" is found while "
    /// TM2409" with a leading space is not.
    /// </summary>
    private static readonly HashSet<string> ModernModelCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "TM2409",
        "TM2411",
        "TM2424",
        "TM2425",
        "TM2426",
        "TM2427",
        "TM2428",
    };

    private static readonly HashSet<string> M59A2AndM59A3ModelCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "TM2420",
        "TM2421",
    };

    private static readonly HashSet<string> M54AndM54SModelCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "TM2422",
        "TM2423",
    };

    private static readonly HashSet<string> P58AndP59ModelCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "TM2429",
        "TM2430",
    };

    /// <summary>
    /// P58AndP59 lists switch on AC versus battery alone; unlike the other grouped models they
    /// ignore the adapter rating.
    /// </summary>
    private static readonly PerformanceModeValue[] P58AndP59AcModes =
    [
        PerformanceModeValue.Silence,
        PerformanceModeValue.Intelligent,
        PerformanceModeValue.Speed,
    ];

    private static readonly PerformanceModeValue[] P58AndP59DcModes =
    [
        PerformanceModeValue.LongBatteryLife,
        PerformanceModeValue.Intelligent,
        PerformanceModeValue.Speed,
    ];

    private static readonly PerformanceModeValue[] ModernRatedAcModes =
    [
        PerformanceModeValue.Silence,
        PerformanceModeValue.Intelligent,
        PerformanceModeValue.Decepticon,
    ];

    private static readonly PerformanceModeValue[] ModernDcOrNonRatedAcModes =
    [
        PerformanceModeValue.LongBatteryLife,
        PerformanceModeValue.Intelligent,
        PerformanceModeValue.Speed,
    ];

    private static readonly PerformanceModeValue[] M59A2AndM59A3RatedAcModes =
    [
        PerformanceModeValue.Silence,
        PerformanceModeValue.Balance,
        PerformanceModeValue.Speed,
    ];

    private static readonly PerformanceModeValue[] M59A2AndM59A3DcOrNonRatedAcModes =
    [
        PerformanceModeValue.LongBatteryLife,
        PerformanceModeValue.Balance,
        PerformanceModeValue.Speed,
    ];

    private static readonly PerformanceModeValue[] M54AndM54SRatedAcModes =
    [
        PerformanceModeValue.Silence,
        PerformanceModeValue.Intelligent,
        PerformanceModeValue.Speed,
    ];

    private static readonly PerformanceModeValue[] M54AndM54SDcOrNonRatedAcModes =
    [
        PerformanceModeValue.LongBatteryLife,
        PerformanceModeValue.Intelligent,
        PerformanceModeValue.Speed,
    ];

    /// <summary>
    /// Used for any model that lands in no group, including null or blank model strings.
    /// </summary>
    private static readonly PerformanceModeValue[] TraditionalModes =
    [
        PerformanceModeValue.Silence,
        PerformanceModeValue.Balance,
        PerformanceModeValue.Speed,
        PerformanceModeValue.Decepticon,
    ];

    private static readonly PerformanceModeValue[] M59AsModes =
    [
        PerformanceModeValue.Silence,
        PerformanceModeValue.Balance,
        PerformanceModeValue.Speed,
    ];

    /// <summary>
    /// Returns one of the static arrays, so calls that resolve to the same group and power state
    /// get back the same instance.
    /// </summary>
    internal static IReadOnlyList<PerformanceModeValue> GetVisibleModes(
        string? pcModel,
        bool supportsModernModes,
        bool isAcPowerConnected,
        bool? isRatedPowerAdapter)
    {
        // A null rating counts as not rated, and the rating is ignored on battery; e.g. AC with
        // isRatedPowerAdapter null gives false, so TM2420 without modern support gets
        // LongBatteryLife, Balance, Speed.
        var hasRatedPowerAdapter = isAcPowerConnected && isRatedPowerAdapter == true;
        // Checked before the modern group, so a P58AndP59 code keeps its own lists even when
        // supportsModernModes is true.
        if (IsListedModel(pcModel, P58AndP59ModelCodes))
        {
            return isAcPowerConnected ? P58AndP59AcModes : P58AndP59DcModes;
        }

        // When supportsModernModes is true, this branch wins for every remaining model,
        // M59A2AndM59A3 and M54AndM54S codes included.
        if (IsModernModeGroup(pcModel, supportsModernModes))
        {
            return hasRatedPowerAdapter ? ModernRatedAcModes : ModernDcOrNonRatedAcModes;
        }

        if (IsListedModel(pcModel, M59A2AndM59A3ModelCodes))
        {
            return hasRatedPowerAdapter
                ? M59A2AndM59A3RatedAcModes
                : M59A2AndM59A3DcOrNonRatedAcModes;
        }

        if (IsListedModel(pcModel, M54AndM54SModelCodes))
        {
            return hasRatedPowerAdapter
                ? M54AndM54SRatedAcModes
                : M54AndM54SDcOrNonRatedAcModes;
        }

        // A null pcModel fails this comparison and yields TraditionalModes.
        return string.Equals(pcModel, M59AsModelCode, StringComparison.OrdinalIgnoreCase)
            ? M59AsModes
            : TraditionalModes;
    }

    /// <summary>
    /// True exactly for the groups whose GetVisibleModes list switches on hasRatedPowerAdapter;
    /// P58AndP59, M59As and traditional models give false.
    /// </summary>
    internal static bool RequiresRatedPowerAdapter(string? pcModel, bool supportsModernModes)
    {
        return !IsListedModel(pcModel, P58AndP59ModelCodes)
            && (IsModernModeGroup(pcModel, supportsModernModes)
            || IsListedModel(pcModel, M59A2AndM59A3ModelCodes)
            || IsListedModel(pcModel, M54AndM54SModelCodes));
    }

    /// <summary>
    /// Intelligent for the groups whose lists contain it, Balance otherwise, so for the same inputs
    /// the result is in whichever list GetVisibleModes returns, in either power state.
    /// </summary>
    internal static PerformanceModeValue GetPowerSaveExitMode(string? pcModel, bool supportsModernModes)
    {
        return IsListedModel(pcModel, P58AndP59ModelCodes)
            || IsModernModeGroup(pcModel, supportsModernModes)
            || IsListedModel(pcModel, M54AndM54SModelCodes)
            ? PerformanceModeValue.Intelligent
            : PerformanceModeValue.Balance;
    }

    internal static PerformanceModeValue GetPowerRemoveFallbackMode(string? pcModel, bool supportsModernModes)
    {
        return GetPowerSaveExitMode(pcModel, supportsModernModes);
    }

    private static bool IsModernModeGroup(string? pcModel, bool supportsModernModes)
    {
        return supportsModernModes || IsListedModel(pcModel, ModernModelCodes);
    }

    private static bool IsListedModel(string? pcModel, HashSet<string> modelCodes)
    {
        // Null, empty or whitespace models are rejected before the lookup, so they belong to no
        // group.
        return !string.IsNullOrWhiteSpace(pcModel) && modelCodes.Contains(pcModel);
    }
}
