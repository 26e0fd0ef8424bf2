/*
 * Backs the exit confirmation popup, whose Confirm and Cancel commands reach the view only through
 * events. Confirm saves whether to keep asking, then raises ExitConfirmed before CloseRequested,
 * while Cancel only requests closing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Settings;
using RenroRix.Resources;

namespace RenroRix.Popups.ViewModels;

public partial class ExitConfirmViewModel : ObservableObject
{
    public event Action? ExitConfirmed;
    public event Action? CloseRequested;

    private readonly ExitConfirmationSettings _settings;

    [ObservableProperty]
    private string _exitMessage = string.Empty;

    [ObservableProperty]
    private bool _isNotShowAgain;

    public ExitConfirmViewModel()
    {
        _settings = ExitConfirmationSettings.Instance;
        ExitMessage = Strings.ExitConfirm_Message;
    }

    [RelayCommand]
    private void Confirm()
    {
        // The flag is inverted: a checked box stores false. A failed save is only logged, and the
        // exit still goes ahead.
        bool ok = _settings.SetShowConfirmation(!IsNotShowAgain);
        if (!ok)
        {
            AppLog.Warn("[ExitConfirmViewModel] exit confirmation setting was not persisted");
        }
        ExitConfirmed?.Invoke();
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke();
    }
}
