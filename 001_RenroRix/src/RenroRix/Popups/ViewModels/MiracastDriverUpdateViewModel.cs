/*
 * Backs a popup that offers a Miracast driver update. Each command reports the user's choice
 * through DecisionRequested and then asks the view to close.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RenroRix.Popups.ViewModels;

public partial class MiracastDriverUpdateViewModel : ObservableObject
{
    public event Action? CloseRequested;
    public event Action<bool>? DecisionRequested; // true = cancel update, false = update driver

    public MiracastDriverUpdateViewModel()
    {
        // Static text — no data binding needed
    }

    [RelayCommand]
    private void UpdateDriver()
    {
        // The flag is inverted here: false means the user chose to update.
        DecisionRequested?.Invoke(false);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void CancelUpdate()
    {
        DecisionRequested?.Invoke(true);
        CloseRequested?.Invoke();
    }
}
