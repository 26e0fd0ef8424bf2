// Written by hand in place of what the XAML compiler generates for MainWindow.xaml (it can't run here):
// load the XAML, find the named elements, hook the events, and give the {Binding}s their source.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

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

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///src/WasapiTranscription/MainWindow.xaml");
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
        }
    }
}
