/*
 * Runs a four-box numeric code entry window over a VerifyCodeViewModel. Each box takes one digit,
 * typing moves focus forward, Backspace clears and steps back, and a paste spreads digits across
 * the boxes starting at the focused one. Both the text-changed handlers and the paste path end in
 * CheckAndSubmitCode, which asks the view model to submit once all four boxes hold text. The view
 * model's CloseRequested and FocusFirstInputRequested events drive closing and refocusing, and the
 * window detaches from both when it closes.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RenroRix.Popups.ViewModels;

namespace RenroRix.Popups.Views;

public partial class VerifyCodeWindow
{
    private readonly VerifyCodeViewModel _viewModel;
    /// <summary>
    /// True only while ApplyPastedCode writes box text. Each write raises a TextChanged handler,
    /// and this flag stops those handlers from submitting a half-filled code partway through a
    /// paste.
    /// </summary>
    private bool _isPasting;
    /// <summary>
    /// Limits Backspace to at most one queued focus move at a time. The queued callback clears it
    /// in its finally block.
    /// </summary>
    private bool _backspaceFocusPending;

    public VerifyCodeWindow(VerifyCodeViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        foreach (var textBox in GetTextBoxes())
        {
            // Routes pastes that arrive through WPF's data-object paste pipeline to
            // OnVerifyCodePasting. That handler cancels the box's own insertion.
            DataObject.AddPastingHandler(textBox, OnVerifyCodePasting);
        }
        _viewModel.CloseRequested += OnCloseRequested;
        _viewModel.FocusFirstInputRequested += OnFocusFirstInputRequested;


        Loaded += (_, _) => VerifyCode1.Focus();
    }

    private void OnCloseRequested()
    {
        // Detaching before Close stops a repeated request from running this again. OnClosed
        // detaches a second time, which does nothing for handlers that are already removed.
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.FocusFirstInputRequested -= OnFocusFirstInputRequested;
        Close();
    }

    private void OnFocusFirstInputRequested()
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        // Focus is deferred at Input priority so that it runs after the current work on the
        // dispatcher. It is skipped if the window is no longer visible by then.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!IsVisible) return;
            VerifyCode1.Focus();
            VerifyCode1.SelectAll();
        });
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _viewModel.CloseCommand.Execute(null);
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.FocusFirstInputRequested -= OnFocusFirstInputRequested;
        // Stops the view model's countdown on every close, including closes that did not come
        // through CloseRequested.
        _viewModel.StopCountdown();
        base.OnClosed(e);
    }

    private void OnVerifyCodePreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Blocks any composition that is not exactly one digit. In .NET, \d also matches non-ASCII
        // Unicode decimal digits.
        e.Handled = !Regex.IsMatch(e.Text, "^\\d$");
    }

    private void OnVerifyCodePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (sender is TextBox textBox)
            {
                // Ctrl+V is handled here so clipboard text goes through ApplyPastedCode. An empty
                // clipboard passes an empty string.
                ApplyPastedCode(textBox, Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty);
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Back)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Backspace is always handled by this code. A filled box is only cleared, while an
            // empty box clears the previous box and moves focus to it.
            e.Handled = true;

            if (!string.IsNullOrEmpty(textBox.Text))
            {
                textBox.Clear();
                return;
            }

            // VerifyCode1 maps to null, so Backspace in an empty first box does nothing.
            var previousTextBox = textBox == VerifyCode4
                ? VerifyCode3
                : textBox == VerifyCode3
                    ? VerifyCode2
                    : textBox == VerifyCode2
                        ? VerifyCode1
                        : null;

            if (previousTextBox is null)
            {
                return;
            }

            previousTextBox.Clear();
            ScheduleBackspaceFocus(previousTextBox);
        }
    }

    private void ScheduleBackspaceFocus(TextBox previousTextBox)
    {
        if (_backspaceFocusPending || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        _backspaceFocusPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            try
            {
                if (!IsVisible)
                {
                    return;
                }

                previousTextBox.Focus();
                previousTextBox.SelectAll();
            }
            finally
            {
                _backspaceFocusPending = false;
            }
        });
    }

    private void OnVerifyCodePasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox || !e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            return;
        }

        var pastedText = e.DataObject.GetData(DataFormats.UnicodeText) as string;
        ApplyPastedCode(textBox, pastedText);
        e.CancelCommand();
    }

    private void ApplyPastedCode(TextBox startTextBox, string? text)
    {
        // An ignored paste leaves the boxes unchanged. The callers still mark the key as handled
        // or cancel the command, so the default insertion never happens either.
        if (_viewModel.IsLoading)
        {
            return;
        }

        var textBoxes = GetTextBoxes();
        // Only the four code boxes can start a paste. Any other sender gives an index of -1 and
        // stops here.
        var startIndex = Array.IndexOf(textBoxes, startTextBox);
        if (startIndex < 0)
        {
            return;
        }

        var currentValues = textBoxes.Select(textBox => textBox.Text).ToArray();
        _isPasting = true;

        int appliedCount;
        try
        {
            // After ApplyPaste runs, the loop copies back only the first appliedCount entries of
            // currentValues, starting at startIndex.
            appliedCount = VerifyCodeInputHelper.ApplyPaste(currentValues, startIndex, text);
            for (var i = 0; i < appliedCount; i++)
            {
                textBoxes[startIndex + i].Text = currentValues[startIndex + i];
            }
        }
        finally
        {
            // Resetting in finally means an exception in ApplyPaste cannot leave submission
            // switched off for good.
            _isPasting = false;
        }

        var digits = VerifyCodeInputHelper.FilterDigits(text);

        // Focus goes to the box holding the last pasted digit, capped at the last box. Pasting
        // "12" at index 1 gives min(3, CodeLength) - 1, which is 2 when CodeLength is at least 3.
        // Pasting no digits at index 0 gives -1, so focus stays where it is.
        var focusIndex = Math.Min(startIndex + digits.Length, VerifyCodeInputHelper.CodeLength) - 1;
        if (focusIndex >= 0)
        {
            textBoxes[focusIndex].Focus();
            textBoxes[focusIndex].SelectAll();
        }

        // This is the one submission check for a paste, because the TextChanged handlers skipped
        // theirs while _isPasting was set.
        CheckAndSubmitCode();
    }

    private TextBox[] GetTextBoxes()
    {
        return [VerifyCode1, VerifyCode2, VerifyCode3, VerifyCode4];
    }

    private void OnVerifyCodeGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }

    private void OnVerifyCode1TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only a non-empty box moves focus forward. Clearing the box raises this handler too but
        // leaves focus where it is.
        if (!string.IsNullOrEmpty(VerifyCode1.Text))
        {
            VerifyCode2.Focus();
            VerifyCode2.SelectAll();
        }

        CheckAndSubmitCode();
    }

    private void OnVerifyCode2TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(VerifyCode2.Text))
        {
            VerifyCode3.Focus();
            VerifyCode3.SelectAll();
        }

        CheckAndSubmitCode();
    }

    private void OnVerifyCode3TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(VerifyCode3.Text))
        {
            VerifyCode4.Focus();
            VerifyCode4.SelectAll();
        }

        CheckAndSubmitCode();
    }

    private void OnVerifyCode4TextChanged(object sender, TextChangedEventArgs e)
    {
        CheckAndSubmitCode();
    }

    private void CheckAndSubmitCode()
    {
        if (_isPasting)
        {
            return;
        }

        // All four boxes must be non-empty. Any later edit that keeps them all filled calls
        // TrySubmitCode again.
        if (!string.IsNullOrEmpty(VerifyCode1.Text) &&
            !string.IsNullOrEmpty(VerifyCode2.Text) &&
            !string.IsNullOrEmpty(VerifyCode3.Text) &&
            !string.IsNullOrEmpty(VerifyCode4.Text))
        {
            _viewModel.TrySubmitCode();
        }
    }
}
