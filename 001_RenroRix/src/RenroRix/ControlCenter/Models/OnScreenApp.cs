/*
 * Holds an app's name and icon text, each raising a change notification when set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenroRix.ControlCenter.Models;

public partial class OnScreenApp : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;

    [ObservableProperty] private string _icon = string.Empty;
}
