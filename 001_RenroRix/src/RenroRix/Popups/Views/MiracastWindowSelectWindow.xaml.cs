/*
 * Window for picking what to cast, driven by an injected view model. Close requests may arrive on
 * any thread and are moved to the UI thread. Keys chosen by MiracastWindowSelectKeyboardPolicy are
 * swallowed. On close, it stops loading and tells the close coordinator whether the device ended
 * up connected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using RenroRix.ControlCenter.Models;
using RenroRix.Popups.Services;
using RenroRix.Popups.ViewModels;

namespace RenroRix.Popups.Views;

public partial class MiracastWindowSelectWindow
{
    private readonly MiracastWindowSelectViewModel _viewModel;

    public MiracastWindowSelectWindow(MiracastWindowSelectViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.CloseRequested += OnCloseRequested;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnCloseRequested()
    {
        // Close must run on the window's own thread, so calls from other threads re-post this
        // method through the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnCloseRequested));
            return;
        }
        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (MiracastWindowSelectKeyboardPolicy.ShouldSuppress(e.Key))
        {
            // Marking the preview event handled stops the key from reaching the window's controls.
            e.Handled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.StopLoading();
        // The flag reflects the connection state at the moment the window closes.
        _viewModel.CloseCoordinator.OnClosed(_viewModel.Device.ConnectState == DeviceConnectState.Connected);
        base.OnClosed(e);
    }
}
