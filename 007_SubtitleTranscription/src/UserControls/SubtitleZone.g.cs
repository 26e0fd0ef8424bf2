// Written by hand in place of what the XAML compiler generates for SubtitleZone.xaml (it can't run here):
// load the XAML, find the named elements, hook the events, and give the {Binding}s their source.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace SubtitleTranscription.UserControls
{
    partial class SubtitleZone : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        private RelativePanel TimeTipPanel;
        private Canvas VectorControl;
        private Line LineControl;
        private Canvas TimeControl;
        private Grid SubtitleTxtZone;
        private ScrollViewer OriginTxtZone;
        private RichTextBlock OriginZoneTxt;
        private ScrollViewer OriginSuspendZone;
        private ScrollViewer TranslationTxtZone;
        private RichTextBlock TranslationZoneTxt;
        private ScrollViewer TranslationSuspendZone;
        private HyperlinkButton GoBackNowBtn;

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent()
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///src/UserControls/SubtitleZone.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Nested);

            TimeTipPanel = (RelativePanel)FindName("TimeTipPanel");
            VectorControl = (Canvas)FindName("VectorControl");
            LineControl = (Line)FindName("LineControl");
            TimeControl = (Canvas)FindName("TimeControl");
            SubtitleTxtZone = (Grid)FindName("SubtitleTxtZone");
            OriginTxtZone = (ScrollViewer)FindName("OriginTxtZone");
            OriginZoneTxt = (RichTextBlock)FindName("OriginZoneTxt");
            OriginSuspendZone = (ScrollViewer)FindName("OriginSuspendZone");
            TranslationTxtZone = (ScrollViewer)FindName("TranslationTxtZone");
            TranslationZoneTxt = (RichTextBlock)FindName("TranslationZoneTxt");
            TranslationSuspendZone = (ScrollViewer)FindName("TranslationSuspendZone");
            GoBackNowBtn = (HyperlinkButton)FindName("GoBackNowBtn");

            TimeTipPanel.SizeChanged += TimeTipPanel_SizeChanged;
            OriginTxtZone.ViewChanged += OriginZone_ViewChanged;
            OriginTxtZone.PointerEntered += OriginTxtZone_PointerEntered;
            OriginTxtZone.PointerExited += OriginTxtZone_PointerExited;
            OriginZoneTxt.LostFocus += OriginZoneTxt_LostFocus;
            OriginZoneTxt.SelectionChanged += OriginZoneTxt_SelectionChanged;
            OriginZoneTxt.SizeChanged += OriginZoneTxt_SizeChanged;
            TranslationTxtZone.ViewChanged += TranslationZone_ViewChanged;
            TranslationTxtZone.PointerEntered += TranslationTxtZone_PointerEntered;
            TranslationTxtZone.PointerExited += TranslationTxtZone_PointerExited;
            TranslationZoneTxt.LostFocus += TranslationZoneTxt_LostFocus;
            TranslationZoneTxt.SelectionChanged += TranslationZoneTxt_SelectionChanged;
            TranslationZoneTxt.SizeChanged += TranslationZoneTxt_SizeChanged;
            GoBackNowBtn.Click += GoBackNowBtn_Click;

            // x:Bind 绑定控件自身的属性：{Binding} 的数据源是控件自己（设在内容根上，不影响 MainWindow 对控件的绑定）
            ((FrameworkElement)this.Content).DataContext = this;
            // 显隐的 x:Bind 经属性的 get 访问器取值（只显示一侧时另一侧收起），控件加载时及依赖属性变化时赋给目标
            void Bind(DependencyProperty source, Action update)
            {
                Loading += (sender, e) => update();
                RegisterPropertyChangedCallback(source, (sender, dp) => update());
            }
            Bind(OriginTxtZoneVisibilityProperty, () => OriginTxtZone.Visibility = OriginTxtZoneVisibility);
            Bind(OriginSuspendZoneVisibilityProperty, () => OriginSuspendZone.Visibility = OriginSuspendZoneVisibility);
            Bind(TranslationTxtZoneVisibilityProperty, () => TranslationTxtZone.Visibility = TranslationTxtZoneVisibility);
            Bind(TranslationSuspendZoneVisibilityProperty, () => TranslationSuspendZone.Visibility = TranslationSuspendZoneVisibility);
        }
    }
}
