/*
 * Immutable value record holding a window's handle, title, path, width and height.
 */
namespace RenroRix.Services.SmartShare;

public sealed record MiracastWindowInfo(ulong Hwnd, string WindowTitle, string WindowPath, int Width, int Height);
