/*
 * Builds the three Miracast mode cards (clone, window, extend) for one device and tracks which one
 * is selected. Initialize must run first: it stores the device, rebuilds the collection and
 * applies the default mode. SelectMode checks only the card that matches the type and copies it
 * into SelectedMode and Description. Confirm reports the chosen mode through ModeConfirmed and
 * then requests closing.
 */
using System;
using System.Collections.ObjectModel;
using RenroRix.Popups.Models;
using RenroRix.ControlCenter.Models;
using RenroRix.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RenroRix.Popups.ViewModels;

public partial class MiracastModeViewModel : ObservableObject
{
    private static readonly AppLogger _log = AppLog.For<MiracastModeViewModel>();
    
    public event Action? CloseRequested;
    public event Action<MiracastModeType>? ModeConfirmed;

    public ObservableCollection<MiracastModel> ModeCollection { get; } = new();

    /// <summary>
    /// Null until Initialize runs, which is why Confirm logs the name through a null-conditional.
    /// </summary>
    public DeviceModel Device { get; private set; } = null!;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private MiracastModel? _selectedMode;

    public MiracastModeViewModel()
    {
    }

    public void Initialize(DeviceModel device, MiracastModeType defaultMode = MiracastModeType.Clone)
    {
        Device = device;
        Title = Strings.MiracastMode_Title;

        // Set up mode options
        ModeCollection.Clear();
        ModeCollection.Add(new MiracastModel(
            Strings.MiracastMode_Clone_Title,
            string.Format(Strings.MiracastMode_Clone_Description, device.Name),
            "pack://application:,,,/Assets/Miracast/TVCastClone.png",
            MiracastModeType.Clone,
            false));
        ModeCollection.Add(new MiracastModel(
            Strings.MiracastMode_Window_Title,
            string.Format(Strings.MiracastMode_Window_Description, device.Name),
            "pack://application:,,,/Assets/Miracast/TVCastWindow.png",
            MiracastModeType.Window,
            false));
        ModeCollection.Add(new MiracastModel(
            Strings.MiracastMode_Extend_Title,
            string.Format(Strings.MiracastMode_Extend_Description, device.Name),
            "pack://application:,,,/Assets/Miracast/TVCastExtend.png",
            MiracastModeType.Extend,
            false));

        SelectMode(defaultMode);
    }

    public void SelectMode(MiracastModeType modeType)
    {
        // Unchecks every other card. If no card matches, all cards end up unchecked, but
        // SelectedMode and Description keep their previous values.
        foreach (var mode in ModeCollection)
        {
            mode.IsChecked = mode.ModeType == modeType;
            if (mode.IsChecked)
            {
                SelectedMode = mode;
                Description = mode.Description;
            }
        }
    }

    [RelayCommand]
    private void SelectModeCard(MiracastModel mode)
    {
        // Ignores a null command parameter from the view.
        if (mode == null)
            return;

        SelectMode(mode.ModeType);
    }

    [RelayCommand]
    private void Confirm()
    {
        // With no selection, nothing is reported and the popup stays open.
        if (SelectedMode == null)
            return;

        _log.Info($"Miracast mode confirmed: {SelectedMode.ModeType}, Device: {Device?.Name}");
        // ModeConfirmed fires before CloseRequested, so listeners get the mode first.
        ModeConfirmed?.Invoke(SelectedMode.ModeType);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke();
    }
}
