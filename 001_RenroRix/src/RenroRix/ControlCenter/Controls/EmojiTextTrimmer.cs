/*
 * Trims a TextBlock's text to fit the width of its visual parent, or its own width as a fallback,
 * cutting only between text elements and appending an ellipsis. Turning on IsEnabled picks an
 * adapter for the concrete TextBlock type and fills FullText from the control if it is empty. It
 * then hooks Loaded, Unloaded and SizeChanged, subscribes to text changes through the adapter, and
 * trims once. Each trim writes candidate strings into the control and measures them, using a
 * binary search over text elements to find the longest prefix that fits. IsApplying keeps those
 * writes from being read back as new source text, and DisplayedText lets a change that only echoes
 * the last shown string be ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenroRix.ControlCenter.Controls;

/// <summary>
/// Attached-property helper that trims the text of a TextBlock or Emoji.Wpf TextBlock to the
/// available width and appends an ellipsis.
///
/// The cut is made at text element boundaries, so an emoji is never split.
/// </summary>
public static class EmojiTextTrimmer
{
    /// <summary>
    /// Turning this on attaches the trimmer and turning it off detaches the handlers and clears the
    /// adapter and displayed text; targets that are not TextBlocks are ignored either way.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(EmojiTextTrimmer),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Untrimmed source text that every trim measures and cuts; it is captured from the control on
    /// enable when empty, and replaced when the text changes from elsewhere.
    /// </summary>
    public static readonly DependencyProperty FullTextProperty =
        DependencyProperty.RegisterAttached("FullText", typeof(string), typeof(EmojiTextTrimmer),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// True when the shown text is a prefix plus ellipsis, false when the full text fits; it is
    /// left unchanged when a trim is skipped for lack of width.
    /// </summary>
    public static readonly DependencyProperty IsTrimmedProperty =
        DependencyProperty.RegisterAttached("IsTrimmed", typeof(bool), typeof(EmojiTextTrimmer),
            new PropertyMetadata(false));

    /// <summary>
    /// Last string written by ApplyTrim, compared in OnTextValueChanged to tell the trimmer's own
    /// output from a new external text.
    /// </summary>
    private static readonly DependencyProperty DisplayedTextProperty =
        DependencyProperty.RegisterAttached("DisplayedText", typeof(string), typeof(EmojiTextTrimmer),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Per-target adapter chosen at enable time; handlers treat a target without one as not
    /// attached.
    /// </summary>
    private static readonly DependencyProperty AdapterProperty =
        DependencyProperty.RegisterAttached("Adapter", typeof(ITextAdapter), typeof(EmojiTextTrimmer),
            new PropertyMetadata(null));

    /// <summary>
    /// Set for the whole of ApplyTrim because MeasureWidth writes many intermediate strings; each
    /// raises a text change that must not overwrite FullText or start a nested trim.
    /// </summary>
    private static readonly DependencyProperty IsApplyingProperty =
        DependencyProperty.RegisterAttached("IsApplying", typeof(bool), typeof(EmojiTextTrimmer),
            new PropertyMetadata(false));

    private const string Ellipsis = "…";

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    public static string GetFullText(DependencyObject obj) => (string)obj.GetValue(FullTextProperty);

    public static void SetFullText(DependencyObject obj, string value) => obj.SetValue(FullTextProperty, value);

    public static bool GetIsTrimmed(DependencyObject obj) => (bool)obj.GetValue(IsTrimmedProperty);

    public static void SetIsTrimmed(DependencyObject obj, bool value) => obj.SetValue(IsTrimmedProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock target)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            var adapter = ResolveAdapter(target);
            target.SetValue(AdapterProperty, adapter);

            // A FullText set before IsEnabled is kept; the control's current text is captured only
            // when FullText is empty.
            if (string.IsNullOrEmpty(GetFullText(target)))
            {
                SetFullText(target, adapter.Read(target));
            }

            target.Loaded += OnLoaded;
            target.Unloaded += OnUnloaded;
            target.SizeChanged += OnLayoutChanged;
            // The adapter forwards the target as sender, which OnTextValueChanged needs to find
            // its TextBlock.
            adapter.TextValueChanged += OnTextValueChanged;
            adapter.Subscribe(target);

            // May do nothing before layout, when no width is known yet; Loaded and SizeChanged
            // retry.
            ApplyTrim(target);
        }
        else
        {
            target.Loaded -= OnLoaded;
            target.Unloaded -= OnUnloaded;
            target.SizeChanged -= OnLayoutChanged;

            if (target.GetValue(AdapterProperty) is ITextAdapter adapter)
            {
                adapter.Unsubscribe(target);
                adapter.TextValueChanged -= OnTextValueChanged;
            }

            target.ClearValue(AdapterProperty);
            target.ClearValue(DisplayedTextProperty);
        }
    }

    /// <summary>
    /// SizeChangedEventArgs derives from RoutedEventArgs, so this handler can be attached to
    /// SizeChanged.
    /// </summary>
    private static void OnLayoutChanged(object sender, RoutedEventArgs e)
    {
        ApplyTrim((TextBlock)sender);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var target = (TextBlock)sender;
        if (target.GetValue(AdapterProperty) is ITextAdapter adapter)
        {
            // Removing before adding keeps a single registration when Loaded fires again after
            // OnUnloaded removed it.
            adapter.Unsubscribe(target);
            adapter.Subscribe(target);
            // Picks up text that changed while unloaded, when no subscription was active.
            OnTextValueChanged(target, EventArgs.Empty);
        }

        ApplyTrim(target);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var target = (TextBlock)sender;
        if (target.GetValue(AdapterProperty) is ITextAdapter adapter)
        {
            adapter.Unsubscribe(target);
        }
    }

    private static void OnTextValueChanged(object? sender, EventArgs e)
    {
        if (sender is not TextBlock target ||
            target.GetValue(AdapterProperty) is not ITextAdapter adapter ||
            (bool)target.GetValue(IsApplyingProperty))
        {
            return;
        }

        var currentText = adapter.Read(target);
        // A change equal to the displayed text is the trimmer's own output, so FullText is left
        // alone; otherwise a shown "Hello…" would become the new source.
        if (string.Equals(currentText, (string)target.GetValue(DisplayedTextProperty), StringComparison.Ordinal))
        {
            return;
        }

        SetFullText(target, currentText);
        ApplyTrim(target);
    }

    private static void ApplyTrim(TextBlock target)
    {
        if (!GetIsEnabled(target) ||
            target.GetValue(AdapterProperty) is not ITextAdapter adapter ||
            (bool)target.GetValue(IsApplyingProperty))
        {
            return;
        }

        var availableWidth = ResolveAvailableWidth(target);
        // A zero width means layout has not run yet or there is no room, so the current text is
        // left as it is.
        if (availableWidth <= 0)
        {
            return;
        }

        var fullText = GetFullText(target) ?? string.Empty;

        // Must be set before the first MeasureWidth, because measuring writes into the control.
        target.SetValue(IsApplyingProperty, true);
        try
        {
            // When the full text fits it is written back, undoing any earlier trim.
            if (MeasureWidth(adapter, target, fullText) <= availableWidth)
            {
                target.SetValue(DisplayedTextProperty, fullText);
                adapter.Write(target, fullText);
                SetIsTrimmed(target, false);
                return;
            }

            var ellipsisWidth = MeasureWidth(adapter, target, Ellipsis);
            var textBudget = availableWidth - ellipsisWidth;
            // With 100 available and an ellipsis 10 wide, the prefix may use 90; a budget of zero
            // or less shows the ellipsis alone.
            var prefix = textBudget <= 0 ? string.Empty : FindLongestPrefix(adapter, target, fullText, textBudget);
            var trimmed = prefix + Ellipsis;

            target.SetValue(DisplayedTextProperty, trimmed);
            adapter.Write(target, trimmed);
            SetIsTrimmed(target, true);
        }
        finally
        {
            // Cleared even if measuring throws, so later trims are not blocked.
            target.SetValue(IsApplyingProperty, false);
        }
    }

    /// <summary>
    /// Binary search over element counts: low is a count known to fit (0 trivially) and high the
    /// largest not yet ruled out. Middle rounds up so setting low = middle always makes progress.
    /// With 5 elements: middle 3 fits → low 3; middle 4 fails → high 3; the result is the first 3
    /// elements. This relies on wider prefixes never measuring narrower.
    /// </summary>
    private static string FindLongestPrefix(ITextAdapter adapter, TextBlock target, string text, double budget)
    {
        var elements = EnumerateTextElements(text);
        var low = 0;
        var high = elements.Count;

        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            var candidate = string.Concat(elements.Take(middle));
            if (MeasureWidth(adapter, target, candidate) <= budget)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }

        return low == 0 ? string.Empty : string.Concat(elements.Take(low));
    }

    /// <summary>
    /// StringInfo text elements keep surrogate pairs and a base character with its combining marks
    /// together, so the cut never falls inside an emoji.
    /// </summary>
    private static List<string> EnumerateTextElements(string text)
    {
        var elements = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return elements;
        }

        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            elements.Add(enumerator.GetTextElement());
        }

        return elements;
    }

    /// <summary>
    /// Leaves the measured string in the control, so ApplyTrim always writes the final text after
    /// measuring. Infinite size gives the single-line natural width.
    /// </summary>
    private static double MeasureWidth(ITextAdapter adapter, TextBlock target, string text)
    {
        adapter.Write(target, text);
        target.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return target.DesiredSize.Width;
    }

    private static double ResolveAvailableWidth(TextBlock target)
    {
        var parent = VisualTreeHelper.GetParent(target) as FrameworkElement;
        var width = parent is { ActualWidth: > 0 } ? parent.ActualWidth : 0d;
        // The parent's whole ActualWidth is used. The TextBlock's own ActualWidth is used only
        // when there is no FrameworkElement parent or it has no width yet.
        return width > 0 ? width : target.ActualWidth;
    }

    private static ITextAdapter ResolveAdapter(TextBlock target)
    {
        return target is Emoji.Wpf.TextBlock ? new EmojiTextAdapter() : new PlainTextAdapter();
    }

    /// <summary>
    /// Hides which Text property is read, written and watched, so the trimming logic is the same
    /// for both TextBlock kinds.
    /// </summary>
    private interface ITextAdapter
    {
        event EventHandler? TextValueChanged;
        string Read(TextBlock target);
        void Write(TextBlock target, string text);
        void Subscribe(TextBlock target);
        void Unsubscribe(TextBlock target);
    }

    private sealed class PlainTextAdapter : ITextAdapter
    {
        /// <summary>
        /// Shared by all instances; each adapter registers its own OnChanged, so events reach only
        /// that adapter's listeners.
        /// </summary>
        private static readonly DependencyPropertyDescriptor Descriptor =
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

        public event EventHandler? TextValueChanged;

        public string Read(TextBlock target) => target.Text;

        public void Write(TextBlock target, string text)
        {
            // SetCurrentValue changes the shown value without replacing an existing binding or
            // local value on Text.
            target.SetCurrentValue(TextBlock.TextProperty, text);
        }

        public void Subscribe(TextBlock target)
        {
            Descriptor.AddValueChanged(target, OnChanged);
        }

        public void Unsubscribe(TextBlock target)
        {
            Descriptor.RemoveValueChanged(target, OnChanged);
        }

        private void OnChanged(object? sender, EventArgs e)
            => TextValueChanged?.Invoke(sender, e);
    }

    private sealed class EmojiTextAdapter : ITextAdapter
    {
        private static readonly DependencyPropertyDescriptor Descriptor =
            DependencyPropertyDescriptor.FromProperty(Emoji.Wpf.TextBlock.TextProperty, typeof(Emoji.Wpf.TextBlock));

        public event EventHandler? TextValueChanged;

        public string Read(TextBlock target) => ((Emoji.Wpf.TextBlock)target).Text;

        public void Write(TextBlock target, string text)
        {
            // Writes to the emoji control's own Text property.
            target.SetCurrentValue(Emoji.Wpf.TextBlock.TextProperty, text);
        }

        public void Subscribe(TextBlock target)
        {
            Descriptor.AddValueChanged(target, OnChanged);
        }

        public void Unsubscribe(TextBlock target)
        {
            Descriptor.RemoveValueChanged(target, OnChanged);
        }

        private void OnChanged(object? sender, EventArgs e)
            => TextValueChanged?.Invoke(sender, e);
    }
}
