// Written by hand in place of what the XAML compiler generates for MainWindow.xaml (it can't run here):
// load the XAML, find the named elements, hook the events, and give the {Binding}s their source.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SubtitleTranscription.UserControls;

namespace SubtitleTranscription
{
    partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        private Grid AppTitleBar;
        private ColumnDefinition LeftPaddingColumn;
        private ColumnDefinition LeftMenuColumn;
        private ColumnDefinition DragColumn;
        private ColumnDefinition RightMenuColumn;
        private ColumnDefinition RightPaddingColumn;
        private StackPanel LeftMenu;
        private Canvas DragZone;
        private StackPanel RightMenu;
        private HyperlinkButton HigherFontsizeBtn;
        private HyperlinkButton LowerFontsizeBtn;
        private HyperlinkButton ExportBtn;
        private AppBarToggleButton TranslationToggle;
        private SplitButton ZoneVisibleSet;
        private ToggleMenuFlyoutItem TranslateOnly;
        private ToggleMenuFlyoutItem BothLanguage;
        private ToggleMenuFlyoutItem ZhcnLangu;
        private ToggleMenuFlyoutItem EnusLangu;
        private ToggleMenuFlyoutItem MicSource;
        private ToggleMenuFlyoutItem SpeakerSource;
        private ToggleMenuFlyoutItem MixSource;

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

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///src/MainWindow.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Nested);

            var root = (FrameworkElement)this.Content;
            AppTitleBar = (Grid)root.FindName("AppTitleBar");
            LeftPaddingColumn = (ColumnDefinition)root.FindName("LeftPaddingColumn");
            LeftMenuColumn = (ColumnDefinition)root.FindName("LeftMenuColumn");
            DragColumn = (ColumnDefinition)root.FindName("DragColumn");
            RightMenuColumn = (ColumnDefinition)root.FindName("RightMenuColumn");
            RightPaddingColumn = (ColumnDefinition)root.FindName("RightPaddingColumn");
            LeftMenu = (StackPanel)root.FindName("LeftMenu");
            DragZone = (Canvas)root.FindName("DragZone");
            RightMenu = (StackPanel)root.FindName("RightMenu");
            HigherFontsizeBtn = (HyperlinkButton)root.FindName("HigherFontsizeBtn");
            LowerFontsizeBtn = (HyperlinkButton)root.FindName("LowerFontsizeBtn");
            ExportBtn = (HyperlinkButton)root.FindName("ExportBtn");
            TranslationToggle = (AppBarToggleButton)root.FindName("TranslationToggle");
            ZoneVisibleSet = (SplitButton)root.FindName("ZoneVisibleSet");
            TranslateOnly = (ToggleMenuFlyoutItem)root.FindName("TranslateOnly");
            BothLanguage = (ToggleMenuFlyoutItem)root.FindName("BothLanguage");
            ZhcnLangu = (ToggleMenuFlyoutItem)root.FindName("ZhcnLangu");
            EnusLangu = (ToggleMenuFlyoutItem)root.FindName("EnusLangu");
            MicSource = (ToggleMenuFlyoutItem)root.FindName("MicSource");
            SpeakerSource = (ToggleMenuFlyoutItem)root.FindName("SpeakerSource");
            MixSource = (ToggleMenuFlyoutItem)root.FindName("MixSource");

            this.Closed += Window_ClosedAsync;
            // x:Bind 的数据源 ViewModel 在构造函数里 InitializeComponent 之后才赋值，加载时交给 {Binding}
            AppTitleBar.Loaded += (sender, e) => AppTitleBar.DataContext = ViewModel;
            AppTitleBar.Loaded += AppTitleBar_Loaded;
            LeftMenu.SizeChanged += LeftMenu_SizeChanged;
            RightMenu.SizeChanged += RightMenu_SizeChanged;
            ExportBtn.Click += ExportBtn_Click;
            TranslationToggle.Checked += TranslationToggle_Checked;
            TranslationToggle.Unchecked += TranslationToggle_Unchecked;
            // SubtitleZone 的 x:Bind 经控件属性的 set 访问器赋值（其中的逻辑才会执行）：窗口首次激活时赋初值，之后 ViewModel 通知
            // 哪个属性变化就再赋哪个；TwoWay 的属性在控件上变化时经 get 访问器写回 ViewModel
            var subtitleZone = (SubtitleZone)root.FindName("SubtitleZone");
            var subtitleZoneBindings = new Dictionary<string, Action>
            {
                [nameof(ViewModel.PreOriginalTxt)] = () => subtitleZone.PreOriginalTxt = ViewModel.PreOriginalTxt.ToString(),
                [nameof(ViewModel.NewOriginalTxt)] = () => subtitleZone.NewOriginalTxt = ViewModel.NewOriginalTxt,
                [nameof(ViewModel.PreTranslationTxt)] = () => subtitleZone.PreTranslationTxt = ViewModel.PreTranslationTxt.ToString(),
                [nameof(ViewModel.NewTranslationTxt)] = () => subtitleZone.NewTranslationTxt = ViewModel.NewTranslationTxt,
                [nameof(ViewModel.ZoneFontSize)] = () => subtitleZone.ZoneFontSize = ViewModel.ZoneFontSize,
                [nameof(ViewModel.ZoneLineHeight)] = () => subtitleZone.ZoneLineHeight = ViewModel.ZoneLineHeight,
                [nameof(ViewModel.ZoneType)] = () => subtitleZone.SubtitleZoneType = ViewModel.ZoneType,
                [nameof(ViewModel.WorkState)] = () => subtitleZone.SubtitleWorkState = ViewModel.WorkState,
                [nameof(ViewModel.ZoneLanguage)] = () => subtitleZone.SubtitleZoneLanguage = ViewModel.ZoneLanguage,
                [nameof(ViewModel.OriginSuspendTxt)] = () => subtitleZone.OriginalSuspendTxt = ViewModel.OriginSuspendTxt.ToString(),
                [nameof(ViewModel.TranslationSuspendTxt)] = () => subtitleZone.TranslationSuspendTxt = ViewModel.TranslationSuspendTxt.ToString(),
                [nameof(ViewModel.PreOriginTxts)] = () => subtitleZone.PreOriginTxts = ViewModel.PreOriginTxts,
                [nameof(ViewModel.PreTranslationTxts)] = () => subtitleZone.PreTranslationTxts = ViewModel.PreTranslationTxts,
                [nameof(ViewModel.TimeTipLists)] = () => subtitleZone.TimeTipLists = ViewModel.TimeTipLists,
            };
            var subtitleZoneBound = false;
            this.Activated += (sender, e) =>
            {
                if (subtitleZoneBound)
                {
                    return;
                }
                subtitleZoneBound = true;
                foreach (var update in subtitleZoneBindings.Values)
                {
                    update();
                }
                ViewModel.PropertyChanged += (s, args) => subtitleZoneBindings.GetValueOrDefault(args.PropertyName ?? string.Empty)?.Invoke();
                subtitleZone.RegisterPropertyChangedCallback(SubtitleZone.ZoneFontSizeProperty, (s, dp) => ViewModel.ZoneFontSize = subtitleZone.ZoneFontSize);
                subtitleZone.RegisterPropertyChangedCallback(SubtitleZone.ZoneLineHeightProperty, (s, dp) => ViewModel.ZoneLineHeight = subtitleZone.ZoneLineHeight);
                subtitleZone.RegisterPropertyChangedCallback(SubtitleZone.SubtitleZoneTypeProperty, (s, dp) => ViewModel.ZoneType = subtitleZone.SubtitleZoneType);
                subtitleZone.RegisterPropertyChangedCallback(SubtitleZone.SubtitleWorkStateProperty, (s, dp) => ViewModel.WorkState = subtitleZone.SubtitleWorkState);
                subtitleZone.RegisterPropertyChangedCallback(SubtitleZone.SubtitleZoneLanguageProperty, (s, dp) => ViewModel.ZoneLanguage = subtitleZone.SubtitleZoneLanguage);
            };
        }
    }
}
