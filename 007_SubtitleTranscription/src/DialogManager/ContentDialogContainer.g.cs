// Written by hand in place of what the XAML compiler generates for ContentDialogContainer.xaml (it can't run here):
// load the XAML, find the named elements, hook the events, and give the {Binding}s their source.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SubtitleTranscription.DialogManager
{
    partial class ContentDialogContainer : global::Microsoft.UI.Xaml.Window
    {
        private StackPanel BottomFunction;
        private Button LeftButton;
        private Canvas BtnSpan;
        private Button RightButton;
        private TextBlock Title;
        private TextBlock TxtContent;
        private StackPanel ControlContent;
        private TextBlock SubtitleContentTip;
        private Grid ExportPathZone;
        private TextBlock ExportPathTip;
        private TextBlock ExportPath;
        private CheckBox ControlContentCheck;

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

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///src/DialogManager/ContentDialogContainer.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Nested);

            var root = (FrameworkElement)this.Content;
            BottomFunction = (StackPanel)root.FindName("BottomFunction");
            LeftButton = (Button)root.FindName("LeftButton");
            BtnSpan = (Canvas)root.FindName("BtnSpan");
            RightButton = (Button)root.FindName("RightButton");
            Title = (TextBlock)root.FindName("Title");
            TxtContent = (TextBlock)root.FindName("TxtContent");
            ControlContent = (StackPanel)root.FindName("ControlContent");
            SubtitleContentTip = (TextBlock)root.FindName("SubtitleContentTip");
            ExportPathZone = (Grid)root.FindName("ExportPathZone");
            ExportPathTip = (TextBlock)root.FindName("ExportPathTip");
            ExportPath = (TextBlock)root.FindName("ExportPath");
            ControlContentCheck = (CheckBox)root.FindName("ControlContentCheck");

            this.Closed += Window_Closed;
            // x:Bind 的数据源 ViewModel 在构造函数里 InitializeComponent 之后才赋值，加载时交给 {Binding}
            root.Loaded += (sender, e) => root.DataContext = ViewModel;
            LeftButton.Click += LeftButton_Click;
            RightButton.Click += RightButton_Click;
        }
    }
}
