/*
 * Asks the user to confirm a conflict, and reports the answer once through DecisionMade. Closing
 * without answering, or the timer expiring, reports false. Dismiss closes silently.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using RenroRix.Popups.ViewModels;

namespace RenroRix.Popups.Views;

public partial class MiracastLanviRaConflictWindow
{
    private readonly MiracastLanviRaConflictViewModel _viewModel;
    private readonly DispatcherTimer _expiresTimer;
    private bool _decisionMade;
    private bool _suppressCancelOnClose;

    public event Action<bool>? DecisionMade;

    public MiracastLanviRaConflictWindow(long expiresInMs)
    {
        InitializeComponent();
        _viewModel = new MiracastLanviRaConflictViewModel();
        DataContext = _viewModel;
        _viewModel.DecisionRequested += OnDecisionRequested;
        _viewModel.CloseRequested += OnCloseRequested;

        _expiresTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(1, expiresInMs))
        };
        _expiresTimer.Tick += OnExpiresTimerTick;
        _expiresTimer.Start();
    }

    public void Dismiss()
    {
        _suppressCancelOnClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_decisionMade && !_suppressCancelOnClose)
        {
            // Closing without answering counts as declined.
            CompleteDecision(false);
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer keeps a late tick from deciding or closing a window that is already
        // closed.
        _expiresTimer.Stop();
        _expiresTimer.Tick -= OnExpiresTimerTick;
        _viewModel.DecisionRequested -= OnDecisionRequested;
        _viewModel.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }

    private void OnDecisionRequested(bool confirmed)
    {
        CompleteDecision(confirmed);
    }

    private void OnCloseRequested()
    {
        Close();
    }

    private void OnExpiresTimerTick(object? sender, EventArgs e)
    {
        // Stopping first makes the expiry fire only once.
        _expiresTimer.Stop();
        // The decision is recorded before Close, so OnClosing sees _decisionMade set and does not
        // report again.
        CompleteDecision(false);
        Close();
    }

    private void CompleteDecision(bool confirmed)
    {
        // Guards against reporting twice, since the user, the timer and OnClosing can all reach
        // this method.
        if (_decisionMade)
        {
            return;
        }

        _decisionMade = true;
        DecisionMade?.Invoke(confirmed);
    }
}
