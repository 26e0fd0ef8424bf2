/*
 * Shows an illustration, a title, a description, a main action and an inline action. Most of its
 * look is exposed as dependency properties with defaults and no change handlers. The one live
 * piece of logic picks a visual state on LayoutRoot. "Searching" is used only while the control is
 * loaded, visible and in Searching mode, and "Image" is used in every other case. Loading,
 * visibility changes and IllustrationMode changes all recompute the state through
 * UpdateIllustrationVisualState, while unloading forces "Image". Clicks from the two actions are
 * re-raised as ActionClick and InlineActionClick, with this control as the sender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfDependencyProperty = System.Windows.DependencyProperty;
using WpfVisibility = System.Windows.Visibility;

namespace RenroRix.ControlCenter.Controls;

public partial class PageStateControl : UserControl
{
    /// <summary>
    /// The default is Image, and it is the only property here with a change callback, because the
    /// visual state depends on it.
    /// </summary>
    public static readonly WpfDependencyProperty IllustrationModeProperty = WpfDependencyProperty.Register(nameof(IllustrationMode), typeof(PageStateIllustrationMode), typeof(PageStateControl),
        new PropertyMetadata(PageStateIllustrationMode.Image, OnIllustrationModeChanged));

    /// <summary>
    /// It has no metadata, so the default is null, which matches the nullable wrapper below.
    /// </summary>
    public static readonly WpfDependencyProperty IllustrationSourceProperty = WpfDependencyProperty.Register(nameof(IllustrationSource), typeof(ImageSource), typeof(PageStateControl));

    public static readonly WpfDependencyProperty TitleProperty = WpfDependencyProperty.Register(nameof(Title), typeof(string), typeof(PageStateControl),
        new PropertyMetadata(string.Empty));

    public static readonly WpfDependencyProperty DescriptionProperty = WpfDependencyProperty.Register(nameof(Description), typeof(string), typeof(PageStateControl),
        new PropertyMetadata(string.Empty));

    public static readonly WpfDependencyProperty ActionTextProperty = WpfDependencyProperty.Register(nameof(ActionText), typeof(string), typeof(PageStateControl),
        new PropertyMetadata(string.Empty));

    /// <summary>
    /// With no metadata this defaults to null. The ActionClick event is raised whether or not a
    /// command is set.
    /// </summary>
    public static readonly WpfDependencyProperty ActionCommandProperty = WpfDependencyProperty.Register(nameof(ActionCommand), typeof(ICommand), typeof(PageStateControl));

    public static readonly WpfDependencyProperty InlineActionTextProperty = WpfDependencyProperty.Register(nameof(InlineActionText), typeof(string), typeof(PageStateControl),
        new PropertyMetadata(string.Empty));

    public static readonly WpfDependencyProperty InlineActionCommandProperty = WpfDependencyProperty.Register(nameof(InlineActionCommand), typeof(ICommand), typeof(PageStateControl));

    /// <summary>
    /// The main button is on by default, while ShowInlineAction below defaults to off.
    /// </summary>
    public static readonly WpfDependencyProperty ShowActionButtonProperty = WpfDependencyProperty.Register(nameof(ShowActionButton), typeof(bool), typeof(PageStateControl),
        new PropertyMetadata(true));

    public static readonly WpfDependencyProperty ShowInlineActionProperty = WpfDependencyProperty.Register(nameof(ShowInlineAction), typeof(bool), typeof(PageStateControl),
        new PropertyMetadata(false));

    public static readonly WpfDependencyProperty InlineActionUnderlineEnabledProperty = WpfDependencyProperty.Register(nameof(InlineActionUnderlineEnabled), typeof(bool), typeof(PageStateControl),
        new PropertyMetadata(true));

    public static readonly WpfDependencyProperty IsActionEnabledProperty = WpfDependencyProperty.Register(nameof(IsActionEnabled), typeof(bool), typeof(PageStateControl),
        new PropertyMetadata(true));

    public static readonly WpfDependencyProperty IsInlineActionEnabledProperty = WpfDependencyProperty.Register(nameof(IsInlineActionEnabled), typeof(bool), typeof(PageStateControl),
        new PropertyMetadata(true));

    public static readonly WpfDependencyProperty ShowGeneratedGlowProperty = WpfDependencyProperty.Register(nameof(ShowGeneratedGlow), typeof(bool), typeof(PageStateControl),
        new PropertyMetadata(true));

    /// <summary>
    /// The glow defaults to a 174 by 174 area at opacity 0.2. These values are only stored here and
    /// nothing in this class reads them.
    /// </summary>
    public static readonly WpfDependencyProperty GlowWidthProperty = WpfDependencyProperty.Register(nameof(GlowWidth), typeof(double), typeof(PageStateControl),
        new PropertyMetadata(174d));

    public static readonly WpfDependencyProperty GlowHeightProperty = WpfDependencyProperty.Register(nameof(GlowHeight), typeof(double), typeof(PageStateControl),
        new PropertyMetadata(174d));

    public static readonly WpfDependencyProperty GlowOpacityProperty = WpfDependencyProperty.Register(nameof(GlowOpacity), typeof(double), typeof(PageStateControl),
        new PropertyMetadata(0.2d));

    /// <summary>
    /// The default 256 by 256 area is larger than the default 82 by 82 illustration set further
    /// down.
    /// </summary>
    public static readonly WpfDependencyProperty IllustrationAreaWidthProperty = WpfDependencyProperty.Register(nameof(IllustrationAreaWidth), typeof(double), typeof(PageStateControl),
        new PropertyMetadata(256d));

    public static readonly WpfDependencyProperty IllustrationAreaHeightProperty = WpfDependencyProperty.Register(nameof(IllustrationAreaHeight), typeof(double), typeof(PageStateControl),
        new PropertyMetadata(256d));

    public static readonly WpfDependencyProperty IllustrationWidthProperty = WpfDependencyProperty.Register(nameof(IllustrationWidth), typeof(double), typeof(PageStateControl),
        new PropertyMetadata(82d));

    public static readonly WpfDependencyProperty IllustrationHeightProperty = WpfDependencyProperty.Register(nameof(IllustrationHeight), typeof(double), typeof(PageStateControl),
        new PropertyMetadata(82d));

    public static readonly WpfDependencyProperty TextMaxWidthProperty = WpfDependencyProperty.Register(nameof(TextMaxWidth), typeof(double), typeof(PageStateControl),
        new PropertyMetadata(300d));

    /// <summary>
    /// Only the top edge is set, giving 12 above the title, 4 above the description and 16 above
    /// the action button by default.
    /// </summary>
    public static readonly WpfDependencyProperty TitleMarginProperty = WpfDependencyProperty.Register(nameof(TitleMargin), typeof(Thickness), typeof(PageStateControl),
        new PropertyMetadata(new Thickness(0, 12, 0, 0)));

    public static readonly WpfDependencyProperty DescriptionMarginProperty = WpfDependencyProperty.Register(nameof(DescriptionMargin), typeof(Thickness), typeof(PageStateControl),
        new PropertyMetadata(new Thickness(0, 4, 0, 0)));

    public static readonly WpfDependencyProperty ActionButtonMarginProperty = WpfDependencyProperty.Register(nameof(ActionButtonMargin), typeof(Thickness), typeof(PageStateControl),
        new PropertyMetadata(new Thickness(0, 16, 0, 0)));

    /// <summary>
    /// All three subscriptions feed the visual-state logic, and the handlers live as long as the
    /// control does.
    /// </summary>
    public PageStateControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    /// <summary>
    /// This is raised from OnActionButtonClick. Subscribers get this control as the sender and the
    /// original click arguments.
    /// </summary>
    public event RoutedEventHandler? ActionClick;

    public event RoutedEventHandler? InlineActionClick;

    public PageStateIllustrationMode IllustrationMode
    {
        get => (PageStateIllustrationMode)GetValue(IllustrationModeProperty);
        set => SetValue(IllustrationModeProperty, value);
    }

    public ImageSource? IllustrationSource
    {
        get => (ImageSource?)GetValue(IllustrationSourceProperty);
        set => SetValue(IllustrationSourceProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    public string InlineActionText
    {
        get => (string)GetValue(InlineActionTextProperty);
        set => SetValue(InlineActionTextProperty, value);
    }

    public ICommand? InlineActionCommand
    {
        get => (ICommand?)GetValue(InlineActionCommandProperty);
        set => SetValue(InlineActionCommandProperty, value);
    }

    public bool ShowActionButton
    {
        get => (bool)GetValue(ShowActionButtonProperty);
        set => SetValue(ShowActionButtonProperty, value);
    }

    public bool ShowInlineAction
    {
        get => (bool)GetValue(ShowInlineActionProperty);
        set => SetValue(ShowInlineActionProperty, value);
    }

    public bool InlineActionUnderlineEnabled
    {
        get => (bool)GetValue(InlineActionUnderlineEnabledProperty);
        set => SetValue(InlineActionUnderlineEnabledProperty, value);
    }

    public bool IsActionEnabled
    {
        get => (bool)GetValue(IsActionEnabledProperty);
        set => SetValue(IsActionEnabledProperty, value);
    }

    public bool IsInlineActionEnabled
    {
        get => (bool)GetValue(IsInlineActionEnabledProperty);
        set => SetValue(IsInlineActionEnabledProperty, value);
    }

    public bool ShowGeneratedGlow
    {
        get => (bool)GetValue(ShowGeneratedGlowProperty);
        set => SetValue(ShowGeneratedGlowProperty, value);
    }

    public double GlowWidth
    {
        get => (double)GetValue(GlowWidthProperty);
        set => SetValue(GlowWidthProperty, value);
    }

    public double GlowHeight
    {
        get => (double)GetValue(GlowHeightProperty);
        set => SetValue(GlowHeightProperty, value);
    }

    public double GlowOpacity
    {
        get => (double)GetValue(GlowOpacityProperty);
        set => SetValue(GlowOpacityProperty, value);
    }

    public double IllustrationAreaWidth
    {
        get => (double)GetValue(IllustrationAreaWidthProperty);
        set => SetValue(IllustrationAreaWidthProperty, value);
    }

    public double IllustrationAreaHeight
    {
        get => (double)GetValue(IllustrationAreaHeightProperty);
        set => SetValue(IllustrationAreaHeightProperty, value);
    }

    public double IllustrationWidth
    {
        get => (double)GetValue(IllustrationWidthProperty);
        set => SetValue(IllustrationWidthProperty, value);
    }

    public double IllustrationHeight
    {
        get => (double)GetValue(IllustrationHeightProperty);
        set => SetValue(IllustrationHeightProperty, value);
    }

    public double TextMaxWidth
    {
        get => (double)GetValue(TextMaxWidthProperty);
        set => SetValue(TextMaxWidthProperty, value);
    }

    public Thickness TitleMargin
    {
        get => (Thickness)GetValue(TitleMarginProperty);
        set => SetValue(TitleMarginProperty, value);
    }

    public Thickness DescriptionMargin
    {
        get => (Thickness)GetValue(DescriptionMarginProperty);
        set => SetValue(DescriptionMarginProperty, value);
    }

    public Thickness ActionButtonMargin
    {
        get => (Thickness)GetValue(ActionButtonMarginProperty);
        set => SetValue(ActionButtonMarginProperty, value);
    }

    /// <summary>
    /// The sender is replaced by this control, so listeners see the PageStateControl and not the
    /// element that was clicked. The same RoutedEventArgs instance is passed on unchanged, so its
    /// Source and Handled still describe the original click.
    /// </summary>
    private void OnActionButtonClick(object sender, RoutedEventArgs e)
    {
        ActionClick?.Invoke(this, e);
    }

    private void OnInlineActionClick(object sender, RoutedEventArgs e)
    {
        InlineActionClick?.Invoke(this, e);
    }

    /// <summary>
    /// The type check simply ignores any other object. The update it calls returns early if the
    /// control has not loaded, so changing the mode before load is picked up later by OnLoaded.
    /// </summary>
    private static void OnIllustrationModeChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is PageStateControl pageStateControl)
        {
            pageStateControl.UpdateIllustrationVisualState();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateIllustrationVisualState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The state resets to Image at once, with no transitions, so a Searching state does not
        // persist while the control is detached. OnLoaded works it out again if the control comes
        // back.
        VisualStateManager.GoToElementState(LayoutRoot, "Image", false);
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Becoming hidden or collapsed drops to Image. When the control becomes visible again,
        // Searching comes back if the mode is still Searching.
        UpdateIllustrationVisualState();
    }

    private void UpdateIllustrationVisualState()
    {
        // Before load the call does nothing. OnLoaded runs it once the control is in the tree, so
        // skipping it here loses no change.
        if (!IsLoaded)
        {
            return;
        }

        // Both conditions must hold. In Searching mode with IsVisible false the result is "Image",
        // and any other mode gives "Image" whatever the visibility.
        var stateName = IllustrationMode == PageStateIllustrationMode.Searching && IsVisible
            ? "Searching"
            : "Image";
        // GoToElementState looks for states defined on LayoutRoot itself. Passing false switches
        // at once without transitions. The returned bool is ignored, so a state name not found
        // there changes nothing.
        VisualStateManager.GoToElementState(LayoutRoot, stateName, false);
    }
}
