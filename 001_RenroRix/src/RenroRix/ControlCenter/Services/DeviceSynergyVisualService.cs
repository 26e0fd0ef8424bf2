using System.IO;
using System.Windows;
using System.Windows.Media;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Models;
using RenroRix.Resources;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Icon and text of the synergy stage (desktop, pad share/cast, TV cast, camera, hotspot) shown on a device card.
/// The first active state in the order below wins.
/// </summary>
internal static class DeviceSynergyVisualService
{
    private const double IconSize = 16;

    private static readonly (DeviceSynergyState State, string? IconFile)[] Stages =
    [
        (DeviceSynergyState.PhoneScreen, "SmartShareDesktop_Opened.svg"),
        (DeviceSynergyState.TVCastClone, "CloneCastToTV_Opened.svg"),
        (DeviceSynergyState.TVCastExtend, "ExtendCastToTV_Opened.svg"),
        (DeviceSynergyState.TVCastWindow, "WindowCastToTV_Opened.svg"),
        (DeviceSynergyState.PadCastClone, "PadCastClone_Opened.svg"),
        (DeviceSynergyState.PadCastExtend, "PadCastExtend_Opened.svg"),
        (DeviceSynergyState.PadShare, "KeyboardMouseShare_Opened.svg"),
        (DeviceSynergyState.CameraSynthesis, null),
        (DeviceSynergyState.NetCollab, null)
    ];

    public static bool IsVisible(DeviceSynergyStage stage) => ResolveState(stage) != DeviceSynergyState.None;

    public static ImageSource? ResolveIcon(DeviceSynergyStage stage)
    {
        DeviceSynergyState state = ResolveState(stage);
        string? iconFile = Stages.FirstOrDefault(item => item.State == state).IconFile;
        if (iconFile is null)
        {
            return null;
        }

        string path = SvgIconConverter.GetIconPath(iconFile, "Dark");
        return File.Exists(path) ? SvgIconConverter.LoadFromPath(path) : null;
    }

    public static string ResolveText(DeviceSynergyStage stage)
    {
        return ResolveState(stage) switch
        {
            DeviceSynergyState.PhoneScreen => string.IsNullOrWhiteSpace(stage.OnScreenApp.Name)
                ? Strings.PhoneDevice_OpenDesktop
                : stage.OnScreenApp.Name,
            DeviceSynergyState.TVCastClone => Strings.DeviceDetail_TvCloneCastOpened,
            DeviceSynergyState.TVCastExtend => Strings.DeviceDetail_TvExtendCastOpened,
            DeviceSynergyState.TVCastWindow => Strings.DeviceDetail_TvWindowCastOpened,
            DeviceSynergyState.PadCastClone => Strings.DeviceDetail_PadCastClone,
            DeviceSynergyState.PadCastExtend => Strings.DeviceDetail_PadCastExtend,
            DeviceSynergyState.PadShare => Strings.DeviceDetail_PadShare,
            DeviceSynergyState.CameraSynthesis => Strings.DeviceCenter_CameraSyntheticTitle,
            DeviceSynergyState.NetCollab => Strings.Func_HotSpotShare,
            _ => string.Empty
        };
    }

    public static double ResolveIconSize(DeviceSynergyStage stage) => IsVisible(stage) ? IconSize : 0;

    public static Thickness ResolveIconMargin(DeviceSynergyStage stage) =>
        IsVisible(stage) ? new Thickness(0, 0, 4, 0) : new Thickness(0);

    private static DeviceSynergyState ResolveState(DeviceSynergyStage stage)
    {
        foreach ((DeviceSynergyState state, _) in Stages)
        {
            if (stage.HasState(state))
            {
                return state;
            }
        }

        return DeviceSynergyState.None;
    }
}
