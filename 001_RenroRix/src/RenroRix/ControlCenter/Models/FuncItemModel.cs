/*
 * Holds bindable state for one switchable function entry: each generated property raises a change
 * notification when set, so bound views follow changes to name, icons, checked, enabled, loading
 * or visibility. The two commands are init-only, are set when the object is created, and raise no
 * notifications.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RenroRix.ControlCenter.Models;

public partial class FuncItemModel : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private ImageSource? _icon;
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private bool _showSecondaryButton;
    [ObservableProperty] private ImageSource? _secondaryIcon;

    public ICommand? ToggleCommand { get; init; }
    public ICommand? SecondaryCommand { get; init; }
}
