namespace RenroRix.Services.SmartShare;

internal sealed record CameraCooperationCameraInfo(
    string CameraId,
    string DeviceName,
    int CameraType,
    string Facing);

internal sealed record CameraCooperationCameraSelection(string CameraId, string Facing);
