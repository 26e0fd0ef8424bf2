/*
 * Wraps its own view model and turns its decision into one DecisionMade event. True means cancel,
 * and closing the window without choosing also reports true. Dismiss closes silently, with no
 * event.
 */
using System;
using System.ComponentModel;
using System.Windows;
using RenroRix.Popups.ViewModels;

namespace RenroRix.Popups.Views;

public partial class MiracastDriverUpdateWindow
{
    private readonly MiracastDriverUpdateViewModel _viewModel;
    /// <summary>
    /// Set once a decision has been raised, so DecisionMade fires at most once per window.
    /// </summary>
    private bool _decisionMade;
    private bool _suppressCancelOnClose;

    public event Action<bool>? DecisionMade;

    public MiracastDriverUpdateWindow()
    {
        InitializeComponent();
        _viewModel = new MiracastDriverUpdateViewModel();
        DataContext = _viewModel;
        _viewModel.DecisionRequested += OnDecisionRequested;
        _viewModel.CloseRequested += OnCloseRequested;
    }

    public void Dismiss()
    {
        _suppressCancelOnClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // For example, the user closes via the title bar before choosing, so DecisionMade(true)
        // reports a cancel.
        if (!_decisionMade && !_suppressCancelOnClose)
        {
            _decisionMade = true;
            DecisionMade?.Invoke(true);
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribes so the view model keeps no reference to the closed window.
        _viewModel.DecisionRequested -= OnDecisionRequested;
        _viewModel.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }

    private void OnDecisionRequested(bool cancel)
    {
        if (_decisionMade)
        {
            return;
        }

        _decisionMade = true;
        DecisionMade?.Invoke(cancel);
    }

    private void OnCloseRequested()
    {
        Close();
    }
}
