/*
 * Code-behind for the exit confirmation dialog. It binds a fresh view model, forwards the view
 * model's confirmation as ExitConfirmed and closes itself on the view model's close request; it
 * does not close itself on confirmation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenroRix.Popups.ViewModels;

namespace RenroRix.Popups.Handlers;

/// <summary>
/// Exit confirmation dialog window.
/// </summary>
public partial class ExitConfirmWindow : Window
{
    private readonly ExitConfirmViewModel _viewModel;
    private bool _initialFocusSet;
    
    /// <summary>
    /// Occurs when exit is confirmed.
    /// </summary>
    public event Action? ExitConfirmed;

    public ExitConfirmWindow()
    {
        InitializeComponent();
        _viewModel = new ExitConfirmViewModel();
        DataContext = _viewModel;
        
        _viewModel.ExitConfirmed += OnViewModelExitConfirmed;
        _viewModel.CloseRequested += OnViewModelCloseRequested;
    }
    
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // The flag limits the initial focus to the first render, so the cancel button starts
        // focused.
        if (_initialFocusSet)
            return;
        
        _initialFocusSet = true;
        CancelButton.Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaching both handlers stops the view model from calling into a closed window.
        _viewModel.ExitConfirmed -= OnViewModelExitConfirmed;
        _viewModel.CloseRequested -= OnViewModelCloseRequested;
        base.OnClosed(e);
    }

    private void OnViewModelExitConfirmed()
    {
        ExitConfirmed?.Invoke();
    }

    private void OnViewModelCloseRequested()
    {
        Close();
    }
}
