/*
 * Shows live subtitle text in an original pane and a translation pane, each paired with a suspend
 * pane that is shown while not working, and lets the user scroll back through earlier subtitle
 * segments. Incoming text arrives through the Pre and New text properties, which drop values while
 * _stopTextBind is set. Selecting text or scrolling into history sets that flag. Clearing the
 * selection or losing focus starts a 5-second one-shot timer whose callback, queued on the UI
 * dispatcher, calls ResetSubtitleZone to clear the flag and scroll both panes to the bottom.
 * Scrolling sets zoneScale, the fraction scrolled, which places the time tip panel, syncs the
 * other pane and drives RollBackView; RollBackView then steps subtitleIndex through the three
 * parallel lists PreOriginTxts, PreTranslationTxts and TimeTipLists. SubtitleZoneType picks which
 * panes show and their grid rows, and SubtitleWorkState switches between the text panes and the
 * suspend panes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SubtitleTranscription.UIManager;
using SubtitleTranscription.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using static SubtitleTranscription.ResourcesManager.ResourcesManager;

namespace SubtitleTranscription.UserControls
{
    /// <summary>
    /// SubtitleZone.
    /// </summary>
    /// <remarks>
    /// SubtitleZone.
    /// </remarks>
    public sealed partial class SubtitleZone : UserControl
    {
        /// <summary>
        /// Default suspend texts, read from resources once when the type is initialised; they
        /// become the default values of OriginalSuspendTxt and TranslationSuspendTxt.
        /// </summary>
        private static string _suspendZhTxt = Resources("ListeningTxtZhSystem");
        private static string _suspendEnTxt = Resources("ListeningTxtEnSystem");

        /// <summary>
        /// Created lazily by StartTextBindTimer and then reused through Change. StopTextBindTimer
        /// and ResetSubtitleZone park it with Timeout.Infinite.
        /// </summary>
        private System.Threading.Timer _stopTextBindTimer;
        /// <summary>
        /// While true, the setters of PreOriginalTxt, NewOriginalTxt, PreTranslationTxt and
        /// NewTranslationTxt drop incoming values, so text under a selection or a history view
        /// stays put. Only ResetSubtitleZone sets it back to false.
        /// </summary>
        private bool _stopTextBind;

        /// <summary>
        /// Index of the shown segment, shared by PreOriginTxts, PreTranslationTxts and
        /// TimeTipLists. It sits on the last segment during live display and is stepped only inside
        /// the RollBackView setter.
        /// </summary>
        private int subtitleIndex = 0;
        /// <summary>
        /// Scroll fraction from 0 at the top to 1 at the bottom. It is written by the ViewChanged
        /// handlers and read by RollBackView to pick a time tip and to decide when to step to
        /// another segment.
        /// </summary>
        private double zoneScale;
        /// <summary>
        /// Only the pane under the pointer drives the other pane's scroll. When the follower pane
        /// then raises its own ViewChanged, its flag is false, so the scroll does not echo back to
        /// the leading pane.
        /// </summary>
        private bool pointerInOriginZone;
        private bool pointerInTranslationZone;

        private bool rollBackView = false;
        private bool translationVisible = false;
        private string tag = "SubtitleZone";
        private bool originVisible = true;

        /// <summary>
        /// Applies the origin-only layout and the suspend panes to match the default
        /// SubtitleZoneType and SubtitleWorkState. The property setters act only on a change, so
        /// they would never run for those defaults.
        /// </summary>
        public SubtitleZone()
        {
            this.InitializeComponent();
            OnlyShowOriginZone();
            SetSuspendState();
        }

        public static readonly DependencyProperty HistoryOriginalTxtProperty = DependencyProperty.Register(nameof(HistoryOriginalTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(default(string)));
        public static readonly DependencyProperty PreOriginalTxtProperty = DependencyProperty.Register(nameof(PreOriginalTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(default(string)));
        public static readonly DependencyProperty NewOriginalTxtProperty = DependencyProperty.Register(nameof(NewOriginalTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(default(string)));
        public static readonly DependencyProperty HistoryTranslationTxtProperty = DependencyProperty.Register(nameof(HistoryTranslationTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(default(string)));
        public static readonly DependencyProperty PreTranslationTxtProperty = DependencyProperty.Register(nameof(PreTranslationTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(default(string)));
        public static readonly DependencyProperty NewTranslationTxtProperty = DependencyProperty.Register(nameof(NewTranslationTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(default(string)));
        /// <summary>
        /// The suspend texts default to the resource strings loaded above; the other text
        /// properties default to null.
        /// </summary>
        public static readonly DependencyProperty OriginalSuspendTxtProperty = DependencyProperty.Register(nameof(OriginalSuspendTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(_suspendZhTxt));
        public static readonly DependencyProperty TranslationSuspendTxtProperty = DependencyProperty.Register(nameof(TranslationSuspendTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(_suspendEnTxt));
        public static readonly DependencyProperty ZoneFontSizeProperty = DependencyProperty.Register(nameof(ZoneFontSize), typeof(int), typeof(SubtitleZone), new PropertyMetadata(default(int)));
        public static readonly DependencyProperty ZoneLineHeightProperty = DependencyProperty.Register(nameof(ZoneLineHeight), typeof(int), typeof(SubtitleZone), new PropertyMetadata(default(int)));
        /// <summary>
        /// Setting either of these properties to its current value does nothing, because the CLR
        /// setters compare first.
        /// </summary>
        public static readonly DependencyProperty SubtitleZoneTypeProperty = DependencyProperty.Register(nameof(SubtitleZoneType), typeof(SubtitleZoneType), typeof(SubtitleZone), new PropertyMetadata(SubtitleZoneType.kOnlyShowOriginZone));
        public static readonly DependencyProperty SubtitleWorkStateProperty = DependencyProperty.Register(nameof(SubtitleWorkState), typeof(SubtitleWorkState), typeof(SubtitleZone), new PropertyMetadata(SubtitleWorkState.kListening));
        public static readonly DependencyProperty SubtitleZoneLanguageProperty = DependencyProperty.Register(nameof(SubtitleZoneLanguage), typeof(DllHelper.LanguageType), typeof(SubtitleZone), new PropertyMetadata(DllHelper.LanguageType.kZhcn));
        /// <summary>
        /// These four properties store the visibility chosen by the work state. Their CLR getters
        /// still report Collapsed while the pane's side is hidden by OriginVisible or
        /// TranslationVisible.
        /// </summary>
        public static readonly DependencyProperty OriginTxtZoneVisibilityProperty = DependencyProperty.Register(nameof(OriginTxtZoneVisibility), typeof(Microsoft.UI.Xaml.Visibility), typeof(SubtitleZone), new PropertyMetadata(Microsoft.UI.Xaml.Visibility.Visible));
        public static readonly DependencyProperty OriginSuspendZoneVisibilityProperty = DependencyProperty.Register(nameof(OriginSuspendZoneVisibility), typeof(Microsoft.UI.Xaml.Visibility), typeof(SubtitleZone), new PropertyMetadata(Microsoft.UI.Xaml.Visibility.Visible));
        public static readonly DependencyProperty TranslationTxtZoneVisibilityProperty = DependencyProperty.Register(nameof(TranslationTxtZoneVisibility), typeof(Microsoft.UI.Xaml.Visibility), typeof(SubtitleZone), new PropertyMetadata(Microsoft.UI.Xaml.Visibility.Visible));
        public static readonly DependencyProperty TranslationSuspendZoneVisibilityProperty = DependencyProperty.Register(nameof(TranslationSuspendZoneVisibility), typeof(Microsoft.UI.Xaml.Visibility), typeof(SubtitleZone), new PropertyMetadata(Microsoft.UI.Xaml.Visibility.Visible));
        public static readonly DependencyProperty TimeTipTxtProperty = DependencyProperty.Register(nameof(TimeTipTxt), typeof(string), typeof(SubtitleZone), new PropertyMetadata(default(string)));
        /// <summary>
        /// Read in parallel by subtitleIndex: entry i of each text list holds segment i's text, and
        /// TimeTipLists[i] holds that segment's time tips, which are looked up by scroll fraction.
        /// </summary>
        public static readonly DependencyProperty PreOriginTxtsProperty = DependencyProperty.Register(nameof(PreOriginTxts), typeof(List<StringBuilder>), typeof(SubtitleZone), new PropertyMetadata(default(List<StringBuilder>)));
        public static readonly DependencyProperty PreTranslationTxtsProperty = DependencyProperty.Register(nameof(PreTranslationTxts), typeof(List<StringBuilder>), typeof(SubtitleZone), new PropertyMetadata(default(List<StringBuilder>)));
        public static readonly DependencyProperty TimeTipListsProperty = DependencyProperty.Register(nameof(TimeTipLists), typeof(List<List<string>>), typeof(SubtitleZone), new PropertyMetadata(default(List<List<string>>)));

        /// <summary>
        /// Setting true runs even when the view is already in history. Each time, it shows the tip
        /// and the go-back button, freezes binding, picks the tip for zoneScale and, at either end
        /// of the segment, moves to the neighbouring segment. Setting false acts only on a real
        /// change.
        /// </summary>
        public bool RollBackView
        {
            get => rollBackView;
            set
            {
                if (value)
                {
                    this.TimeTipPanel.Visibility = Visibility.Visible;
                    GoBackNowBtn.Visibility = Visibility.Visible;
                    StopTextBindTimer();
                    // Maps the fraction to a clamped tip index. With 4 tips, zoneScale 0.3 gives
                    // ceil(1.2) = 2, and zoneScale 1.0 gives ceil(4.0) = 4, clamped to 3. Only a
                    // scale of exactly 0 or less yields tip 0.
                    int index = Convert.ToInt32(Math.Ceiling(zoneScale * TimeTipLists[subtitleIndex].Count));
                    index = index < 0 ? 0 : index;
                    index = (TimeTipLists[subtitleIndex].Count - 1) < index ? TimeTipLists[subtitleIndex].Count - 1 : index;
                    TimeTipTxt = TimeTipLists[subtitleIndex][index];
                    // Within 1% of the bottom, step to the next segment if there is one. Its text
                    // goes into the History properties and the Pre properties are cleared. Both
                    // panes are then scrolled to their middle (scale 0.5), moving the view away
                    // from both step thresholds.
                    if (zoneScale > 0.99 && subtitleIndex < TimeTipLists.Count - 1)
                    {
                        subtitleIndex++;
                        SetSubtitleZoneTxt("", "", PreOriginTxts[subtitleIndex].ToString(), PreTranslationTxts[subtitleIndex].ToString(), 0.5);
                    }
                    else if (zoneScale < 0.01 && subtitleIndex > 0)
                    {
                        // Within 1% of the top, step back to the previous segment in the same way.
                        subtitleIndex--;
                        SetSubtitleZoneTxt("", "", PreOriginTxts[subtitleIndex].ToString(), PreTranslationTxts[subtitleIndex].ToString(), 0.5);
                    }
                }
                else if (value != rollBackView)
                {
                    // Leaving history view: the latest segment goes back into the Pre text and the
                    // History text is cleared. Scale 0 skips scrolling here because
                    // ResetSubtitleZone scrolls both panes to the bottom next.
                    this.TimeTipPanel.Visibility = Visibility.Collapsed;
                    GoBackNowBtn.Visibility = Visibility.Collapsed;
                    SetSubtitleZoneTxt(PreOriginTxts[PreOriginTxts.Count - 1].ToString(), PreTranslationTxts[PreTranslationTxts.Count - 1].ToString(), "", "", 0);
                    this.ResetSubtitleZone();
                }
                // Assigned last, so the change check above compares against the previous state.
                rollBackView = value;
            }
        }

        /// <summary>
        /// Writes the Pre text through SetValue rather than the PreOriginalTxt and
        /// PreTranslationTxt setters. It therefore works while _stopTextBind is set and leaves
        /// subtitleIndex alone. A scale of 0 or less keeps the current scroll positions; otherwise
        /// both panes go to that fraction of their scrollable height.
        /// </summary>
        private void SetSubtitleZoneTxt(string preOriginTxt, string preTranslationTxt, string historyOriginTxt, string historyTranslationTxt, double scale)
        {
            SetValue(PreOriginalTxtProperty, preOriginTxt);
            SetValue(PreTranslationTxtProperty, preTranslationTxt);
            HistoryOriginalTxt = historyOriginTxt;
            HistoryTranslationTxt = historyTranslationTxt;
            if (scale > 0d)
            {
                this.OriginTxtZone.ScrollToVerticalOffset(OriginTxtZone.ScrollableHeight * scale);
                this.TranslationTxtZone.ScrollToVerticalOffset(TranslationTxtZone.ScrollableHeight * scale);
            }
        }

        /// <summary>
        /// The flag takes effect only inside the getters of the two origin visibility properties,
        /// so both are refreshed after it changes.
        /// </summary>
        public bool OriginVisible
        {
            get => originVisible;
            set
            {
                originVisible = value;
                RefreshVisibility(OriginTxtZoneVisibilityProperty);
                RefreshVisibility(OriginSuspendZoneVisibilityProperty);
            }
        }

        /// <summary>
        /// Same as OriginVisible, for the two translation visibility properties.
        /// </summary>
        public bool TranslationVisible
        {
            get => translationVisible;
            set
            {
                translationVisible = value;
                RefreshVisibility(TranslationTxtZoneVisibilityProperty);
                RefreshVisibility(TranslationSuspendZoneVisibilityProperty);
            }
        }

        // 同值赋值不触发变更通知：先切换再恢复，让显隐按新的 OriginVisible/TranslationVisible 重新取值
        private void RefreshVisibility(DependencyProperty property)
        {
            // Reads the stored value with GetValue rather than through the CLR getter, so a
            // state-driven Visible is kept even while the getter reports Collapsed.
            Microsoft.UI.Xaml.Visibility visibility = (Microsoft.UI.Xaml.Visibility)GetValue(property);
            SetValue(property, visibility == Microsoft.UI.Xaml.Visibility.Visible ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible);
            SetValue(property, visibility);
        }

        public string HistoryOriginalTxt
        {
            get => (string)GetValue(HistoryOriginalTxtProperty);
            set => SetValue(HistoryOriginalTxtProperty, value);
        }

        /// <summary>
        /// When not frozen, each value also points subtitleIndex at the last entry of
        /// PreOriginTxts, keeping live display on the newest segment. When frozen, the value is
        /// dropped, not queued.
        /// </summary>
        public string PreOriginalTxt
        {
            get => (string)GetValue(PreOriginalTxtProperty);
            set
            {
                if (!_stopTextBind)
                {
                    if (PreOriginTxts != null)
                    {
                        subtitleIndex = PreOriginTxts.Count - 1;
                    }
                    SetValue(PreOriginalTxtProperty, value);
                }
            }
        }

        /// <summary>
        /// Dropped while frozen, like PreOriginalTxt, but without touching subtitleIndex.
        /// </summary>
        public string NewOriginalTxt
        {
            get => (string)GetValue(NewOriginalTxtProperty);
            set
            {
                if (!_stopTextBind)
                {
                    SetValue(NewOriginalTxtProperty, value);
                }
            }
        }

        public string HistoryTranslationTxt
        {
            get => (string)GetValue(HistoryTranslationTxtProperty);
            set => SetValue(HistoryTranslationTxtProperty, value);
        }

        /// <summary>
        /// Dropped while frozen; unlike PreOriginalTxt, it does not move subtitleIndex.
        /// </summary>
        public string PreTranslationTxt
        {
            get => (string)GetValue(PreTranslationTxtProperty);
            set
            {
                if (!_stopTextBind)
                {
                    SetValue(PreTranslationTxtProperty, value);
                }
            }
        }

        public string NewTranslationTxt
        {
            get => (string)GetValue(NewTranslationTxtProperty);
            set
            {
                if (!_stopTextBind)
                {
                    SetValue(NewTranslationTxtProperty, value);
                }
            }
        }

        public string OriginalSuspendTxt
        {
            get => (string)GetValue(OriginalSuspendTxtProperty);
            set => SetValue(OriginalSuspendTxtProperty, value);
        }

        public string TranslationSuspendTxt
        {
            get => (string)GetValue(TranslationSuspendTxtProperty);
            set => SetValue(TranslationSuspendTxtProperty, value);
        }

        public int ZoneFontSize
        {
            get => (int)GetValue(ZoneFontSizeProperty);
            set => SetValue(ZoneFontSizeProperty, value);
        }

        public int ZoneLineHeight
        {
            get => (int)GetValue(ZoneLineHeightProperty);
            set => SetValue(ZoneLineHeightProperty, value);
        }

        /// <summary>
        /// Only a real change is stored and applied through ModifyType.
        /// </summary>
        public SubtitleZoneType SubtitleZoneType
        {
            get => (SubtitleZoneType)GetValue(SubtitleZoneTypeProperty);
            set
            {
                if (SubtitleZoneType != value)
                {
                    SetValue(SubtitleZoneTypeProperty, value);
                    ModifyType(value);
                }
            }
        }

        /// <summary>
        /// Only a real change is stored and applied through ModifyState, which first leaves any
        /// history view.
        /// </summary>
        public SubtitleWorkState SubtitleWorkState
        {
            get => (SubtitleWorkState)GetValue(SubtitleWorkStateProperty);
            set
            {
                if (SubtitleWorkState != value)
                {
                    SetValue(SubtitleWorkStateProperty, value);
                    ModifyState(value);
                }
            }
        }

        public DllHelper.LanguageType SubtitleZoneLanguage
        {
            get => (DllHelper.LanguageType)GetValue(SubtitleZoneLanguageProperty);
            set => SetValue(SubtitleZoneLanguageProperty, value);
        }

        /// <summary>
        /// A hidden side reports Collapsed whatever is stored. State changes made while it is
        /// hidden are kept and apply once the side is shown again.
        /// </summary>
        public Microsoft.UI.Xaml.Visibility OriginTxtZoneVisibility
        {
            get
            {
                if (!OriginVisible)
                {
                    return Microsoft.UI.Xaml.Visibility.Collapsed;
                }
                return (Microsoft.UI.Xaml.Visibility)GetValue(OriginTxtZoneVisibilityProperty);
            }
            set => SetValue(OriginTxtZoneVisibilityProperty, value);
        }

        public Microsoft.UI.Xaml.Visibility OriginSuspendZoneVisibility
        {
            get
            {
                if (!OriginVisible)
                {
                    return Microsoft.UI.Xaml.Visibility.Collapsed;
                }
                return (Microsoft.UI.Xaml.Visibility)GetValue(OriginSuspendZoneVisibilityProperty);
            }
            set => SetValue(OriginSuspendZoneVisibilityProperty, value);
        }

        public Microsoft.UI.Xaml.Visibility TranslationTxtZoneVisibility
        {
            get
            {
                if (!TranslationVisible)
                {
                    return Microsoft.UI.Xaml.Visibility.Collapsed;
                }
                return (Microsoft.UI.Xaml.Visibility)GetValue(TranslationTxtZoneVisibilityProperty);
            }
            set => SetValue(TranslationTxtZoneVisibilityProperty, value);
        }

        public Microsoft.UI.Xaml.Visibility TranslationSuspendZoneVisibility
        {
            get
            {
                if (!TranslationVisible)
                {
                    return Microsoft.UI.Xaml.Visibility.Collapsed;
                }
                return (Microsoft.UI.Xaml.Visibility)GetValue(TranslationSuspendZoneVisibilityProperty);
            }
            set => SetValue(TranslationSuspendZoneVisibilityProperty, value);
        }

        public string TimeTipTxt
        {
            get => (string)GetValue(TimeTipTxtProperty);
            set => SetValue(TimeTipTxtProperty, value);
        }

        public List<StringBuilder> PreOriginTxts
        {
            get => (List<StringBuilder>)GetValue(PreOriginTxtsProperty);
            set => SetValue(PreOriginTxtsProperty, value);
        }

        public List<StringBuilder> PreTranslationTxts
        {
            get => (List<StringBuilder>)GetValue(PreTranslationTxtsProperty);
            set => SetValue(PreTranslationTxtsProperty, value);
        }

        public List<List<string>> TimeTipLists
        {
            get => (List<List<string>>)GetValue(TimeTipListsProperty);
            set => SetValue(TimeTipListsProperty, value);
        }

        /// <summary>
        /// Returns to live view by scrolling both panes to the bottom. When the scroll lands at the
        /// bottom with subtitleIndex on the last segment, the next view change computes
        /// RollBackView as false.
        /// </summary>
        private void GoBackNowBtn_Click(object sender, RoutedEventArgs e)
        {
            LogHelper.Info(tag, nameof(GoBackNowBtn_Click));
            ResetSubtitleZone();
        }

        /// <summary>
        /// Keeps the pane pinned to the bottom as the text grows. This is skipped in history view
        /// so the user's position holds.
        /// </summary>
        private void TranslationZoneTxt_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (rollBackView)
            {
                return;
            }
            TranslationTxtZone.ScrollToVerticalOffset(TranslationTxtZone.ScrollableHeight);
        }

        /// <summary>
        /// Same as the translation handler: follow new text unless the user is viewing history.
        /// </summary>
        private void OriginZoneTxt_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (rollBackView)
            {
                return;
            }
            OriginTxtZone.ScrollToVerticalOffset(OriginTxtZone.ScrollableHeight);
        }

        /// <summary>
        /// Sets the line's end so it fills the panel width left beside the time text.
        /// </summary>
        private void TimeTipPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            LineControl.X2 = TimeTipPanel.ActualWidth - TimeControl.ActualWidth;
        }

        /// <summary>
        /// Forces RollBackView to false first, so any history view is closed and the latest text
        /// restored before the panes switch. All four non-working states share the suspend panes.
        /// </summary>
        private void ModifyState(SubtitleWorkState state)
        {
            LogHelper.Info(tag, $"{nameof(ModifyState)}:{state}");
            RollBackView = false;
            switch (state)
            {
                case SubtitleWorkState.kListening:
                case SubtitleWorkState.kSuspend:
                case SubtitleWorkState.kNetError:
                case SubtitleWorkState.kMicError:
                    SetSuspendState();
                    break;
                case SubtitleWorkState.kWorking:
                    SetWorking();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Changes only the stored visibilities; a side hidden by layout still reads Collapsed
        /// through its getter.
        /// </summary>
        private void SetSuspendState()
        {
            LogHelper.Info(tag, nameof(SetSuspendState));
            OriginTxtZoneVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            OriginSuspendZoneVisibility = Microsoft.UI.Xaml.Visibility.Visible;
            TranslationTxtZoneVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            TranslationSuspendZoneVisibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        /// <summary>
        /// The reverse of SetSuspendState: the text panes are shown and the suspend panes
        /// collapsed.
        /// </summary>
        private void SetWorking()
        {
            LogHelper.Info(tag, nameof(SetWorking));
            OriginSuspendZoneVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            OriginTxtZoneVisibility = Microsoft.UI.Xaml.Visibility.Visible;
            TranslationSuspendZoneVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            TranslationTxtZoneVisibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        /// <summary>
        /// Each layout also returns the view to the bottom through ResetSubtitleZone; values
        /// without a case are ignored.
        /// </summary>
        private void ModifyType(SubtitleZoneType type)
        {
            LogHelper.Info(tag, $"{nameof(ModifyType)}:{type}");
            switch (type)
            {
                case SubtitleZoneType.kOnlyShowOriginZone:
                    OnlyShowOriginZone();
                    break;
                case SubtitleZoneType.kOnlyShowTranslationZone:
                    OnlyShowTranslationZone();
                    break;
                case SubtitleZoneType.kShowBotnZones:
                    ShowBothZones();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The origin pane and its suspend pane span both grid rows with no margin, while
        /// TranslationVisible false collapses the other side.
        /// </summary>
        private void OnlyShowOriginZone()
        {
            LogHelper.Info(tag, nameof(OnlyShowOriginZone));
            OriginVisible = true;
            TranslationVisible = false;
            Grid.SetRow(this.OriginTxtZone, 0);
            Grid.SetRowSpan(this.OriginTxtZone, 2);
            Grid.SetRow(this.OriginSuspendZone, 0);
            Grid.SetRowSpan(this.OriginSuspendZone, 2);
            this.OriginTxtZone.Margin = new Thickness(0d, 0d, 0d, 0d);
            ResetSubtitleZone();
        }

        /// <summary>
        /// Mirror of OnlyShowOriginZone: the translation panes take both rows and the origin side
        /// is hidden.
        /// </summary>
        private void OnlyShowTranslationZone()
        {
            LogHelper.Info(tag, nameof(OnlyShowTranslationZone));
            OriginVisible = false;
            TranslationVisible = true;
            Grid.SetRow(this.TranslationTxtZone, 0);
            Grid.SetRowSpan(this.TranslationTxtZone, 2);
            Grid.SetRow(this.TranslationSuspendZone, 0);
            Grid.SetRowSpan(this.TranslationSuspendZone, 2);
            this.TranslationTxtZone.Margin = new Thickness(0d, 0d, 0d, 0d);
            ResetSubtitleZone();
        }

        /// <summary>
        /// Origin goes in row 0 and translation in row 1, one row each. The 10-unit bottom and top
        /// margins leave a 20-unit gap between them.
        /// </summary>
        private void ShowBothZones()
        {
            LogHelper.Info(tag, nameof(ShowBothZones));
            OriginVisible = true;
            Grid.SetRow(this.OriginTxtZone, 0);
            Grid.SetRowSpan(this.OriginTxtZone, 1);
            Grid.SetRow(this.OriginSuspendZone, 0);
            Grid.SetRowSpan(this.OriginSuspendZone, 1);
            this.OriginTxtZone.Margin = new Thickness(0d, 0d, 0d, 10d);
            TranslationVisible = true;
            Grid.SetRow(this.TranslationTxtZone, 1);
            Grid.SetRowSpan(this.TranslationTxtZone, 1);
            Grid.SetRow(this.TranslationSuspendZone, 1);
            Grid.SetRowSpan(this.TranslationSuspendZone, 1);
            this.TranslationTxtZone.Margin = new Thickness(0d, 10d, 0d, 0d);
            ResetSubtitleZone();
        }

        /// <summary>
        /// zoneScale is the offset divided by the scrollable height, or 1 when nothing can scroll,
        /// so short text counts as being at the bottom. For example, offset 150 of 300 gives 0.5,
        /// and the tip panel's top margin becomes half the pane's height, so the tip tracks the
        /// scroll position.
        /// </summary>
        private void OriginZone_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
        {
            double originZoneActualHeight = OriginTxtZone.ActualHeight;
            double originZoneVerticalOffset = OriginTxtZone.VerticalOffset;
            double originZoneScrollableHeight = OriginTxtZone.ScrollableHeight;

            zoneScale = originZoneScrollableHeight > 0d ? originZoneVerticalOffset / originZoneScrollableHeight : 1d;

            this.TimeTipPanel.Margin = new Thickness(this.TimeTipPanel.Margin.Left, originZoneActualHeight * zoneScale, this.TimeTipPanel.Margin.Right, this.TimeTipPanel.Margin.Bottom);

            if (pointerInOriginZone)
            {
                // Mirrors the scroll fraction onto the translation pane only when the user is
                // scrolling this pane.
                this.TranslationTxtZone.ScrollToVerticalOffset(TranslationTxtZone.ScrollableHeight * zoneScale);
            }
            // Runs on every view change. History is on when the view is more than 0.1% above the
            // bottom while the origin suspend pane's scroll bar visibility is Visible, or whenever
            // an earlier segment is selected. Each assignment re-enters the setter, so the tip is
            // re-picked every time.
            RollBackView = (zoneScale < 0.999 && OriginSuspendZone.VerticalScrollBarVisibility == ScrollBarVisibility.Visible) || (subtitleIndex < PreOriginTxts.Count - 1);
        }

        /// <summary>
        /// Computes its own fraction the same way. It takes over zoneScale, the tip position and
        /// RollBackView only in translation-only layout; otherwise the origin pane's handler drives
        /// them.
        /// </summary>
        private void TranslationZone_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
        {

            double translationTxtZoneActualHeight = TranslationTxtZone.ActualHeight;
            double translationTxtZoneVerticalOffset = TranslationTxtZone.VerticalOffset;
            double translationTxtZoneScrollableHeight = TranslationTxtZone.ScrollableHeight;

            double translationZoneScale = translationTxtZoneScrollableHeight > 0d ? translationTxtZoneVerticalOffset / translationTxtZoneScrollableHeight : 1d;

            if (SubtitleZoneType == SubtitleZoneType.kOnlyShowTranslationZone)
            {
                zoneScale = translationZoneScale;
                this.TimeTipPanel.Margin = new Thickness(this.TimeTipPanel.Margin.Left, translationTxtZoneActualHeight * translationZoneScale, this.TimeTipPanel.Margin.Right, this.TimeTipPanel.Margin.Bottom);
                RollBackView = (translationZoneScale < 0.999 && TranslationSuspendZone.VerticalScrollBarVisibility == ScrollBarVisibility.Visible) || (subtitleIndex < PreOriginTxts.Count - 1);
            }

            if (pointerInTranslationZone)
            {
                // Mirrors the fraction onto the origin pane only when the user is scrolling this
                // pane.
                this.OriginTxtZone.ScrollToVerticalOffset(OriginTxtZone.ScrollableHeight * translationZoneScale);
            }
        }

        /// <summary>
        /// The entered and exited handlers set the flags that choose the leading pane for scroll
        /// syncing.
        /// </summary>
        private void OriginTxtZone_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            pointerInOriginZone = true;
        }

        private void OriginTxtZone_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            pointerInOriginZone = false;
        }

        private void TranslationTxtZone_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            pointerInTranslationZone = true;
        }

        private void TranslationTxtZone_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            pointerInTranslationZone = false;
        }

        private void OriginZoneTxt_SelectionChanged(object sender, RoutedEventArgs e)
        {
            HandleSelectionChanged();
        }

        private void TranslationZoneTxt_SelectionChanged(object sender, RoutedEventArgs e)
        {
            HandleSelectionChanged();
        }

        /// <summary>
        /// If either pane has selected text, incoming text is frozen and any pending reset is
        /// cancelled. Only when both selections are empty does the 5-second countdown to
        /// ResetSubtitleZone start. For example, selecting a word and then clearing it resumes live
        /// text about 5 seconds later.
        /// </summary>
        private void HandleSelectionChanged()
        {
            bool textSelected = !(this.TranslationZoneTxt.SelectedText == "" && this.OriginZoneTxt.SelectedText == "");
            LogHelper.Info(tag, $"{nameof(HandleSelectionChanged)},{nameof(textSelected)}:{textSelected}");
            if (textSelected)
            {
                StopTextBindTimer();
            }
            else
            {
                StartTextBindTimer();
            }
        }

        /// <summary>
        /// A due time of 5000 ms with period 0 makes the timer one-shot. Calling this again
        /// restarts the 5 seconds instead of adding a second timer.
        /// </summary>
        private void StartTextBindTimer()
        {
            if (_stopTextBindTimer == null)
            {
                _stopTextBindTimer = new Timer(StopTextBindCallback, null, 5000, 0);
            }
            else
            {
                _stopTextBindTimer.Change(5000, 0);
            }
        }

        /// <summary>
        /// Freezes binding and cancels any pending callback; the flag stays set until
        /// ResetSubtitleZone runs.
        /// </summary>
        private void StopTextBindTimer()
        {
            _stopTextBind = true;
            if (_stopTextBindTimer != null)
            {
                _stopTextBindTimer.Change(Timeout.Infinite, 0);
            }
        }

        /// <summary>
        /// System.Threading.Timer fires on a thread-pool thread, so the reset is queued onto the UI
        /// dispatcher queue, where the controls can be accessed.
        /// </summary>
        private void StopTextBindCallback(Object ob)
        {
            LogHelper.Info(tag, nameof(StopTextBindCallback));
            UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(delegate
            {
                ResetSubtitleZone();
            });
        }

        /// <summary>
        /// Unfreezes binding, parks the timer, moves subtitleIndex to the last segment when the
        /// list is non-empty, and scrolls both panes to the bottom. With a null or empty list,
        /// subtitleIndex is left as it is.
        /// </summary>
        private void ResetSubtitleZone()
        {
            LogHelper.Info(tag, nameof(ResetSubtitleZone));
            _stopTextBind = false;
            if(_stopTextBindTimer != null)
            {
                _stopTextBindTimer.Change(Timeout.Infinite, 0);
            }
            if (PreOriginTxts != null && PreOriginTxts.Count > 0)
            {
                subtitleIndex = PreOriginTxts.Count - 1;
            }
            OriginTxtZone.ScrollToVerticalOffset(OriginTxtZone.ScrollableHeight);
            TranslationTxtZone.ScrollToVerticalOffset(TranslationTxtZone.ScrollableHeight);
        }

        /// <summary>
        /// Losing focus starts the countdown even if text is still selected, so live text resumes 5
        /// seconds later.
        /// </summary>
        private void OriginZoneTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            LogHelper.Info(tag, nameof(OriginZoneTxt_LostFocus));
            StartTextBindTimer();
        }

        /// <summary>
        /// Same as the origin pane: losing focus restarts the countdown to ResetSubtitleZone.
        /// </summary>
        private void TranslationZoneTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            LogHelper.Info(tag, nameof(TranslationZoneTxt_LostFocus));
            StartTextBindTimer();
        }
    }
}
