/*
 * Supplies localized device-detail text to controls built in code by reading the Strings resource
 * table each time a property is read. Every property passes the nameof of a matching Strings
 * member to Get, so a renamed or removed resource breaks the build instead of failing at run time.
 * Get falls back to the raw key when the resource manager finds no value. Nothing is cached, so a
 * change to Strings.Culture takes effect the next time a property is read.
 */
using RenroRix.Resources;

namespace RenroRix.ControlCenter.Localization;

/// <summary>
/// Resource lookup for controls that are constructed by dependency injection rather than XAML.
/// </summary>
internal static class DeviceDetailText
{
    /// <summary>
    /// Looks the key up for Strings.Culture. When GetString returns null, for example for a key
    /// missing from the resx files, the key itself is returned. A caller therefore never receives
    /// null, and an untranslated entry shows on screen as text like DeviceDetail_RingFind.
    /// </summary>
    public static string Get(string key)
        => Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;

    /// <summary>
    /// Each getter builds its key from the Strings member name. For example,
    /// nameof(Strings.DeviceDetail_CollaborationFunctions) yields
    /// "DeviceDetail_CollaborationFunctions", which is the name the resource manager is queried
    /// with.
    /// </summary>
    public static string CollaborationFunctions => Get(nameof(Strings.DeviceDetail_CollaborationFunctions));
    public static string CastingFunctions => Get(nameof(Strings.DeviceDetail_CastingFunctions));

    public static string CarAutoConnect => Get(nameof(Strings.DeviceDetail_CarAutoConnect));
    public static string CarAutoConnectDescription => Get(nameof(Strings.DeviceDetail_CarAutoConnectDescription));

    public static string EarphoneLeft => Get(nameof(Strings.DeviceDetail_EarphoneLeft));
    public static string EarphoneRight => Get(nameof(Strings.DeviceDetail_EarphoneRight));
    public static string EarphoneCase => Get(nameof(Strings.DeviceDetail_EarphoneCase));
    public static string EarphoneTransparency => Get(nameof(Strings.DeviceDetail_EarphoneTransparency));
    public static string EarphoneAutoConnect => Get(nameof(Strings.DeviceDetail_EarphoneAutoConnect));
    public static string EarphoneAutoConnectDescription => Get(nameof(Strings.DeviceDetail_EarphoneAutoConnectDescription));
    public static string EarphoneWearError => Get(nameof(Strings.DeviceDetail_EarphoneWearError));

    public static string TvCloneCast => Get(nameof(Strings.DeviceDetail_TvCloneCast));
    /// <summary>
    /// The Opened variants are separate resources from the plain cast names, so translating one
    /// label does not translate its counterpart.
    /// </summary>
    public static string TvCloneCastOpened => Get(nameof(Strings.DeviceDetail_TvCloneCastOpened));
    public static string TvWindowCast => Get(nameof(Strings.DeviceDetail_TvWindowCast));
    public static string TvWindowCastOpened => Get(nameof(Strings.DeviceDetail_TvWindowCastOpened));
    public static string TvExtendCast => Get(nameof(Strings.DeviceDetail_TvExtendCast));
    public static string TvExtendCastOpened => Get(nameof(Strings.DeviceDetail_TvExtendCastOpened));
    public static string TvCastExtendDescription => Get(nameof(Strings.DeviceDetail_TvCastExtendDescription));
    /// <summary>
    /// The eight extend-position texts (top, bottom, and top, middle and bottom on each side) are
    /// separate keys for each device kind. The Pad group repeats the same layout under its own
    /// keys.
    /// </summary>
    public static string TvCastExtendPositionTop => Get(nameof(Strings.DeviceDetail_TvCastExtendPositionTop));
    public static string TvCastExtendPositionBottom => Get(nameof(Strings.DeviceDetail_TvCastExtendPositionBottom));
    public static string TvCastExtendPositionLeftTop => Get(nameof(Strings.DeviceDetail_TvCastExtendPositionLeftTop));
    public static string TvCastExtendPositionLeft => Get(nameof(Strings.DeviceDetail_TvCastExtendPositionLeft));
    public static string TvCastExtendPositionLeftBottom => Get(nameof(Strings.DeviceDetail_TvCastExtendPositionLeftBottom));
    public static string TvCastExtendPositionRightTop => Get(nameof(Strings.DeviceDetail_TvCastExtendPositionRightTop));
    public static string TvCastExtendPositionRight => Get(nameof(Strings.DeviceDetail_TvCastExtendPositionRight));
    public static string TvCastExtendPositionRightBottom => Get(nameof(Strings.DeviceDetail_TvCastExtendPositionRightBottom));

    public static string RingFind => Get(nameof(Strings.DeviceDetail_RingFind));
    public static string RingStop => Get(nameof(Strings.DeviceDetail_RingStop));
    public static string Ringing => Get(nameof(Strings.DeviceDetail_Ringing));
    public static string RingFailed => Get(nameof(Strings.DeviceDetail_RingFailed));

    public static string PadCastClone => Get(nameof(Strings.DeviceDetail_PadCastClone));
    public static string PadCastExtend => Get(nameof(Strings.DeviceDetail_PadCastExtend));
    public static string PadCastExtendDescription => Get(nameof(Strings.DeviceDetail_PadCastExtendDescription));
    public static string PadCastExtendPositionTop => Get(nameof(Strings.DeviceDetail_PadCastExtendPositionTop));
    public static string PadCastExtendPositionBottom => Get(nameof(Strings.DeviceDetail_PadCastExtendPositionBottom));
    public static string PadCastExtendPositionLeftTop => Get(nameof(Strings.DeviceDetail_PadCastExtendPositionLeftTop));
    public static string PadCastExtendPositionLeft => Get(nameof(Strings.DeviceDetail_PadCastExtendPositionLeft));
    public static string PadCastExtendPositionLeftBottom => Get(nameof(Strings.DeviceDetail_PadCastExtendPositionLeftBottom));
    public static string PadCastExtendPositionRightTop => Get(nameof(Strings.DeviceDetail_PadCastExtendPositionRightTop));
    public static string PadCastExtendPositionRight => Get(nameof(Strings.DeviceDetail_PadCastExtendPositionRight));
    public static string PadCastExtendPositionRightBottom => Get(nameof(Strings.DeviceDetail_PadCastExtendPositionRightBottom));
    /// <summary>
    /// A new entry needs a matching Strings resource, or its nameof reference will not compile.
    /// </summary>
    public static string PadShare => Get(nameof(Strings.DeviceDetail_PadShare));
}
