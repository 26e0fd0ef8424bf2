/*
 * Backs a confirm or cancel popup whose commands raise DecisionRequested with the choice and then
 * CloseRequested, so listeners get the decision before the close request.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RenroRix.Popups.ViewModels;

public partial class MiracastLanviRaConflictViewModel : ObservableObject
{
    public event Action? CloseRequested;
    public event Action<bool>? DecisionRequested; // true = confirm, false = cancel

    public MiracastLanviRaConflictViewModel()
    {
        // Static text — no data binding needed
    }

    [RelayCommand]
    private void Confirm()
    {
        // True means confirm here, the opposite of the driver popup, where true means cancel.
        DecisionRequested?.Invoke(true);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        DecisionRequested?.Invoke(false);
        CloseRequested?.Invoke();
    }
}
