/*
 * A toggle button that exposes an icon, description, loading flag and optional secondary button as
 * dependency properties for its template to bind. Left presses that land inside a template button
 * named "SecondaryButton" are caught in the preview phase, so the toggle never sees them. Instead,
 * SecondaryCommand runs if the control is enabled and the command can execute. Every other press
 * falls through to the normal toggle behaviour.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RenroRix.ControlCenter.Controls;

public class FuncItemBarControl : ToggleButton
{
    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(FuncItemBarControl));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(FuncItemBarControl),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(FuncItemBarControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowSecondaryButtonProperty =
        DependencyProperty.Register(nameof(ShowSecondaryButton), typeof(bool), typeof(FuncItemBarControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty SecondaryIconSourceProperty =
        DependencyProperty.Register(nameof(SecondaryIconSource), typeof(ImageSource), typeof(FuncItemBarControl));

    public static readonly DependencyProperty SecondaryCommandProperty =
        DependencyProperty.Register(nameof(SecondaryCommand), typeof(ICommand), typeof(FuncItemBarControl));

    static FuncItemBarControl()
    {
        // Points the default style lookup at this type, so a style keyed by FuncItemBarControl
        // supplies the template instead of ToggleButton's.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FuncItemBarControl), new FrameworkPropertyMetadata(typeof(FuncItemBarControl)));
    }

    public ImageSource IconSource
    {
        get => (ImageSource)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public bool ShowSecondaryButton
    {
        get => (bool)GetValue(ShowSecondaryButtonProperty);
        set => SetValue(ShowSecondaryButtonProperty, value);
    }

    public ImageSource SecondaryIconSource
    {
        get => (ImageSource)GetValue(SecondaryIconSourceProperty);
        set => SetValue(SecondaryIconSourceProperty, value);
    }

    public ICommand SecondaryCommand
    {
        get => (ICommand)GetValue(SecondaryCommandProperty);
        set => SetValue(SecondaryCommandProperty, value);
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Preview tunnels down before the inner button or the toggle handles the press, so the
        // check starts from the element actually hit.
        if (FindSecondaryButton(e.OriginalSource as DependencyObject) is not null)
        {
            // Marked handled before checking the command, so a null or non-executable command
            // still swallows the press and the toggle state does not flip.
            e.Handled = true;
            if (IsEnabled && (SecondaryCommand?.CanExecute(null) ?? false))
            {
                // The command always receives a null parameter, matching the CanExecute check.
                SecondaryCommand.Execute(null);
            }
            return;
        }

        base.OnPreviewMouseLeftButtonDown(e);
    }

    private static ButtonBase? FindSecondaryButton(DependencyObject? source)
    {
        // Climbs visual parents from the hit element until GetParent returns null at the root.
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            // The match is by name only, so the template must name the button exactly
            // "SecondaryButton" for the interception to happen.
            if (current is ButtonBase button && button.Name == "SecondaryButton")
            {
                return button;
            }
        }

        return null;
    }
}
