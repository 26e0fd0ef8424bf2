// Stands in for Emoji.Wpf.TextBlock of the Emoji.Wpf package (not served by NuGet): a WPF TextBlock with its own Text
// dependency property. The package draws emoji as colour glyphs; this one hands the text to the base TextBlock, so emoji
// show as the system font draws them.
using System.Windows;

namespace Emoji.Wpf;

public class TextBlock : System.Windows.Controls.TextBlock
{
    public static new readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text),
        typeof(string),
        typeof(TextBlock),
        new FrameworkPropertyMetadata(string.Empty, OnTextChanged));

    public new string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((System.Windows.Controls.TextBlock)d).Text = e.NewValue as string ?? string.Empty;
    }
}
