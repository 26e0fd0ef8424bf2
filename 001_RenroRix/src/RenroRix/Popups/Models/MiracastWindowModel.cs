/*
 * View model for one capturable window in a three-column grid. It copies the window's details,
 * derives its grid position from the slot index, and exposes preview and icon images that raise
 * change notifications.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RenroRix.Services.SmartShare;

namespace RenroRix.Popups.Models;

public partial class MiracastWindowModel : ObservableObject
{
    [ObservableProperty]
    private ImageSource? _preview;

    [ObservableProperty]
    private ImageSource? _windowIcon;

    public MiracastWindowModel(MiracastWindowInfo info, int slotIndex, ImageSource? fallbackPreview)
    {
        Hwnd = info.Hwnd;
        WindowTitle = info.WindowTitle;
        WindowPath = info.WindowPath;
        Width = info.Width;
        Height = info.Height;
        SlotIndex = slotIndex;
        // The fallback preview is written to the field directly, so no change notification fires
        // during construction.
        _preview = fallbackPreview;
    }

    public ulong Hwnd { get; }

    public string WindowTitle { get; }

    public string WindowPath { get; }

    public int Width { get; }

    public int Height { get; }

    public int SlotIndex { get; }

    public double SlotLeft => (SlotIndex % 3) switch
    {
        0 => 0,
        1 => 183.3335,
        _ => 367.1665
    };

    /// <summary>
    /// Integer division gives the row; slot 4 sits in row 1, column 1, at left 183.3335 and top
    /// 147.5.
    /// </summary>
    public double SlotTop => SlotIndex / 3 * 147.5;

    public bool HasWindowIcon => WindowIcon is not null;

    public bool ShowWindowIcon => HasWindowIcon;

    public string DisplayTitle => string.IsNullOrWhiteSpace(WindowTitle)
        ? Resources.Strings.Miracast_ApplicationName
        : WindowTitle;

    partial void OnWindowIconChanged(ImageSource? value)
    {
        OnPropertyChanged(nameof(HasWindowIcon));
        OnPropertyChanged(nameof(ShowWindowIcon));
    }
}
