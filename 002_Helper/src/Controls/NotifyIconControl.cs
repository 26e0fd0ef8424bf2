using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalneLin.Helper;
using Forms = System.Windows.Forms;

namespace TalneLin.Controls
{
    /// <summary>The tray icon: a Windows Forms NotifyIcon driven by the bound NotifyIconViewModel.</summary>
    public class NotifyIconControl : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            nameof(IconSource), typeof(ImageSource), typeof(NotifyIconControl),
            new PropertyMetadata(null, (d, _) => ((NotifyIconControl)d).UpdateIcon()));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            nameof(ToolTipText), typeof(string), typeof(NotifyIconControl),
            new PropertyMetadata(string.Empty, (d, e) => ((NotifyIconControl)d).SetText(e.NewValue as string)));

        public static readonly DependencyProperty IconVisibleProperty = DependencyProperty.Register(
            nameof(IconVisible), typeof(bool), typeof(NotifyIconControl),
            new PropertyMetadata(false, (d, e) => ((NotifyIconControl)d)._notifyIcon.Visible = (bool)e.NewValue));

        public static readonly DependencyProperty ClickCommandProperty = DependencyProperty.Register(
            nameof(ClickCommand), typeof(ICommand), typeof(NotifyIconControl));

        private readonly Forms.NotifyIcon _notifyIcon = new();
        private System.Drawing.Icon? _icon;
        private bool _disposed;

        public NotifyIconControl()
        {
            Visibility = Visibility.Collapsed;
            _notifyIcon.MouseUp += OnMouseUp;
        }

        public ImageSource? IconSource
        {
            get => (ImageSource?)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        public string? ToolTipText
        {
            get => (string?)GetValue(ToolTipTextProperty);
            set => SetValue(ToolTipTextProperty, value);
        }

        public bool IconVisible
        {
            get => (bool)GetValue(IconVisibleProperty);
            set => SetValue(IconVisibleProperty, value);
        }

        public ICommand? ClickCommand
        {
            get => (ICommand?)GetValue(ClickCommandProperty);
            set => SetValue(ClickCommandProperty, value);
        }

        public ContextMenu? Menu { get; set; }

        private void OnMouseUp(object? sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                if (ClickCommand?.CanExecute(null) == true)
                {
                    ClickCommand.Execute(null);
                }
            }
            else if (e.Button == Forms.MouseButtons.Right && Menu != null)
            {
                Menu.Placement = PlacementMode.MousePoint;
                Menu.IsOpen = true;
            }
        }

        // Windows tooltips hold at most 127 characters.
        private void SetText(string? text)
        {
            text ??= string.Empty;
            _notifyIcon.Text = text.Length > 127 ? text[..127] : text;
        }

        private void UpdateIcon()
        {
            var previous = _icon;
            _icon = null;
            try
            {
                if (IconSource is BitmapImage { UriSource: { } uri })
                {
                    using var stream = Application.GetResourceStream(uri)?.Stream;
                    if (stream != null)
                    {
                        _icon = new System.Drawing.Icon(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(nameof(NotifyIconControl), "Load tray icon failed: " + LogHelper.MaskMessage(ex.Message));
            }

            _notifyIcon.Icon = _icon;
            previous?.Dispose();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _notifyIcon.MouseUp -= OnMouseUp;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _icon?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
