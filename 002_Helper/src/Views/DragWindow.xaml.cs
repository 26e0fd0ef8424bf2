/*
 * Shows a drag preview of a given element in a separate window. The constructor stores the
 * element, and on Loaded PrepareDragVisual paints a snapshot of it into rectMain and sizes the
 * layout, background and mask to match, copying the corner radius when there is one. On
 * SourceInitialized the window's extended style gains the layered and transparent bits, so mouse
 * input passes through the preview to windows beneath it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using RenroRix.ControlCenter.Controls;
using TalneLin.Controls;
using TalneLin.Helper;

namespace TalneLin.Views
{
    /// <summary>
    /// DragWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DragWindow : Window
    {
        /// <summary>
        /// Win32 index for the extended window style, read and written in Window_SourceInitialized.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_TRANSPARENT = 0x20;

        private FrameworkElement _dragElement;

        public DragWindow(FrameworkElement frameworkElement)
        {
            InitializeComponent();
            _dragElement = frameworkElement;
            this.Loaded += DragWindow_Loaded;
        }

        /// <summary>
        /// 准备拖动图形元素,叠加到  DragWindow 进行拖动.
        /// </summary>
        public bool PrepareDragVisual()
        {
            if (_dragElement == null)
            {
                return false;
            }

            // Forces a layout pass so ActualWidth and ActualHeight are current before the size
            // check.
            _dragElement.UpdateLayout();
            
            // 检查元素尺寸是否有效
            if (_dragElement.ActualWidth <= 0 || _dragElement.ActualHeight <= 0)
            {
                return false;
            }

            _dragElement.UpdateLayout();
            
            // 再次检查尺寸
            if (_dragElement.ActualWidth <= 0 || _dragElement.ActualHeight <= 0)
            {
                return false;
            }

            // 查找实际的可见子元素
            FrameworkElement visualElement = _dragElement;
            
            if (VisualTreeHelper.GetChildrenCount(_dragElement) > 0)
            {
                // Only the first visual child is considered, and it is used only if it has a
                // positive size. Otherwise the element itself is captured.
                var child = VisualTreeHelper.GetChild(_dragElement, 0) as FrameworkElement;
                if (child != null && child.ActualWidth > 0 && child.ActualHeight > 0)
                {
                    visualElement = child;
                }
            }

            visualElement.UpdateLayout();

            // 设置外层尺寸
            gridMain.Height = visualElement.ActualHeight + 20;
            gridMain.Width = visualElement.ActualWidth;

            // Stretch.None draws the visual at its own size instead of scaling it to fill
            // rectMain.
            VisualBrush visualBrush = new VisualBrush(visualElement)
            {
                Stretch = Stretch.None
            };

            rectMain.Fill = visualBrush;

            // 设置卡片背景
            cardBackground.Height = visualElement.ActualHeight;
            cardBackground.Width = visualElement.ActualWidth;
            borderMask.Height = visualElement.ActualHeight;
            borderMask.Width = visualElement.ActualWidth;

            if (visualElement is GlassCardBorder gcb)
            {
                // The single value from GlassCardBorder becomes a uniform radius on all four
                // corners.
                var cornerRadius = new CornerRadius(gcb.CornerRadius);
                cardBackground.CornerRadius = cornerRadius;
                borderMask.CornerRadius = cornerRadius;
            }
            else if (visualElement is Border border)
            {
                cardBackground.CornerRadius = border.CornerRadius;
                borderMask.CornerRadius = border.CornerRadius;
            }

            // Applies the new sizes at once, so the window has its final size right away.
            this.UpdateLayout();
            return true;
        }

        private void DragWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PrepareDragVisual();
        }

        /// <summary>
        /// 窗口初始化时设置扩展样式
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        { 
            // The cast expects the window's presentation source to be an HwndSource, which exists
            // once SourceInitialized is raised.
            IntPtr windowHandle = ((HwndSource)PresentationSource.FromVisual(this)).Handle;
            Int32 extendedStyle = WindowExtends.GetWindowLong(windowHandle, GWL_EXSTYLE);
            WindowExtends.SetWindowLong(windowHandle, GWL_EXSTYLE, extendedStyle | WS_EX_LAYERED | WS_EX_TRANSPARENT);
        }
    }
}
