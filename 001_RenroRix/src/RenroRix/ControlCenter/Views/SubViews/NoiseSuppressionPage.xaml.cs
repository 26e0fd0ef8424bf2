/*
 * Loads a dark checkmark icon into a bindable property, makes sure a NoiseSuppressionViewModel is
 * the DataContext, and reloads meeting-assistant settings and then voiceprint state whenever the
 * page loads or becomes visible. EnsureViewModel either adopts a view model supplied through
 * DataContext or creates its own. _ownsViewModel records which case applies, so only self-created
 * instances are disposed. Clicks on mic items are forwarded to the view model's select command.
 * Cleanup detaches the handlers and releases an owned view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Controls;
using RenroRix.ControlCenter.Converters;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.Views.SubViews
{
    public partial class NoiseSuppressionPage : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty CheckMarkIconProperty =
            DependencyProperty.Register("CheckMarkIcon", typeof(ImageSource), typeof(NoiseSuppressionPage));

        public ImageSource CheckMarkIcon
        {
            get { return (ImageSource)GetValue(CheckMarkIconProperty); }
            set { SetValue(CheckMarkIconProperty, value); }
        }

        private NoiseSuppressionViewModel _viewModel;
        /// <summary>
        /// True only when _viewModel was created by this page, so Dispose is never called on a view
        /// model supplied from outside.
        /// </summary>
        private bool _ownsViewModel;

        public NoiseSuppressionPage()
        {
            InitializeComponent();

            string checkMarkSvgPath = SvgIconConverter.GetIconPath("checkmark.svg", "Dark");
            CheckMarkIcon = SvgIconConverter.LoadFromPath(checkMarkSvgPath);

            // Gives the page a DataContext right away, before Loaded fires.
            EnsureViewModel();

            Loaded += OnLoaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await RefreshFromMeetingAssistantAsync();
        }

        private async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible triggers a refresh; hiding the page does nothing.
            if (e.NewValue is bool && (bool)e.NewValue)
            {
                await RefreshFromMeetingAssistantAsync();
            }
        }

        private async System.Threading.Tasks.Task RefreshFromMeetingAssistantAsync()
        {
            // Checked again here because a parent may have replaced DataContext after
            // construction.
            EnsureViewModel();
            if (_viewModel == null)
            {
                return;
            }

            await _viewModel.RefreshMeetingAssistantSettingsAsync();
            // Runs only after the settings refresh has completed, and is not awaited.
            RequestVoiceprintStateRefresh();
        }

        private void OnMicItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            NsMicItemModel item;
            NoiseSuppressionViewModel viewModel;
            // Ignores elements not bound to an NsMicItemModel and disabled items; the view model
            // is read from DataContext, not from _viewModel.
            if (element == null || (item = element.DataContext as NsMicItemModel) == null || item.IsDisabled || (viewModel = DataContext as NoiseSuppressionViewModel) == null)
            {
                return;
            }

            // Marks the routed mouse-up as handled before the mode command runs.
            e.Handled = true;
            viewModel.SelectMicModeCommand.Execute(item);
        }

        private NoiseSuppressionViewModel EnsureViewModel()
        {
            if (DataContext is NoiseSuppressionViewModel externalViewModel)
            {
                if (_viewModel != externalViewModel)
                {
                    if (_ownsViewModel)
                    {
                        _viewModel?.Dispose();
                    }

                    _viewModel = externalViewModel;
                    _ownsViewModel = false;
                }

                return externalViewModel;
            }

            // With no external view model, any previously owned one is disposed before it is
            // replaced, for example after DataContext was cleared.
            if (_ownsViewModel)
            {
                _viewModel?.Dispose();
            }

            _viewModel = new NoiseSuppressionViewModel(null);
            _ownsViewModel = true;
            // On the next call, this instance is found through the DataContext branch and returned
            // unchanged.
            DataContext = _viewModel;
            return _viewModel;
        }

        private void RequestVoiceprintStateRefresh()
        {
            NoiseSuppressionViewModel viewModel = _viewModel;
            // Skips the refresh if DataContext has since moved away from the tracked view model.
            if (viewModel != null && ReferenceEquals(DataContext, viewModel))
            {
                // Fire-and-forget; the helper catches its own exceptions, so none escape
                // unobserved.
                _ = RefreshVoiceprintStateSafeAsync(viewModel);
            }
        }

        private static async System.Threading.Tasks.Task RefreshVoiceprintStateSafeAsync(NoiseSuppressionViewModel viewModel)
        {
            try
            {
                await viewModel.RefreshVoiceprintStateAsync();
            }
            catch (Exception ex)
            {
                // Logs only the exception type and the masked message.
                AppLog.Warn("NoiseSuppression voiceprint refresh failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            }
        }

        public void Cleanup()
        {
            Loaded -= OnLoaded;
            IsVisibleChanged -= OnIsVisibleChanged;
            if (_ownsViewModel)
            {
                _viewModel?.Dispose();
            }
            _viewModel = null;
            _ownsViewModel = false;
            // After this, a later EnsureViewModel call would create a fresh owned view model.
            DataContext = null;
        }
    }
}
