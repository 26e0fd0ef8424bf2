/*
 * Shows an injected view model and closes when it raises CloseRequested. It unsubscribes both
 * there and in OnClosed, so the view model keeps no reference back to the window.
 */
using System;
using System.Windows;
using RenroRix.Popups.ViewModels;

namespace RenroRix.Popups.Views;

public partial class MiracastModeWindow
{
    private readonly MiracastModeViewModel _viewModel;

    public MiracastModeWindow(MiracastModeViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested()
    {
        // Removing the handler again in OnClosed is harmless, because removing a handler that is
        // no longer attached does nothing.
        _viewModel.CloseRequested -= OnCloseRequested;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }
}
