/*
 * Holds the subtitle window's display state as one shared instance: the live recognition and
 * translation text, the archived text split into chunks with elapsed-time stamps, and the
 * language, layout and audio-source toggles. Recognition results come in through SetNewOriginalTxt
 * and SetNewTranslationTxt. A change of SegID moves the live text into the archive through
 * SaveNewOriginalTxt and then SaveNewTranslationTxt. Toggle setters go through private helpers
 * that keep paired flags exclusive, raise change notifications and pass the choice to
 * InterfaceManager's BusinessFunction. StartSubtitleWork checks microphone privacy on the UI
 * dispatcher queue, then checks network and capture devices on a background task, and starts or
 * resumes capture. It also registers watchers whose changes call StartSubtitleWork again.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using SubtitleTranscription.DialogManager;
using SubtitleTranscription.ResourcesManager;
using SubtitleTranscription.UserControls;
using SubtitleTranscription.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Networking.Connectivity;
using Windows.Security.Authorization.AppCapabilityAccess;
using static SubtitleTranscription.Utils.DllHelper;


namespace SubtitleTranscription.UIManager
{
    /// <summary>
    /// UI 数据绑定类
    /// </summary>
    public class MainViewModel : BindableBase
    {
        /// <summary>
        /// The single shared instance; GetInstance creates it on the first call and returns the
        /// same object on every later call.
        /// </summary>
        private static MainViewModel instance;

        public static MainViewModel GetInstance()
        {
            if (instance == null)
            {
                instance = new MainViewModel();
            }
            return instance;
        }

        private readonly string tag = "MainViewModel";
        /// <summary>
        /// Marker added to the end of live text to show it is still in progress; Replace strips
        /// every occurrence of it before text is archived.
        /// </summary>
        private string suffix = "...";
        //默认挂起文字
        private static readonly string suspendOriginTxt = ResourcesManager.ResourcesManager.Resources("SuspendTxtZh");
        /// <summary>
        /// Fixed when the type is initialised; WorkState copies it into _translationSuspendTxt when
        /// entering kSuspend.
        /// </summary>
        private static readonly string suspendTranslationTxt = ResourcesManager.ResourcesManager.Resources("SuspendTxtEn");
        //刚开始捕获时显示的文字
        private static string listeningOriginTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtZhSystem");
        /// <summary>
        /// Not readonly because SetListeningTxt reassigns both listening texts when the source or
        /// language changes; WorkState reads the current value only when it next enters kListening.
        /// </summary>
        private static string listeningTranslationTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtEnSystem");
        //麦克风错误默认文字
        private static readonly string micErrorOriginTxt = ResourcesManager.ResourcesManager.Resources("MicErrorZhTxt");
        private static readonly string micErrorTranslationTxt = ResourcesManager.ResourcesManager.Resources("MicErrorEnTxt");
        //网络错误默认文字
        private static readonly string netErrorOriginTxt = ResourcesManager.ResourcesManager.Resources("NetErrorZhTxt");
        private static readonly string netErrorTranslationTxt = ResourcesManager.ResourcesManager.Resources("NetErrorEnTxt");
        //字幕字段的默认最大长度
        private static int maxSubtitleChunkLength = 2048;
        //捕获数据类型
        DllHelper.FuncType funcType = DllHelper.FuncType.SpeakerCapture;
        //计时器
        private DateTime startTime = System.DateTime.Now;
        //麦克风设备监视器
        DeviceWatcher captureDeviceWatcher = DeviceInformation.CreateWatcher(DeviceClass.AudioCapture);
        //麦克风隐私监视器
        AppCapability MicrophoneCapability = AppCapability.Create("microphone");

        /// <summary>
        /// Field initialisers run before this body, so the lists exist here. Seeding chunk 0 makes
        /// subtitleIndex 0 valid for PreOriginalTxt, PreTranslationTxt and the time tips. The
        /// capacity of 4096 matches the size at which a chunk is closed.
        /// </summary>
        private MainViewModel()
        {
            preOriginTxts.Add(new StringBuilder(maxSubtitleChunkLength * 2));
            preTranslationTxts.Add(new StringBuilder(maxSubtitleChunkLength * 2));
            timeTipLists.Add(new List<string>());
        }

        /// <summary>
        /// One StringBuilder per archived chunk; entries at the same index in preTranslationTxts
        /// and timeTipLists belong to the same chunk.
        /// </summary>
        private List<StringBuilder> preOriginTxts = new();
        private List<StringBuilder> preTranslationTxts = new();
        /// <summary>
        /// Time tips recorded since the recent-text window was last reset; copied into the new
        /// chunk's list when a chunk rolls over.
        /// </summary>
        private List<string> newSavedTimeTipList = new();
        private List<List<string>> timeTipLists = new();

        /// <summary>
        /// Returns the live list itself. Bindings only learn of appends through the
        /// OnPropertyChanged calls in the Save methods.
        /// </summary>
        public List<StringBuilder> PreOriginTxts
        {
            get { return preOriginTxts; }
        }

        public List<StringBuilder> PreTranslationTxts
        {
            get { return preTranslationTxts; }
        }

        public List<List<string>> TimeTipLists
        {
            get { return timeTipLists; }
        }

        /// <summary>
        /// The chunk currently being appended to, chosen by subtitleIndex.
        /// </summary>
        public StringBuilder PreOriginalTxt
        {
            get { return preOriginTxts[subtitleIndex]; }
        }

        /// <summary>
        /// Text archived since the last window reset; when a chunk rolls over, it seeds the next
        /// chunk so that chunk starts with recent context.
        /// </summary>
        StringBuilder newSavedOriginalTxt = new(maxSubtitleChunkLength);

        //文字区域换行 结合ContentMaxLines
        private string _newOriginalTxt = "";

        public string NewOriginalTxt
        {
            get { return _newOriginalTxt; }
        }

        public StringBuilder PreTranslationTxt
        {
            get { return preTranslationTxts[subtitleIndex]; }
        }

        StringBuilder newSavedTranslationTxt = new(maxSubtitleChunkLength);

        private string _newTranslationTxt = "";

        public string NewTranslationTxt
        {
            get { return _newTranslationTxt; }
        }

        /// <summary>
        /// Last known connectivity, kept so the network handler restarts work only when the value
        /// flips.
        /// </summary>
        private bool isNetConnected;

        private bool isMicAvailable;
        private bool isMicPrivacyAvailable;

        /// <summary>
        /// Index of the chunk being appended to; SaveNewOriginalTxt is the only code that advances
        /// it, and only upward.
        /// </summary>
        private int subtitleIndex;

        private int _segID;

        /// <summary>
        /// On any new segment id, the live text is archived. The original is always saved before
        /// the translation because only SaveNewOriginalTxt can open a new chunk. For -1, both texts
        /// are archived and then cleared, and the empty original drives WorkState to kSuspend. For
        /// other ids the translation is archived only while translation is on, and the live text
        /// stays until the next SetNew call overwrites it.
        /// </summary>
        public int SegID
        {
            get { return _segID; }
            set
            {
                if (value != _segID)       //新段，结算新段，保存给PreTranslationText
                {
                    _segID = value;
                    if (_segID == -1)
                    {
                        SaveNewOriginalTxt(_newOriginalTxt.ToString());
                        SaveNewTranslationTxt(_newTranslationTxt.ToString());
                        SetNewOriginalTxt(string.Empty);
                        SetNewTranslationTxt(string.Empty);
                    }
                    else
                    {
                        SaveNewOriginalTxt(_newOriginalTxt.ToString());
                        if (IsTranslationChecked)
                        {
                            SaveNewTranslationTxt(_newTranslationTxt.ToString());
                        }
                    }
                    OnPropertyChanged("SegID");
                }
            }
        }

        /// <summary>
        /// Paired with _enChecked; SetZhOrEn writes both so exactly one is true, Chinese by
        /// default.
        /// </summary>
        private bool _zhChecked = true;

        /// <summary>
        /// Setting true calls SetZhOrEn(false) to select Chinese; setting false selects English.
        /// </summary>
        public bool ZhChecked
        {
            get { return _zhChecked; }
            set
            {
                if (value != _zhChecked)
                {
                    SetZhOrEn(!value);
                }
            }
        }

        private bool _enChecked;

        /// <summary>
        /// Setting true selects English; setting false falls back to Chinese through the same
        /// helper.
        /// </summary>
        public bool EnChecked
        {
            get { return _enChecked; }
            set
            {
                if (value != _enChecked)
                {
                    SetZhOrEn(value);
                }
            }
        }

        private bool _hideOriginChecked;

        /// <summary>
        /// Paired with _bothZoneChecked; SetHideOriginOrShowBothZone keeps the two opposite.
        /// </summary>
        public bool HideOriginChecked
        {
            get { return _hideOriginChecked; }
            set
            {
                if (value != _hideOriginChecked)
                {
                    SetHideOriginOrShowBothZone(value);
                }
            }
        }

        /// <summary>
        /// Defaults to the both-language layout, the opposite of _hideOriginChecked.
        /// </summary>
        private bool _bothZoneChecked = true;

        /// <summary>
        /// 模式选择 单语言 or 中英双语
        /// </summary>
        public bool BothZoneChecked
        {
            get { return _bothZoneChecked; }
            set
            {
                if (_bothZoneChecked != value)
                {
                    SetHideOriginOrShowBothZone(!value);
                }
            }
        }

        private bool _micAudioChecked;

        /// <summary>
        /// Every audio-source setter goes through SetAudioSource, which clears all three flags and
        /// sets one. Unchecking any source falls back to speaker capture.
        /// </summary>
        public bool MicAudioChecked
        {
            get { return _micAudioChecked; }
            set
            {
                if (value != _micAudioChecked)
                {
                    SetAudioSource(DllHelper.FuncType.MicCapture, value);
                }
            }
        }

        private bool _speakerAudioChecked = true;

        public bool SpeakerAudioChecked
        {
            get { return _speakerAudioChecked; }
            set
            {
                if (value != _speakerAudioChecked)
                {
                    SetAudioSource(DllHelper.FuncType.SpeakerCapture, value);
                }
            }
        }

        private bool _mixAudioChecked;

        public bool MixAudioChecked
        {
            get { return _mixAudioChecked; }
            set
            {
                if (value != _mixAudioChecked)
                {
                    SetAudioSource(DllHelper.FuncType.MixCapture, value);
                }
            }
        }

        /// <summary>
        /// Initial label; SetAudioSource replaces it with a resource string once a source is
        /// chosen.
        /// </summary>
        private string _audioSourceTxt = "声源：系统";

        public string AudioSourceTxt
        {
            get
            {
                return _audioSourceTxt;
            }
            set
            {
                this.Set(ref _audioSourceTxt, value, nameof(AudioSourceTxt));
            }
        }

        /// <summary>
        /// Initial label; SetZhOrEn replaces it with the LanguageEn or LanguageZh resource.
        /// </summary>
        private string _languageTxt = "语言：中文";
        public string LanguageTxt
        {
            get
            {
                return _languageTxt;
            }
            set
            {
                this.Set(ref _languageTxt, value, nameof(LanguageTxt));
            }
        }

        /// <summary>
        /// Initial label; SetHideOriginOrShowBothZone replaces it with a resource string.
        /// </summary>
        private string _zoneTypeTxt = "双语对照";
        public string ZoneTypeTxt
        {
            get
            {
                return _zoneTypeTxt;
            }
            set
            {
                this.Set(ref _zoneTypeTxt, value, nameof(ZoneTypeTxt));
            }
        }

        /// <summary>
        /// Starting at 18, the font commands move in steps of 2 and stop at 16 and 20.
        /// </summary>
        private int _zoneFontSize = 18;
        public int ZoneFontSize
        {
            get
            {
                return _zoneFontSize;
            }
            set
            {
                this.Set(ref _zoneFontSize, value, nameof(ZoneFontSize));
            }
        }

        /// <summary>
        /// Starting at 30, this moves in step with the font size, between 28 and 32.
        /// </summary>
        private int _zoneLineHeight = 30;
        public int ZoneLineHeight
        {
            get
            {
                return _zoneLineHeight;
            }
            set
            {
                this.Set(ref _zoneLineHeight, value, nameof(ZoneLineHeight));
            }
        }

        /// <summary>
        /// Set by IsTranslationChecked and SetHideOriginOrShowBothZone; with translation off, it is
        /// forced to origin-only regardless of the hide-origin choice.
        /// </summary>
        private SubtitleZoneType _zoneType;
        /// <summary>
        /// 字幕显示方式
        /// </summary>
        public SubtitleZoneType ZoneType
        {
            get
            {
                return _zoneType;
            }
            set
            {
                this.Set(ref _zoneType, value, nameof(ZoneType));
            }
        }

        /// <summary>
        /// Set by SetZhOrEn together with the language sent to the business layer.
        /// </summary>
        private DllHelper.LanguageType _zoneLanguage;

        /// <summary>
        /// 转写区域显示语言
        /// </summary>
        public DllHelper.LanguageType ZoneLanguage
        {
            get
            {
                return _zoneLanguage;
            }
            set
            {
                Set(ref _zoneLanguage, value, nameof(ZoneLanguage));
            }
        }

        private bool _isTranslationChecked;

        /// <summary>
        /// 是否进行翻译（按钮选中状态）
        /// </summary>
        public bool IsTranslationChecked
        {
            get { return _isTranslationChecked; }
            set
            {
                Set(ref _isTranslationChecked, value, nameof(IsTranslationChecked));
                if (value)
                {
                    ZoneType = _hideOriginChecked ? SubtitleZoneType.kOnlyShowTranslationZone : SubtitleZoneType.kShowBotnZones;
                    ZoneVisibleSetVisibility = Microsoft.UI.Xaml.Visibility.Visible;
                }
                else
                {
                    ZoneType = SubtitleZoneType.kOnlyShowOriginZone;
                    ZoneVisibleSetVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                }
                InterfaceManager.GetInstance().BusinessFunction.SubtitleTranslationSwitch(value);
            }
        }

        /// <summary>
        /// Starts collapsed, matching translation being off by default.
        /// </summary>
        private Microsoft.UI.Xaml.Visibility _zoneVisibleSetVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        public Microsoft.UI.Xaml.Visibility ZoneVisibleSetVisibility
        {
            get
            {
                return _zoneVisibleSetVisibility;
            }
            set
            {
                Set(ref _zoneVisibleSetVisibility, value, nameof(ZoneVisibleSetVisibility));
            }
        }

        private SubtitleWorkState _workState;

        /// <summary>
        /// 字幕状态 工作中 or 挂起等待声源
        /// </summary>
        public SubtitleWorkState WorkState
        {
            get { return _workState; }
            set
            {
                if (_workState != value)
                {
                    Set(ref _workState, value, nameof(WorkState));
                    switch (_workState)
                    {
                        case SubtitleWorkState.kSuspend:
                            // Replacing the builder's whole current content with the new text
                            // swaps the message while keeping the same StringBuilder instance.
                            _originSuspendTxt.Replace(_originSuspendTxt.ToString(), suspendOriginTxt);
                            _translationSuspendTxt.Replace(_translationSuspendTxt.ToString(), suspendTranslationTxt);
                            break;
                        case SubtitleWorkState.kListening:
                            // Uses whatever SetListeningTxt last chose for the current source and
                            // language.
                            _originSuspendTxt.Replace(_originSuspendTxt.ToString(), listeningOriginTxt);
                            _translationSuspendTxt.Replace(_translationSuspendTxt.ToString(), listeningTranslationTxt);
                            break;
                        case SubtitleWorkState.kNetError:
                            _originSuspendTxt.Replace(_originSuspendTxt.ToString(), netErrorOriginTxt);
                            _translationSuspendTxt.Replace(_translationSuspendTxt.ToString(), netErrorTranslationTxt);
                            break;
                        case SubtitleWorkState.kMicError:
                            _originSuspendTxt.Replace(_originSuspendTxt.ToString(), micErrorOriginTxt);
                            _translationSuspendTxt.Replace(_translationSuspendTxt.ToString(), micErrorTranslationTxt);
                            break;
                        default:
                            break;
                    }
                    OnPropertyChanged("OriginSuspendTxt");
                    OnPropertyChanged("TranslationSuspendTxt");
                }
            }
        }

        private bool _exportEnable = true;
        /// <summary>
        /// 是否支持导出字幕
        /// </summary>
        public bool ExportEnable
        {
            get { return _exportEnable; }
            set
            {
                Set(ref _exportEnable, value, nameof(ExportEnable));
            }
        }

        /// <summary>
        /// Each read returns a new command object; the action reads and writes the bound sizes, so
        /// all instances act alike.
        /// </summary>
        public System.Windows.Input.ICommand HigherFontsizeBtnCommand
        {
            get { return new ButtonCommand(_ =>
            {
                // Only an exact match with the top value stops growth. For example, 18 becomes 20,
                // and a further press keeps 20; line height goes 30 to 32 the same way.
                ZoneFontSize = ZoneFontSize == 20 ? 20 : ZoneFontSize + 2;
                ZoneLineHeight = ZoneLineHeight == 32 ? 32 : ZoneLineHeight + 2;
            }); }
        }

        public System.Windows.Input.ICommand LowerFontsizeBtnCommand
        {
            get
            {
                return new ButtonCommand(_ =>
                {
                    // For example, 18 becomes 16 and then stays there; line height goes 30 to 28.
                    ZoneFontSize = ZoneFontSize == 16 ? 16 : ZoneFontSize - 2;
                    ZoneLineHeight = ZoneLineHeight == 28 ? 28 : ZoneLineHeight - 2;
                });
            }
        }

        /// <summary>
        /// Archives one finished piece of recognised text and stamps it with the elapsed time.
        /// Empty input does nothing: no text, no time tip and no notification.
        /// </summary>
        public void SaveNewOriginalTxt(string newValue)
        {
            LogHelper.Debug(tag, $"SetPreOriginalTxt:{newValue}");
            if (newValue.Length > 0)
            {
                // The chunk check runs only once the recent window has grown past 2048 characters,
                // so a chunk closes on a window reset and never mid-window.
                if (newSavedOriginalTxt.Length > maxSubtitleChunkLength)
                {
                    // For example, with chunk 0 at 4100 characters and the window at 2100, chunk 1
                    // is created holding those 2100 characters. They stay in chunk 0 as well, so
                    // consecutive chunks overlap.
                    if (preOriginTxts[subtitleIndex].Length > maxSubtitleChunkLength * 2) //新建字段
                    {
                        subtitleIndex++;
                        preOriginTxts.Add(new StringBuilder(newSavedOriginalTxt.ToString()));
                        // The translation chunk is opened here as well, so SaveNewTranslationTxt
                        // appends to the matching index.
                        preTranslationTxts.Add(new StringBuilder(newSavedTranslationTxt.ToString()));
                        timeTipLists.Add(new List<string>());
                        // Copies the window's time tips into the new chunk so its overlapping text
                        // keeps its stamps.
                        timeTipLists[subtitleIndex] = timeTipLists[subtitleIndex].Concat(newSavedTimeTipList).ToList();
                    }
                    // The window resets whether or not a chunk was created; with a chunk under
                    // 4096 characters, only the window is cleared.
                    newSavedOriginalTxt.Clear();
                    newSavedTranslationTxt.Clear();
                    newSavedTimeTipList.Clear();
                }
                // The text is appended after any rollover, so it goes into the new chunk and the
                // cleared window.
                preOriginTxts[subtitleIndex].Append(newValue.Replace(suffix, ""));
                newSavedOriginalTxt.Append(newValue.Replace(suffix, ""));
                // Elapsed time since creation. Stamps use hours only when the hours component is
                // non-zero; for example, 5 minutes 7 seconds gives 05:07, and 1 hour 2 minutes 3
                // seconds gives 01:02:03.
                TimeSpan ts = DateTime.Now - startTime;
                if (ts.Hours > 0)
                {
                    timeTipLists[subtitleIndex].Add(ts.ToString("hh\\:mm\\:ss"));
                    newSavedTimeTipList.Add(ts.ToString("hh\\:mm\\:ss"));
                }
                else
                {
                    timeTipLists[subtitleIndex].Add(ts.ToString("mm\\:ss"));
                    newSavedTimeTipList.Add(ts.ToString("mm\\:ss"));
                }
                OnPropertyChanged("PreOriginalTxt");
                OnPropertyChanged("TimeTipLists");
                OnPropertyChanged("PreOriginTxts");
            }
        }

        /// <summary>
        /// Appends to the chunk chosen by subtitleIndex without checking for rollover or adding a
        /// time tip. It must follow SaveNewOriginalTxt for the same segment to land beside its
        /// original. Empty input is ignored.
        /// </summary>
        public void SaveNewTranslationTxt(string newValue)
        {
            LogHelper.Debug(tag, $"SetPreTranslationTxt:{newValue}");
            if (newValue.Length > 0)
            {
                preTranslationTxts[subtitleIndex].Append(newValue.Replace(suffix, ""));
                newSavedTranslationTxt.Append(newValue.Replace(suffix, ""));
                OnPropertyChanged("PreTranslationTxt");
                OnPropertyChanged("PreTranslationTxts");
            }
        }

        /// <summary>
        /// Starts with the listening text; WorkState later rewrites the content in place.
        /// </summary>
        private StringBuilder _originSuspendTxt = new StringBuilder(listeningOriginTxt);

        public StringBuilder OriginSuspendTxt
        {
            get
            {
                return _originSuspendTxt;
            }
        }

        private StringBuilder _translationSuspendTxt = new StringBuilder(listeningTranslationTxt);

        public StringBuilder TranslationSuspendTxt
        {
            get
            {
                return _translationSuspendTxt;
            }
        }

        /// <summary>
        /// 设置实时转写结果
        /// </summary>
        /// <param name="newValue"></param>
        public void SetNewOriginalTxt(string newValue)
        {
            if (newValue.Length > 0)
            {
                _newOriginalTxt = newValue + suffix;
                WorkState = SubtitleWorkState.kWorking;
            }
            else
            {
                _newOriginalTxt = "";
                LogHelper.Info(tag, "SubtitleWorkState.kSuspend");
                WorkState = SubtitleWorkState.kSuspend;
            }
            OnPropertyChanged("NewOriginalTxt");
        }

        /// <summary>
        /// 设置实时的翻译
        /// </summary>
        /// <param name="newValue"></param>
        public void SetNewTranslationTxt(string newValue)
        {
            if (newValue.Length > 0)
            {
                _newTranslationTxt = newValue + suffix;
            }
            else
            {
                _newTranslationTxt = "";
            }
            OnPropertyChanged("NewTranslationTxt");
        }

        /// <summary>
        /// Writes the backing fields directly and raises both notifications, so the two radio
        /// bindings stay exclusive without going back through their setters. The language is then
        /// sent to the business layer. The listening text is refreshed for the current source using
        /// the updated ZhChecked.
        /// </summary>
        private void SetZhOrEn(bool setEN_US)
        {
            LogHelper.Info(tag, $"SetZhOrEn-en:{setEN_US}");
            _enChecked = setEN_US;
            _zhChecked = !setEN_US;
            OnPropertyChanged("ZhChecked");
            OnPropertyChanged("EnChecked");
            if (setEN_US)
            {
                ZoneLanguage = DllHelper.LanguageType.kEnus;
                InterfaceManager.GetInstance().BusinessFunction.AudioLanguageSet(DllHelper.LanguageType.kEnus);
                LanguageTxt = ResourcesManager.ResourcesManager.Resources("LanguageEn");
            }
            else
            {
                ZoneLanguage = DllHelper.LanguageType.kZhcn;
                InterfaceManager.GetInstance().BusinessFunction.AudioLanguageSet(DllHelper.LanguageType.kZhcn);
                LanguageTxt = ResourcesManager.ResourcesManager.Resources("LanguageZh");
            }
            SetListeningTxt(funcType,ZhChecked);
        }

        /// <summary>
        /// Sets the zone type directly without checking IsTranslationChecked; the label comes from
        /// the HideOriginTxt or ShowBothLanguage resource.
        /// </summary>
        private void SetHideOriginOrShowBothZone(bool hideOrigin)
        {
            LogHelper.Info(tag, $"SetHideOriginOrShowBothZone-hide:{hideOrigin}");
            _hideOriginChecked = hideOrigin;
            _bothZoneChecked = !hideOrigin;
            OnPropertyChanged("HideOriginChecked");
            OnPropertyChanged("BothZoneChecked");
            if (hideOrigin)
            {
                ZoneType = SubtitleZoneType.kOnlyShowTranslationZone;
                ZoneTypeTxt = ResourcesManager.ResourcesManager.Resources("HideOriginTxt");
            }
            else
            {
                ZoneType = SubtitleZoneType.kShowBotnZones;
                ZoneTypeTxt = ResourcesManager.ResourcesManager.Resources("ShowBothLanguage");
            }
        }

        /// <summary>
        /// All three flags are cleared first, so at most one is set afterwards. A false targetValue
        /// always selects speaker capture; for example, unchecking the microphone switches capture
        /// to the system source. The backing fields are written directly, and the three
        /// notifications are raised together afterwards.
        /// </summary>
        private void SetAudioSource(FuncType type, bool targetValue)
        {
            LogHelper.Info(tag, $"SetAudioSource-FuncType:{type},checked:{targetValue}");
            _micAudioChecked = false;
            _speakerAudioChecked = false;
            _mixAudioChecked = false;
            if (targetValue)
            {
                switch (type)
                {
                    case DllHelper.FuncType.MicCapture:
                        _micAudioChecked = true;
                        funcType = DllHelper.FuncType.MicCapture;
                        AudioSourceTxt = ResourcesManager.ResourcesManager.Resources("AudioMicrophone");
                        break;
                    case DllHelper.FuncType.SpeakerCapture:
                        _speakerAudioChecked = true;
                        funcType = DllHelper.FuncType.SpeakerCapture;
                        AudioSourceTxt = ResourcesManager.ResourcesManager.Resources("AudioSystem");
                        break;
                    case DllHelper.FuncType.MixCapture:
                        _mixAudioChecked = true;
                        funcType = DllHelper.FuncType.MixCapture;
                        AudioSourceTxt = ResourcesManager.ResourcesManager.Resources("AudioMix");
                        break;
                    default:
                        break;
                }
            }
            else
            {
                _speakerAudioChecked = true;
                funcType = DllHelper.FuncType.SpeakerCapture;
                AudioSourceTxt = ResourcesManager.ResourcesManager.Resources("AudioSystem");
            }
            SetListeningTxt(type,ZhChecked);
            OnPropertyChanged("MicAudioChecked");
            OnPropertyChanged("SpeakerAudioChecked");
            OnPropertyChanged("MixAudioChecked");
            // Runs last, after funcType holds the chosen source.
            InterfaceManager.GetInstance().BusinessFunction.AudioSourceSet(funcType);
        }

        /// <summary>
        /// Picks the listening resource keys from the source and the spoken language; when English
        /// is spoken, the origin and translation keys swap. Only the static fields change, and no
        /// notification is raised.
        /// </summary>
        private void SetListeningTxt(DllHelper.FuncType type,bool zhChecked)
        {
            LogHelper.Info(tag, $"SetListeningTxt-FuncType:{type},zhChecked:{zhChecked}");
            switch (type)
            {
                case DllHelper.FuncType.MicCapture:
                    if (zhChecked)
                    {
                        listeningOriginTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtZhMic");
                        listeningTranslationTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtEnMic");
                    }
                    else
                    {
                        listeningOriginTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtEnMic");
                        listeningTranslationTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtZhMic");
                    }
                    break;
                case DllHelper.FuncType.SpeakerCapture:
                    if (zhChecked)
                    {
                        listeningOriginTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtZhSystem");
                        listeningTranslationTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtEnSystem");
                    }
                    else
                    {
                        listeningOriginTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtEnSystem");
                        listeningTranslationTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtZhSystem");
                    }
                    break;
                case DllHelper.FuncType.MixCapture:
                    if (zhChecked)
                    {
                        listeningOriginTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtZhMix");
                        listeningTranslationTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtEnMix");
                    }
                    else
                    {
                        listeningOriginTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtEnMix");
                        listeningTranslationTxt = ResourcesManager.ResourcesManager.Resources("ListeningTxtZhMix");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs the privacy check and any dialog on the UI dispatcher queue. If access is allowed,
        /// the network and device checks follow. If it is denied, capture is suspended on a
        /// background task and a microphone warning is shown. Of the two dialog callbacks, the
        /// first restarts this whole sequence and the second sets kMicError. The network, device
        /// and privacy handlers also call this method whenever their state flips.
        /// </summary>
        public void StartSubtitleWork()
        {
            LogHelper.Info(tag, "StartSubtitleWork");

            UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(new DispatcherQueueHandler(async () =>
            {
                //检查麦克风隐私权限
                if (CheckMicrophonePrivacy())
                {
                    //麦克风权限允许后，检查网络状态
                    CheckWorkCondition();
                }
                else
                {
                    Task.Factory.StartNew(() =>
                    {
                        LogHelper.Info(tag, $"CheckMicrophonePrivary Failed.CaptureSuspend.");
                        InterfaceManager.GetInstance().BusinessFunction.CaptureSuspend();
                    });
                    InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.MicroPhoneWarning, null, () =>
                    {
                        StartSubtitleWork();
                    }, () =>
                    {
                        WorkState = SubtitleWorkState.kMicError;
                    });
                }
            }));
        }

        /// <summary>
        /// Runs on a background task. The network is checked before devices, and each failure
        /// suspends capture and shows a dialog on the UI queue. That dialog's first callback
        /// re-runs only this method, skipping the privacy check, and the second sets an error
        /// state. When both checks pass, a successful CaptureStart registers the three watchers on
        /// the UI queue. Otherwise a successful CaptureResume clears the recorded warning dialogs.
        /// If both calls return false, nothing further happens.
        /// </summary>
        private void CheckWorkCondition()
        {
            //创建线程判断是否可以进行声源捕获
            Task.Factory.StartNew(async () =>
            {
                LogHelper.Info(tag, "CheckWorkCondition");
                //检查网络状态，
                if (!CheckNetStatus())
                {
                    LogHelper.Info(tag, $"CheckNetStatus Failed.CaptureSuspend.");
                    InterfaceManager.GetInstance().BusinessFunction.CaptureSuspend();

                    UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(new DispatcherQueueHandler(async () =>
                    {
                        InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.NetworkWarning, null, () =>
                        {
                            CheckWorkCondition();
                        }, () =>
                        {
                            WorkState = SubtitleWorkState.kNetError;
                        });
                    }));
                    return;
                }
                //检查麦克风设备状态
                if (!await CheckMicStatus())
                {
                    LogHelper.Info(tag, $"CheckMicStatus Failed.CaptureSuspend.");
                    InterfaceManager.GetInstance().BusinessFunction.CaptureSuspend();

                    UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(new DispatcherQueueHandler(async () =>
                    {
                        InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.MicroPhoneWarning, null,
                                    () =>
                                    {
                                        CheckWorkCondition();
                                    }, () =>
                                    {
                                        WorkState = SubtitleWorkState.kMicError;
                                    });
                    }));
                    return;
                }
                //权限、网络、设备OK
                if (InterfaceManager.GetInstance().BusinessFunction.CaptureStart(funcType))
                {
                    LogHelper.Info(tag, $"CheckWorkCondition OK.CaptureStart,func-type:{funcType}");
                    UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(new DispatcherQueueHandler(async () =>
                    {
                        RegisterMicrophoneHandler();
                        RegisterNetworkHandler();
                        RegisterMicrophonePrivacyHandler();
                    }));
                }
                else if (InterfaceManager.GetInstance().BusinessFunction.CaptureResume())
                {
                    UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(new DispatcherQueueHandler(async () =>
                    {
                        ContentDialogManager.GetInstance().ClearDialogRecord(ContentDialogManager.ContentDialogType.NetworkWarning);
                        ContentDialogManager.GetInstance().ClearDialogRecord(ContentDialogManager.ContentDialogType.MicroPhoneWarning);
                    }));
                    LogHelper.Info(tag, $"CheckWorkCondition OK.CaptureResume,func-type:{funcType}");
                }
            });
        }

        /// <summary>
        /// True when at least one audio capture device is enumerated, whichever device it is.
        /// </summary>
        private async Task<bool> CheckMicStatus()
        {
            var deviceInfoCollection = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
            return deviceInfoCollection.Any();
        }

        /// <summary>
        /// True only when an internet connection profile exists and reports InternetAccess; a
        /// missing profile gives false. The result is also cached in isNetConnected.
        /// </summary>
        private bool CheckNetStatus()
        {
            var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            isNetConnected = connectionProfile != null ? connectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess : false;
            return isNetConnected;
        }

        /// <summary>
        /// Sets the baseline for change detection from whether a connection profile exists, without
        /// checking its connectivity level.
        /// </summary>
        private void RegisterNetworkHandler()
        {
            NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
            //更新网络状态
            var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            isNetConnected = connectionProfile != null;
        }

        private void UnRegisterNetworkHandler()
        {
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
        }

        /// <summary>
        /// Recomputes connectivity with the full InternetAccess test and restarts work only on a
        /// flip. For example, losing access (true to false) leads through StartSubtitleWork to a
        /// suspend and the network dialog, while regaining it leads to CaptureStart or
        /// CaptureResume.
        /// </summary>
        private void OnNetworkStatusChanged(object sender)
        {
            LogHelper.Info(tag, "OnNetworkStatusChanged");
            var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            var oldValue = isNetConnected;
            isNetConnected = connectionProfile != null ? connectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess : false;
            if (oldValue != isNetConnected)
            {
                LogHelper.Info(tag, "OnNetworkStatusChanged-Check and Restart");
                StartSubtitleWork();
            }
        }

        /// <summary>
        /// Subscribes the device handlers, records whether any capture device exists as the
        /// baseline, and then starts the watcher. Start is called only from the Created, Stopped or
        /// Aborted states, since DeviceWatcher rejects Start in the others.
        /// </summary>
        private async void RegisterMicrophoneHandler()
        {
            captureDeviceWatcher.Added += OnCaptureDeviceAdded;
            captureDeviceWatcher.Removed += OnCaptureDeviceRemoved;
            captureDeviceWatcher.Updated += OnCaptureDeviceUpdated;

            var deviceInfoCollection = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
            isMicAvailable = deviceInfoCollection.Any();
            if (captureDeviceWatcher.Status == DeviceWatcherStatus.Created || captureDeviceWatcher.Status == DeviceWatcherStatus.Stopped || captureDeviceWatcher.Status == DeviceWatcherStatus.Aborted)
            {
                captureDeviceWatcher.Start();
            }
        }

        /// <summary>
        /// The watcher is stopped and its handlers detached only when it is in the Started,
        /// EnumerationCompleted or Aborted state; in any other state, nothing is changed.
        /// </summary>
        private void UnRegisterMicrophoneHandler()
        {
            if (captureDeviceWatcher.Status == DeviceWatcherStatus.Started ||
                        captureDeviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted ||
                        captureDeviceWatcher.Status == DeviceWatcherStatus.Aborted)
            {
                captureDeviceWatcher.Stop();
                captureDeviceWatcher.Added -= OnCaptureDeviceAdded;
                captureDeviceWatcher.Removed -= OnCaptureDeviceRemoved;
                captureDeviceWatcher.Updated -= OnCaptureDeviceUpdated;
            }
        }

        /// <summary>
        /// Shared by the three watcher events. It re-enumerates devices and restarts work only when
        /// availability flips between none and some, so updates that leave at least one device
        /// present cause no restart. StartSubtitleWork moves the follow-up onto the UI queue.
        /// </summary>
        private async Task OnAudioCaptureDevicesChangedAsync()
        {
            LogHelper.Info(tag, "OnAudioCaptureDevicesChangedAsync");
            var deviceInfoCollection = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
            var oldValue = isMicAvailable;
            isMicAvailable = deviceInfoCollection.Any();
            if (oldValue != isMicAvailable)
            {
                LogHelper.Info(tag, "OnAudioCaptureDevicesChangedAsync-Check and Restart");
                StartSubtitleWork();
            }
        }

        /// <summary>
        /// Added, Removed and Updated all feed the same check, so the device details in the event
        /// arguments are not used.
        /// </summary>
        private async void OnCaptureDeviceAdded(DeviceWatcher s, DeviceInformation e)
        {
            await OnAudioCaptureDevicesChangedAsync();
        }

        private async void OnCaptureDeviceRemoved(DeviceWatcher s, DeviceInformationUpdate e)
        {
            await OnAudioCaptureDevicesChangedAsync();
        }

        private async void OnCaptureDeviceUpdated(DeviceWatcher s, DeviceInformationUpdate e)
        {
            await OnAudioCaptureDevicesChangedAsync();
        }

        /// <summary>
        /// 检查麦克风音频使用权限
        /// </summary>
        /// <returns></returns>
        private bool CheckMicrophonePrivacy()
        {
            isMicPrivacyAvailable = MicrophoneCapability.CheckAccess() == AppCapabilityAccessStatus.Allowed;
            return isMicPrivacyAvailable;
        }

        /// <summary>
        /// Paired with UnRegisterMicrophonePrivacyHandler; each registration adds one subscription
        /// to AccessChanged.
        /// </summary>
        private void RegisterMicrophonePrivacyHandler()
        {
            MicrophoneCapability.AccessChanged += OnMicrophonePrivacyChanged;
        }

        /// <summary>
        /// Detaches the network, device and privacy watchers that CheckWorkCondition registers
        /// after CaptureStart succeeds.
        /// </summary>
        public void UnRegisterHandler()
        {
            UnRegisterNetworkHandler();
            UnRegisterMicrophoneHandler();
            UnRegisterMicrophonePrivacyHandler();
        }

        private void UnRegisterMicrophonePrivacyHandler()
        {
            MicrophoneCapability.AccessChanged -= OnMicrophonePrivacyChanged;
        }

        /// <summary>
        /// The comparison and restart are moved onto the UI dispatcher queue. The capability from
        /// the event is checked again, and work restarts only when access flips between allowed and
        /// not allowed.
        /// </summary>
        private void OnMicrophonePrivacyChanged(AppCapability capability, AppCapabilityAccessChangedEventArgs args)
        {
            LogHelper.Info(tag, "OnMicrophonePrivacyChanged");
            UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(new DispatcherQueueHandler(() =>
            {
                var oldValue = isMicPrivacyAvailable;
                isMicPrivacyAvailable = capability.CheckAccess() == AppCapabilityAccessStatus.Allowed;
                if (oldValue != isMicPrivacyAvailable)
                {
                    LogHelper.Info(tag, "OnMicrophonePrivacyChanged-Check and Restart");
                    StartSubtitleWork();
                }
            }));
        }
    }
}
