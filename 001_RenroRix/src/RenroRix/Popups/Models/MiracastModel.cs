/*
 * Observable item for one Miracast mode choice: title, description, image and checked state raise
 * change notifications, while ModeType is fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenroRix.Popups.Models;

public partial class MiracastModel : ObservableObject
{
    [ObservableProperty]
    private string _title = string.Empty;
    
    [ObservableProperty]
    private string _description = string.Empty;
    
    [ObservableProperty]
    private string _imagePath = string.Empty;
    
    public MiracastModeType ModeType { get; init; }
    
    /// <summary>
    /// IsChecked is observable, so a view can show selection changes made after construction.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    public MiracastModel(string title, string description, string imagePath, MiracastModeType modeType, bool isChecked = false)
    {
        Title = title;
        Description = description;
        ImagePath = imagePath;
        ModeType = modeType;
        IsChecked = isChecked;
    }
}
