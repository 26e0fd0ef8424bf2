/*
 * Picks an SVG icon file name from a camera's ball flag and type code; a ball camera gets its icon
 * whatever its type.
 */
namespace RenroRix.ControlCenter.Models;

internal static class CameraDeviceIconMapping
{
    internal const int MiJiaCameraType = 1;

    internal static string ResolveFileName(bool isCameraBall, int cameraType)
    {
        if (isCameraBall)
        {
            return "CameraBall.svg";
        }

        return cameraType switch
        {
            MiJiaCameraType => "MiJiaCamera.svg",
            _ => "phone.svg"
        };
    }

    /// <summary>
    /// True exactly when ResolveFileName returns MiJiaCamera.svg.
    /// </summary>
    internal static bool UsesCornerIcon(bool isCameraBall, int cameraType)
    {
        return !isCameraBall && cameraType == MiJiaCameraType;
    }
}
