/*
 * Spins the Rotation transform through an endless full turn while IsActive is true and the control
 * is loaded, and holds it still at 90 degrees otherwise. Loading and IsActive changes both go
 * through UpdateAnimation, which either starts the key-frame animation or calls StopAnimation.
 * Unloading always stops it. The size, brush and opacity properties only carry default values and
 * have no change handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfDependencyProperty = System.Windows.DependencyProperty;

namespace RenroRix.ControlCenter.Controls;

public partial class NativeLoadingIndicator : UserControl
{
    /// <summary>
    /// The default is true, so a new indicator starts spinning as soon as it loads. The change
    /// callback handles later toggles.
    /// </summary>
    public static readonly WpfDependencyProperty IsActiveProperty = WpfDependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(NativeLoadingIndicator),
        new PropertyMetadata(true, OnIsActiveChanged));

    public static readonly WpfDependencyProperty IndicatorSizeProperty = WpfDependencyProperty.Register(nameof(IndicatorSize), typeof(double), typeof(NativeLoadingIndicator),
        new PropertyMetadata(24d));

    public static readonly WpfDependencyProperty IndicatorBrushProperty = WpfDependencyProperty.Register(nameof(IndicatorBrush), typeof(Brush), typeof(NativeLoadingIndicator),
        new PropertyMetadata(Brushes.White));

    public static readonly WpfDependencyProperty IndicatorOpacityProperty = WpfDependencyProperty.Register(nameof(IndicatorOpacity), typeof(double), typeof(NativeLoadingIndicator),
        new PropertyMetadata(1d));

    /// <summary>
    /// One full turn takes 800 ms. The second key frame's time is read from this value.
    /// </summary>
    private static readonly Duration AnimationDuration = new(TimeSpan.FromMilliseconds(800));

    public NativeLoadingIndicator()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public double IndicatorSize
    {
        get => (double)GetValue(IndicatorSizeProperty);
        set => SetValue(IndicatorSizeProperty, value);
    }

    public Brush IndicatorBrush
    {
        get => (Brush)GetValue(IndicatorBrushProperty);
        set => SetValue(IndicatorBrushProperty, value);
    }

    public double IndicatorOpacity
    {
        get => (double)GetValue(IndicatorOpacityProperty);
        set => SetValue(IndicatorOpacityProperty, value);
    }

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var indicator = (NativeLoadingIndicator)d;
        // Nothing starts here before load. OnLoaded then applies whatever IsActive holds, so a
        // value set early is still honoured.
        if (indicator.IsLoaded)
        {
            indicator.UpdateAnimation();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateAnimation();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Stopping on unload keeps the forever-repeating animation from running while the control
        // is out of the visual tree.
        StopAnimation();
    }

    private void UpdateAnimation()
    {
        if (IsActive)
        {
            // The frames run from 90 to 450 degrees, exactly 360, so each repeat begins where the
            // last ended with no visible jump. The symmetric spline eases only slightly at both
            // ends. Calling this again while active replaces the running animation, which restarts
            // from 90.
            Rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever,
                FillBehavior = FillBehavior.Stop,
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(90, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new SplineDoubleKeyFrame(450, KeyTime.FromTimeSpan(AnimationDuration.TimeSpan))
                    {
                        KeySpline = new KeySpline(0.167, 0.167, 0.833, 0.833)
                    }
                }
            });
        }
        else
        {
            StopAnimation();
        }
    }

    private void StopAnimation()
    {
        // Passing null removes the animation so that the local Angle set next takes effect. 90
        // matches the first key frame, so stopping leaves the same pose the spin starts from.
        Rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        Rotation.Angle = 90;
    }
}
