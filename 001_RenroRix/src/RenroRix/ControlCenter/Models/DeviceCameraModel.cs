/*
 * Holds a camera entry derived from DeviceModel and keeps its Icon in step with the camera's kind
 * and the theme. The constructor and UpdateCameraMetadata set the metadata first and then call
 * RefreshIconForTheme, which picks the icon file from IsCameraBall and CameraType.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Services;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.Models;

public partial class DeviceCameraModel : DeviceModel
{
    public bool IsCameraBall { get; }
    public int CameraType { get; private set; }
    public string Facing { get; set; }

    [ObservableProperty] private bool _isCombined;
    [ObservableProperty] private bool _isShowCameraBall;

    public DeviceCameraModel(string deviceid, string deviceName, bool isCameraBall, int cameraType = 0,
        string? facing = null)
    {
        Id = deviceid;
        Name = deviceName;
        DeviceType = DeviceType.Camera;
        // A camera ball starts in the Error state, while any other camera starts by requesting a
        // connection.
        ConnectState = isCameraBall ? DeviceConnectState.Error : DeviceConnectState.RequestConnect;
        IsCameraBall = isCameraBall;
        IsShowCameraBall = isCameraBall;
        CameraType = cameraType;
        Facing = facing ?? string.Empty;
        RefreshIconForTheme(ThemeManager.Instance.IsDark);
    }

    /// <summary>
    /// IsCameraBall stays as set at construction; the icon is reloaded here because CameraType
    /// helps choose its file.
    /// </summary>
    public void UpdateCameraMetadata(string deviceName, int cameraType, string facing)
    {
        Name = deviceName;
        CameraType = cameraType;
        Facing = facing;
        RefreshIconForTheme(ThemeManager.Instance.IsDark);
    }

    public void RefreshIconForTheme(bool isDark)
    {
        var fileName = CameraDeviceIconMapping.ResolveFileName(IsCameraBall, CameraType);
        if (CameraDeviceIconMapping.UsesCornerIcon(IsCameraBall, CameraType))
        {
            Icon = CornerIconService.Load(fileName, isDark);
            return;
        }

        // Other icons load from the SVG path for the "Dark" variant, and a missing file leaves
        // Icon null.
        var svgPath = SvgIconConverter.GetIconPath(fileName, "Dark");
        Icon = File.Exists(svgPath) ? SvgIconConverter.LoadFromPath(svgPath) : null;
    }
}
