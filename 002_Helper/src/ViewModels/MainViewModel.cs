/*
 * Keeps the main window's clipboard history list in step with the latest local and remote
 * clipboard snapshots, and runs the user's actions on its entries. UpdateLocalData and
 * UpdateRemoteData each replace one cache under a lock, merge the two caches with remote entries
 * first, and pass the result to RefreshDataList. RefreshDataList runs on the UI dispatcher and
 * builds at most 20 ClipDataModel objects, choosing each one's kind from its thumbnail types.
 * ReconcileModels then edits the bound Models collection in place and stores per-item fingerprints
 * that the next pass compares against. The delete, paste, copy and open-link commands forward to
 * App.SmartShareBusiness or App helpers, keyed by SeqId and DeviceId, and the image helpers turn
 * base64 data or local files into 42-pixel bitmaps or fall back to icon resources.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalneLin.Helper;
using TalneLin.Models;
using static TalneLin.Helper.LogHelper;

namespace TalneLin.ViewModels
{
    /// <summary>
    /// Holds three kinds of state: the bound Models list, the two raw caches guarded by _cacheLock,
    /// and the fingerprints that describe what Models currently shows. The caches change only in
    /// the Update methods, and the fingerprints only in ReconcileModels and OnRequestResult.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Identity of one clipboard entry across refreshes, so entries from different devices that
        /// share a SeqId stay distinct. Being a record struct, it compares by value, which is what
        /// the HashSet, the Dictionary and the == checks below rely on.
        /// </summary>
        private readonly record struct ClipboardItemKey(int SeqId, string DeviceId);

        /// <summary>
        /// Created lazily by the Models getter, and afterwards changed in place by ReconcileModels
        /// instead of being reassigned on each refresh.
        /// </summary>
        private ObservableCollection<ClipDataModel> _models;
        /// <summary>
        /// Only files with these extensions are decoded by LoadImage, and every other file gets the
        /// generic image icon. The OrdinalIgnoreCase comparer means ".PNG" and ".Jpg" also match.
        /// </summary>
        private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png",
            ".jpg",
            ".jpeg",
            ".bmp",
            ".gif",
            ".tif",
            ".tiff",
            ".ico"
        };

        /// <summary>
        /// The getter recreates an empty collection whenever the field is null, so readers never
        /// get null, even after null has been assigned through the setter.
        /// </summary>
        public ObservableCollection<ClipDataModel> Models 
        {
            get
            {
                if (_models == null)
                {
                    _models = new ObservableCollection<ClipDataModel>();
                }
                return _models;
            }
            set
            {
                SetProperty(ref _models, value);
            }
        }

        private bool _isPasting;
        public bool IsPasting
        {
            get => _isPasting;
            set
            {
                SetProperty(ref _isPasting, value);
            }
        }

        private int _dataCount;
        /// <summary>
        /// Instead of raising a change notification, the setter rewrites the notification tooltip.
        /// For example, 7 formats TipText with 7, while 0 or a negative value selects TipNoData.
        /// </summary>
        public int DataCount
        {
            get => _dataCount;
            private set
            {
                _dataCount = value;
                App.NotifyViewModel.ToolTipText = _dataCount > 0 ? string.Format(Properties.Resources.TipText, _dataCount)
                    : Properties.Resources.TipNoData;
            }
        }

        private bool _remindVisible;
        /// <summary>
        /// Each assignment through this setter is also written to LocalSettingsHelper, so hiding
        /// the reminder is remembered.
        /// </summary>
        public bool RemindVisible
        {
            get => _remindVisible;
            private set
            {
                SetProperty(ref _remindVisible, value);
                LocalSettingsHelper.RemindVisible = value;
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // The log is written before SetProperty, so it records the old and new values even
                // when they are equal and no change is raised.
                Log($"IsLoading changed-new:{value},old:{_isLoading}");
                SetProperty(ref _isLoading, value);
            }
        }

        public Action<bool> SetTrayIconVisibleAction;

        //缓存最新的数据
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Both caches are replaced whole, never edited in place, and are read only inside
        /// MergeCaches while _cacheLock is held.
        /// </summary>
        private List<ThumbnailData> _localDataCache = new List<ThumbnailData>();
        private List<ThumbnailData> _remoteDataCache = new List<ThumbnailData>();
        /// <summary>
        /// Fingerprints of the items last reconciled into Models. They let ReconcileModels keep an
        /// unchanged item's existing model instance instead of replacing it.
        /// </summary>
        private readonly Dictionary<ClipboardItemKey, int> _modelFingerprints = new();

        public MainViewModel()
        {
            // Assigns the field rather than the property, so construction does not write the
            // stored setting back to LocalSettingsHelper.
            _remindVisible = LocalSettingsHelper.RemindVisible;
        }

        /// <summary>
        /// Turns a merged snapshot into display models. The caller may be on any thread, because
        /// the whole body runs through Dispatcher.Invoke. Any exception from that work, or from
        /// Invoke itself, is logged here and not rethrown.
        /// </summary>
        public  void RefreshDataList(List<ThumbnailData> datas)
        {
            string LOG_TAG = "MainViewModel";
            TalneLin.Helper.LogHelper.Debug(LOG_TAG, $"RefreshDataList-datas.Count:{datas?.Count}");

            try
            {
                // Invoke is synchronous, so the caller waits until Models has been updated. The
                // ObservableCollection is bound to the UI, so it must be changed on the dispatcher
                // thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ObservableCollection<ClipDataModel> tmpModels = new ObservableCollection<ClipDataModel>();
                    var tmpFingerprints = new Dictionary<ClipboardItemKey, int>();
                    var incomingCount = datas?.Count ?? 0;
                    // An empty or null snapshot still goes through ReconcileModels with an empty
                    // target. That removes every displayed item, clears the fingerprints and sets
                    // DataCount to 0.
                    if (datas == null || datas.Count == 0)
                    {
                        Log("No data received");
                        ReconcileModels(tmpModels, tmpFingerprints, incomingCount);
                        IsLoading = false;
                        return;
                    }

                    // Caps the list at 20 entries. For example, 35 incoming entries give DataCount
                    // 20, and only the first 20 of the merged order become models.
                    DataCount = Math.Min(20, incomingCount);
                    var itemList = datas.Take(20).ToList();
                    foreach (var itemData in itemList)
                    {
                        ClipDataModel model = null;
                        var list = itemData.ThumbnailDataList;
                        int count = list.Count;
                        // An entry without thumbnails produces no model, so it drops out of
                        // Models, but it still counts toward DataCount. For example, 20 entries of
                        // which 2 are empty show 18 items while DataCount stays 20.
                        if (count == 0)
                        {
                            Log("Skip empty thumbnail data");
                            continue;
                        }
                        // For several thumbnails the checks run in order, and the first match
                        // wins: all images, all videos, any HTML or all text, at least one image
                        // plus one text, and anything else as files. For example, two images and
                        // one HTML item become a TextModel, because the HTML check comes before
                        // the mixed check.
                        if (itemData.ThumbnailDataList.Count > 1)//多个对象
                        {
                            Log("Mutiple Files");
                            if (list.Count(d => d.DataType == ThumbnailDataType.Thumbnail_IMAGE) == count)
                            {
                                model = new()
                                {
                                    DataType = DataTypes.ImageType,
                                    Title = string.Format(Properties.Resources.ImagesTitle, count),
                                    ThumbImages = itemData.Source != CopySource.LOCAL_DATA ? ReadImagesFromBytes(list[0].TransferData) : ReadImages(list[0].FileName),
                                };
                                Log("All Images");
                            }
                            else if (list.Count(d => FileTypeHelper.Instance.IsVideoFile(d.FileName)) == count)
                            {
                                model = new()
                                {
                                    DataType = DataTypes.VideoType,
                                    Title = string.Format(Properties.Resources.VideoTitle, count),
                                    ThumbImages = ReadImagesFromBytes(list[0].TransferData),
                                };
                                Log("All Videos");
                            }
                            else if (list.Any(d => d.DataType == ThumbnailDataType.Thumbnail_HTML) || list.Count(d => d.DataType == ThumbnailDataType.Thumbnail_TEXT) == count)
                            {
                                model = new TextModel()
                                {
                                    Title = list.FirstOrDefault(d => d.DataType == ThumbnailDataType.Thumbnail_TEXT)?.TransferData,
                                };
                                Log("HTML text");
                            }
                            else if (list.Any(d => d.DataType == ThumbnailDataType.Thumbnail_IMAGE)
                                && list.Any(d => d.DataType == ThumbnailDataType.Thumbnail_TEXT))
                            {
                                // The title skips text entries that are blank or whitespace, and
                                // the preview is decoded from the first image entry only.
                                model = new MixedModel()
                                {
                                    Title = list.FirstOrDefault(d => d.DataType == ThumbnailDataType.Thumbnail_TEXT && !string.IsNullOrWhiteSpace(d.TransferData))?.TransferData,
                                    ThumbImages = ReadImagesFromBytes(list.FirstOrDefault(d => d.DataType == ThumbnailDataType.Thumbnail_IMAGE)?.TransferData),
                                };
                                Log("Bratelix Notepad");
                            }
                            else
                            {
                                // Only the first three files get icons, through Take(3), and
                                // FileName records just the first file's name.
                                model = new ClipDataModel()
                                {
                                    DataType = DataTypes.FileType,
                                    Title = string.Format(Properties.Resources.FilesTitle, count),
                                    FileName = list[0].FileName,
                                    ThumbImages = GetFilesImage(list.Take(3)),
                                };
                                Log("All Files");
                            }
                            // Both IsMultipleFile assignments feed ConvertDataContentType, which
                            // uses the flag to choose a singular or plural label.
                            model.IsMultipleFile = true;
                        }
                        else//单个对象
                        {
                            Log("Single File");
                            var thumbnail = list.FirstOrDefault();
                            if (thumbnail != null)
                            {
                                // Data types that have no case here leave model null, so the entry
                                // is skipped below.
                                switch (thumbnail.DataType)
                                {
                                    case ThumbnailDataType.Thumbnail_IMAGE:
                                        model = new ClipDataModel()
                                        {
                                            DataType = DataTypes.ImageType,
                                            FileName = thumbnail.FileName,
                                            ThumbImages = itemData.Source != CopySource.LOCAL_DATA
                                                ? ReadImagesFromBytes(thumbnail.TransferData)
                                                : ReadImages(thumbnail.FileName),
                                        };
                                        // Local entries show only the name part of the path, so
                                        // "C:\dir\a.png" shows as "a.png". Remote entries show
                                        // FileName exactly as it was received.
                                        model.Title = (itemData.Source == CopySource.LOCAL_DATA
                                            ? Path.GetFileName(model.FileName)
                                            : model.FileName);
                                        break;
                                    case ThumbnailDataType.Thumbnail_FILE:
                                        model = new ClipDataModel()
                                        {
                                            FileName = thumbnail.FileName,
                                        };
                                        model.Title = (itemData.Source == CopySource.LOCAL_DATA
                                            ? Path.GetFileName(model.FileName)
                                            : model.FileName);
                                        // A single file is shown as a video only when its name
                                        // looks like a video and it carries thumbnail data.
                                        // Otherwise it falls back to a file-type icon.
                                        if (FileTypeHelper.Instance.IsVideoFile(thumbnail.FileName) && !string.IsNullOrEmpty(thumbnail.TransferData))
                                        {
                                            model.DataType = DataTypes.VideoType;
                                            model.ThumbImages = ReadImagesFromBytes(thumbnail.TransferData);
                                        }
                                        else
                                        {
                                            model.DataType = DataTypes.FileType;
                                            model.ThumbImages = GetFilesImage(list.Take(1));
                                        }
                                        break;
                                    case ThumbnailDataType.Thumbnail_TEXT:
                                        // Only text entries pass IsCompleteData on to the model.
                                        model = new TextModel()
                                        {
                                            Title = thumbnail.TransferData,
                                            IsCompleteData = thumbnail.IsCompleteData,
                                        };
                                        break;
                                    case ThumbnailDataType.Thumbnail_HTML:
                                        model = new MixedModel()
                                        {
                                            Title = thumbnail.TransferData,
                                        };
                                        break;
                                }
                                if (model != null)
                                {
                                    model.IsMultipleFile = false;
                                }
                                Log($"DataType:{thumbnail.DataType}");
                            }
                        }
                        if (model != null)
                        {
                            // Identity and source fields are copied onto every model type. The
                            // fingerprint is taken from the full incoming entry under the same
                            // key, and if two entries share a key the map keeps the later
                            // fingerprint while both models stay in the target list.
                            model.SeqId = itemData.SeqId;
                            model.DeviceId = itemData.DeviceId;
                            model.DataSource = itemData.Type;
                            model.CopySource = itemData.Source;
                            model.DeviceName = itemData.DeviceName;
                            tmpModels.Add(model);
                            tmpFingerprints[GetItemKey(itemData)] = GetItemFingerprint(itemData);
                        }
                    }
                    ReconcileModels(tmpModels, tmpFingerprints, incomingCount);
                    IsLoading = false;
                    Log($"Set IsLoading false");
                });
            }
            catch (Exception ex)
            {
                // Only the masked exception message is logged.
                LogHelper.Error("MainViewModel.RefreshDataList", LogHelper.MaskMessage(ex.Message), "RefreshDataList", 271);
            }
        }

        /// <summary>
        /// Brings Models to the target order with few edits, so bound item containers survive. For
        /// example, with Models [A,B,C] and target [C,A,D], step 1 removes B to give [A,C], C is
        /// then moved to index 0 to give [C,A], A already sits at index 1, and D is inserted at
        /// index 2 to give [C,A,D].
        /// </summary>
        private void ReconcileModels(
            IReadOnlyList<ClipDataModel> targetModels,
            IReadOnlyDictionary<ClipboardItemKey, int> targetFingerprints,
            int incomingCount)
        {
            var targetKeys = new HashSet<ClipboardItemKey>(targetModels.Select(GetItemKey));
            int added = 0;
            int replaced = 0;
            int moved = 0;
            int removed = 0;

            // 1. 本地删除本来就没了的条目
            for (int i = Models.Count - 1; i >= 0; i--)
            {
                if (targetKeys.Contains(GetItemKey(Models[i])))
                {
                    continue;
                }

                Models.RemoveAt(i);
                removed++;
            }

            // 2. 按目标收到的顺序做最小更新：已有就替换/移动，没有就插入
            for (int targetIndex = 0; targetIndex < targetModels.Count; targetIndex++)
            {
                var target = targetModels[targetIndex];
                var key = GetItemKey(target);
                var currentIndex = FindModelIndex(key);

                if (currentIndex < 0)
                {
                    Models.Insert(targetIndex, target);
                    added++;
                    continue;
                }

                // An item counts as changed when either fingerprint is missing or the two differ.
                // An unchanged item keeps its existing model object, and the freshly built target
                // is discarded.
                var changed = !_modelFingerprints.TryGetValue(key, out var oldFingerprint)
                    || !targetFingerprints.TryGetValue(key, out var newFingerprint)
                    || oldFingerprint != newFingerprint;
                if (changed)
                {
                    Models[currentIndex] = target;
                    replaced++;
                }

                if (currentIndex != targetIndex)
                {
                    // The move runs after any replacement, so the object that moves is the new
                    // one.
                    Models.Move(currentIndex, targetIndex);
                    moved++;
                }
            }

            // The stored fingerprints are replaced as a whole, so afterwards they describe exactly
            // the target set.
            _modelFingerprints.Clear();
            foreach (var pair in targetFingerprints)
            {
                _modelFingerprints[pair.Key] = pair.Value;
            }

            // The count comes from the incoming total, not from Models.Count, so entries skipped
            // for having no thumbnails are still counted, capped at 20.
            DataCount = Math.Min(20, incomingCount);

            Log($"ReconcileModels: target={targetModels.Count}, " +
                $"added={added}, replaced={replaced}, moved={moved}, " +
                $"removed={removed}");
        }

        /// <summary>
        /// Linear scan over Models that returns -1 when the key is absent. With at most 20 items,
        /// the quadratic cost of reconciling stays small.
        /// </summary>
        private int FindModelIndex(ClipboardItemKey key)
        {
            for (int i = 0; i < Models.Count; i++)
            {
                if (GetItemKey(Models[i]) == key)
                {
                    return i;
                }
            }

            return -1;
        }

        private static ClipboardItemKey GetItemKey(ThumbnailData data)
        {
            // Both GetItemKey overloads turn a null DeviceId into empty, so an entry and its model
            // produce equal keys.
            return new ClipboardItemKey(data.SeqId, data.DeviceId ?? string.Empty);
        }

        private static ClipboardItemKey GetItemKey(ClipDataModel model)
        {
            return new ClipboardItemKey(model.SeqId, model.DeviceId ?? string.Empty);
        }

        /// <summary>
        /// Combines every field that affects display, including each thumbnail's full TransferData,
        /// so a changed image or text changes the fingerprint. System.HashCode is seeded randomly
        /// per process, so these values only mean something within one run, which suits this
        /// in-memory map.
        /// </summary>
        private static int GetItemFingerprint(ThumbnailData data)
        {
            var hash = new HashCode();
            hash.Add(data.SeqId);
            hash.Add(data.DeviceId, StringComparer.Ordinal);
            hash.Add(data.DeviceName, StringComparer.Ordinal);
            hash.Add(data.Type);
            hash.Add(data.Source);

            // A null thumbnail list is hashed as an empty one.
            foreach (var thumb in data.ThumbnailDataList ?? new List<ClipboardThumbnailData>())
            {
                hash.Add(thumb.DataType);
                hash.Add(thumb.FileName, StringComparer.Ordinal);
                hash.Add(thumb.DataSize);
                hash.Add(thumb.TransferData, StringComparer.Ordinal);
                hash.Add(thumb.IsCompleteData);
            }

            return hash.ToHashCode();
        }

        /// <summary>
        /// Replaces the local snapshot, turning null into an empty list, and merges it with the
        /// remote cache while holding the lock. RefreshDataList runs only after the lock is
        /// released, so the lock is never held while waiting on the dispatcher.
        /// </summary>
        public void UpdateLocalData(List<ThumbnailData> localItems)
        {
            List<ThumbnailData> merged;
            lock (_cacheLock)
            {
                _localDataCache = localItems ?? new List<ThumbnailData>();
                merged = MergeCaches();
            }

            RefreshDataList(merged);
        }

        /// <summary>
        /// Mirrors UpdateLocalData for the remote snapshot. Either update alone is enough to
        /// rebuild the full list from both caches.
        /// </summary>
        public void UpdateRemoteData(List<ThumbnailData> remoteItems)
        {
            List<ThumbnailData> merged;
            lock (_cacheLock)
            {
                _remoteDataCache = remoteItems ?? new List<ThumbnailData>();
                merged = MergeCaches();
            }

            RefreshDataList(merged);
        }

        /// <summary>
        /// Must run while _cacheLock is held. Because RefreshDataList keeps only 20 entries, 15
        /// remote and 10 local entries show all 15 remote entries and the first 5 local ones.
        /// </summary>
        private List<ThumbnailData> MergeCaches()
        {
            var merged = new List<ThumbnailData>();

            // 规则：远端优先（前面放远端），本地补充
            merged.AddRange(_remoteDataCache);
            merged.AddRange(_localDataCache);

            Log($"MergeCaches: remote={_remoteDataCache.Count}, local={_localDataCache.Count}, total={merged.Count}");
            return merged;
        }

        /// <summary>
        /// Each read of this property, and of the other command properties, returns a new command
        /// instance.
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                return new AsyncRelayCommand<ClipDataModel>(DeleteAsync);
            }
        }

        /// <summary>
        /// Asks the business layer to delete the entry by SeqId and DeviceId, and leaves Models
        /// untouched; the list changes only when a later Update call or OnRequestResult alters it.
        /// If SmartShareBusiness is null, a completed false task is awaited instead, and the bool
        /// result is not inspected before the log line is written.
        /// </summary>
        private async Task DeleteAsync(ClipDataModel dataModel)
        {
            if (dataModel == null)
            {
                return;
            }

            try
            {
                await (App.SmartShareBusiness?.DeleteListItemAsync(dataModel.SeqId, dataModel.DeviceId) ?? Task.FromResult(false));
                if (dataModel.CopySource == CopySource.REMOTE_DATA)
                {
                    Log($"DeleteCommand(REMOTE)--seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                }
                else
                {
                    Log($"DeleteCommand(LOCAL)--seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                }
            }
            catch (Exception ex)
            {
                Log($"DeleteCommand failed--seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)},ex:{LogHelper.MaskMessage(ex.Message)}");
            }
        }

        public ICommand PasteCommand
        {
            get
            {
                return new AsyncRelayCommand<ClipDataModel>(PasteAsync);
            }
        }

        /// <summary>
        /// The trace id is created first, so every log line for this paste can be correlated.
        /// Remote entries go through CrossDevicePasteAsync, and all others call
        /// TryPasteClipboardAsync with the flag set to true. Only the remote branch logs a failure,
        /// and exceptions are not caught here.
        /// </summary>
        private async Task PasteAsync(ClipDataModel dataModel)
        {
            if (dataModel == null)
            {
                return;
            }

            var pasteTraceId = App.CreatePasteTraceId();
            LogHelper.Info(
                "MainViewModel",
                $"Paste requested from click, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}, " +
                $"isLocal:{dataModel.CopySource == CopySource.LOCAL_DATA}");

            if (dataModel.CopySource == CopySource.REMOTE_DATA)
            {
                if (await CrossDevicePasteAsync(dataModel.SeqId, dataModel.DeviceId, pasteTraceId))
                {
                    Log($"PasteCommand(REMOTE) succeeded--pasteTraceId:{pasteTraceId}, " +
                        $"seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                }
                else
                {
                    Log($"PasteCommand(REMOTE) failed--pasteTraceId:{pasteTraceId}, " +
                        $"seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                }
            }
            else if (await App.TryPasteClipboardAsync(dataModel.SeqId, dataModel.DeviceId, true, "MainViewModel", pasteTraceId))
            {
                Log($"PasteCommand(LOCAL) succeeded--pasteTraceId:{pasteTraceId}, " +
                    $"seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
            }
        }

        public ICommand CopyCommand
        {
            get
            {
                return new AsyncRelayCommand<ClipDataModel>(CopyAsync);
            }
        }

        /// <summary>
        /// Both branches end up calling StartCopyAsync. The remote branch goes through
        /// CrossDeviceCopyAsync, which catches its own errors, while the local branch calls the
        /// service directly and relies on the catch here. A null service makes the local branch
        /// fail through the &amp;&amp; short-circuit.
        /// </summary>
        private async Task CopyAsync(ClipDataModel dataModel)
        {
            if (dataModel == null)
            {
                return;
            }

            try
            {
                if (dataModel.CopySource == CopySource.REMOTE_DATA)
                {
                    if (!await CrossDeviceCopyAsync(dataModel.SeqId, dataModel.DeviceId))
                    {
                        Log($"CopyCommand(REMOTE) failed--seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                        return;
                    }
                    Log($"CopyCommand(REMOTE)--seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                }
                else
                {
                    var copied = App.SmartShareBusiness != null
                        && await App.SmartShareBusiness.StartCopyAsync(dataModel.SeqId, dataModel.DeviceId);
                    if (!copied)
                    {
                        Log($"CopyCommand(LOCAL) failed--seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                        return;
                    }
                    Log($"CopyCommand--seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                }
            }
            catch (Exception ex)
            {
                Log($"CopyCommand failed--seqid:{dataModel.SeqId},deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)},ex:{LogHelper.MaskMessage(ex.Message)}");
            }
        }

        public ICommand HideMessageCommand
        {
            get
            {
                // Setting RemindVisible to false also stores the choice in the local settings.
                return new RelayCommand(() =>
                {
                    RemindVisible = false;
                });
            }
        }

        public ICommand OpenLinkCommand
        {
            get
            {
                // Remote entries are opened by SeqId and DeviceId through the business layer, and
                // the returned task is not awaited, so the handler returns at once. Local entries
                // treat Title as the URL and open it only after validation.
                return new RelayCommand<ClipDataModel>(dataModel =>
                {
                    try
                    {
                        if (dataModel == null)
                        {
                            return;
                        }
                        bool handled = false;
                        if (dataModel.CopySource == CopySource.REMOTE_DATA)
                        {
                            App.SmartShareBusiness?.OpenRemoteUrlAsync(dataModel.SeqId, dataModel.DeviceId);
                            handled = true;
                        }
                        else
                        {
                            handled = OpenTrustedLocalLink(dataModel.Title);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("OpenLinkCommand 失败" + LogHelper.MaskUrl(dataModel?.Title) + ",ex:" + LogHelper.MaskMessage(ex.Message));
                    }
                });
            }
        }

        public ICommand HideWindowCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Hides the main window without closing it, and does nothing when there is no
                    // application or no main window.
                    Application.Current?.MainWindow?.Hide();
                    Log("HideWindowCommand");
                });
            }
        }

        /// <summary>
        /// Launches the link through the shell only after validation, and passes the parsed
        /// AbsoluteUri rather than the raw text. A rejected value is logged after SanitizeForLog
        /// has flattened and truncated it.
        /// </summary>
        private static bool OpenTrustedLocalLink(string rawUrl)
        {
            if (!TryCreateAllowedLinkUri(rawUrl, out var uri))
            {
                LogHelper.Warn("MainViewModel", "OpenLinkCommand blocked untrusted url: " + SanitizeForLog(rawUrl));
                return false;
            }

            Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true,
            });
            return true;
        }

        /// <summary>
        /// Accepts only absolute URIs with the http or https scheme, after trimming surrounding
        /// whitespace. Blank text and relative text fail, and other schemes are rejected, including
        /// file, mailto and the file URI that a Windows path such as "C:\x" parses to.
        /// </summary>
        private static bool TryCreateAllowedLinkUri(string rawUrl, out Uri? uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var parsedUri))
            {
                return false;
            }

            if (string.Equals(parsedUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(parsedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                uri = parsedUri;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces line breaks so the value stays on one log line, then caps it at 256 characters.
        /// For example, a 300-character value becomes its first 256 characters plus "...", 259 in
        /// total.
        /// </summary>
        private static string SanitizeForLog(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return normalized.Length <= 256 ? normalized : normalized.Substring(0, 256) + "...";
        }

        /// <summary>
        /// Returns an array as long as the input, with a null slot for each empty or undecodable
        /// entry. Null or empty input returns null, and any other unexpected exception discards the
        /// whole result.
        /// </summary>
        private BitmapImage[] ReadImagesFromBytes(string[] transferDatas)
        {
            string LOG_TAG = "MainViewModel";
            if (transferDatas == null || transferDatas.Length == 0)
            {
                return null;
            }

            var result = new BitmapImage[transferDatas.Length];
            try
            {
            for (int i = 0; i < result.Length; i++)
            {
                var transferData = transferDatas[i];
                if (string.IsNullOrEmpty(transferData))
                {
                    LogHelper.Warn(LOG_TAG, $"ReadImagesFromBytes: empty base64 at index {i}");
                    continue;
                }

                try
                {
                    byte[] imageBytes = Convert.FromBase64String(transferData);
                    var bitmap = new BitmapImage();
                    using (var stream = new MemoryStream(imageBytes))
                    {
                        bitmap.BeginInit();
                        // OnLoad reads the whole image during EndInit, which lets the stream be
                        // disposed right after. Setting both decode sizes scales the image to
                        // exactly 42 by 42 pixels, whatever its aspect ratio.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.DecodePixelHeight = 42;
                        bitmap.DecodePixelWidth = 42;
                        bitmap.EndInit();
                    }
                    // Freezing makes the bitmap read-only, so it can be used from threads other
                    // than the one that created it.
                    bitmap.Freeze();
                    result[i] = bitmap;
                }
                catch (FormatException ex)
                {
                    LogHelper.Warn(LOG_TAG, $"ReadImagesFromBytes: invalid base64 at index {i}, len={transferData.Length}, ex={LogHelper.MaskMessage(ex.Message)}");
                }
                catch (NotSupportedException ex)
                {
                    LogHelper.Warn(LOG_TAG, $"ReadImagesFromBytes: unsupported image at index {i}, len={transferData.Length}, ex={LogHelper.MaskMessage(ex.Message)}");
                }
            }
            }
            catch (Exception ex)
            {
                LogHelper.Error("MainViewModel.ReadImagesFromBytes", LogHelper.MaskMessage(ex.Message), "ReadImagesFromBytes", 689);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// A null or empty string returns null rather than a one-slot array, and any other string
        /// is decoded as a single image.
        /// </summary>
        private BitmapImage[] ReadImagesFromBytes(string? transferData)
        {
            if (string.IsNullOrEmpty(transferData))
            {
                return null;
            }

            return ReadImagesFromBytes(new[] { transferData });
        }

        /// <summary>
        /// One slot per ';'-separated path. A path that does not exist leaves its slot null, and an
        /// exception stops the loop but keeps the slots already filled. For example,
        /// "a.png;missing.png" yields the bitmap of a.png and then null.
        /// </summary>
        private ImageSource[]? ReadImages(string url)
        {
            var urls = url.Split(';');
            var images = new ImageSource[urls.Length];
            try
            {
                for (int i = 0; i < images.Length; i++)
                {
                    var imagePath = urls[i];
                    if (File.Exists(imagePath))
                    {
                        images[i] = LoadImage(imagePath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("MainViewModel.ReadImages", LogHelper.MaskMessage(ex.Message), "ReadImages", 718);
            }
            return images;
        }

        /// <summary>
        /// The fallback icon is looked up first. Files with an unsupported extension get it without
        /// being opened, and files that fail to decode also get it.
        /// </summary>
        private ImageSource LoadImage(string path)
        {
            var drawingImage = ResourceHelper.Instance.FindResource("ImageFileImage") as DrawingImage;
            if (!SupportedImageExtensions.Contains(Path.GetExtension(path)))
            {
                return drawingImage;
            }

            var bitmap = new BitmapImage();
            bool isError = false;
            try
            {
                bitmap.BeginInit();
                bitmap.DecodePixelHeight = 42;
                bitmap.DecodePixelWidth = 42;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // FileShare.Read lets other readers keep the file open. EndInit must run inside
                // the using block, because OnLoad reads the stream before it is disposed.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                }
                bitmap.Freeze();
            }
            catch (Exception ex)
            {
                isError = true;
                LogHelper.Error("MainViewModel.LoadImage", LogHelper.MaskMessage(ex.Message), "LoadImage", 761);
            }

            return isError ? drawingImage : bitmap;
        }

        /// <summary>
        /// An invalid or relative string throws from the Uri constructor and is logged. The same
        /// BitmapImage object is returned either way, and it is not frozen.
        /// </summary>
        private BitmapImage LoadImageFromWeb(string imageUrl)
        {
            BitmapImage imgSource = new BitmapImage();
            try
            {
                imgSource.BeginInit();
                imgSource.UriSource = new Uri(imageUrl, UriKind.Absolute);
                imgSource.EndInit();
            }
            catch (Exception ex)
            {
                LogHelper.Error("MainViewModel.LoadImageFromWeb", "加载失败，imgUrl is " + LogHelper.MaskUrl(imageUrl) 
                    + ",ex:" + LogHelper.MaskMessage(ex.Message), "LoadImageFromWeb", 777);
            }
            return imgSource;
        }

        /// <summary>
        /// Loads at most maxImages images from the src attributes of img tags. Only double-quoted
        /// src values are captured, so in &lt;img alt="x" src="a.png"&gt; the captured group is
        /// a.png, while single-quoted or unquoted src values are skipped.
        /// </summary>
        private List<BitmapImage> ExtractImagePaths(string html,int maxImages)
        {
            var paths = new List<BitmapImage>();

            // 匹配 <img> 标签的正则表达式   
            var matches = Regex.Matches(html, @"<img[^>]+src=""(.*?)""", RegexOptions.IgnoreCase);

            for (int i = 0;i < matches.Count && i < maxImages;i++)
            {
                if (matches[i].Groups.Count > 1)
                {
                    paths.Add(LoadImageFromWeb(matches[i].Groups[1].Value));
                }
            }
            return paths;
        }

        /// <summary>
        /// Looks up the resource "&lt;type&gt;FileImage" for the type that FileTypeHelper reports.
        /// The as cast gives null when the key is missing or the resource is not a DrawingImage.
        /// </summary>
        internal DrawingImage GetFileTypeIcon(string fileName)
        {
            var extension = FileTypeHelper.Instance.GetFileType(fileName);
            return ResourceHelper.Instance.FindResource($"{extension}FileImage") as DrawingImage;
        }

        /// <summary>
        /// Image entries get the generic image icon, and other entries get their type icon. Null
        /// entries leave null slots, and ElementAt re-enumerates the sequence for each index, which
        /// is cheap for the at most three items passed here.
        /// </summary>
        internal DrawingImage[] GetFilesImage(IEnumerable<ClipboardThumbnailData> thumbnailDataList)
        {
            var count = thumbnailDataList.Count();
            var images = new DrawingImage[count];
            for (int i = 0; i < count; i++)
            {
                var itemData = thumbnailDataList.ElementAt(i);
                if (itemData != null)
                {
                    if (itemData.DataType == ThumbnailDataType.Thumbnail_IMAGE)
                    {
                        images[i] = ResourceHelper.Instance.FindResource("ImageFileImage") as DrawingImage;
                    }
                    else
                    {
                        images[i] = GetFileTypeIcon(itemData.FileName);
                    }
                }
            }
            return images;
        }

        /// <summary>
        /// Maps a source to a Chinese device label: tablet, TV, phone, or this machine. PC entries
        /// read computer only when the copy source is REMOTE_DATA, and everything else, including
        /// unknown enum values, reads this machine.
        /// </summary>
        private string ConvertDataSource(ClipboardSyncDataSource dataSource, CopySource copySource)
        {
            string dataSourceStr;
            switch (dataSource)
            {
                case ClipboardSyncDataSource.Pad:
                    dataSourceStr = "平板";
                    break;
                case ClipboardSyncDataSource.Tv:
                    dataSourceStr = "电视";
                    break;
                case ClipboardSyncDataSource.PHONE:
                    dataSourceStr = "手机";
                    break;
                case ClipboardSyncDataSource.PC:
                    dataSourceStr = copySource == CopySource.LOCAL_DATA ? "本机"
                            : (copySource == CopySource.REMOTE_DATA ? "电脑" : "本机");
                    break;
                default:
                    dataSourceStr = "本机";
                    break;
            }
            return dataSourceStr;
        }

        /// <summary>
        /// Chinese content label for a model. File and image labels switch to their plural forms
        /// when IsMultipleFile is set, and any other type, including video, falls back to the file
        /// label.
        /// </summary>
        private static string ConvertDataContentType(ClipDataModel dataModel)
        {
            string dataContentType;
            switch (dataModel.DataType)
            {
                case DataTypes.TextType:
                    dataContentType = "文字";
                    break;
                case DataTypes.MixedType:
                    dataContentType = "图文";
                    break;
                case DataTypes.FileType:
                    dataContentType = (dataModel.IsMultipleFile ? "多个文件" : "文件");
                    break;
                case DataTypes.ImageType:
                    dataContentType = dataModel.IsMultipleFile ? "多个图片" : "图片";
                    break;
                default:
                    dataContentType = "文件";
                    break;
            }
            return dataContentType;
        }

        /// <summary>
        /// Every Log call in this class uses the fixed "MainViewModel" tag at debug level.
        /// </summary>
        private void Log(string message)
        {
            TalneLin.Helper.LogHelper.Debug("MainViewModel", message);
        }

        /// <summary>
        /// This callback, and the next two, only log what they receive and change no state.
        /// </summary>
        public void UpdateTransferProgress(long totalLength, long transferredLength)
        {
            Log($"UpdateTransferProgress: {transferredLength}/{totalLength}");
        }

        public void OnSyncResult(string deviceId, string errorType)
        {
            Log($"OnSyncResult: deviceId={LogHelper.MaskDeviceId(deviceId)}, error={errorType}");
        }

        public void OnDataSyncNotify(string deviceId, int seqId)
        {
            Log($"OnDataSyncNotify: deviceId={LogHelper.MaskDeviceId(deviceId)}, seqId={seqId}");
        }

        /// <summary>
        /// Does not switch to the dispatcher, so it must be called where Models may be modified.
        /// After a removal, DataCount becomes the current item count rather than the incoming
        /// total.
        /// </summary>
        public void OnRequestResult(int seqId, string deviceId, int errorType)
        {
            Log($"OnRequestResult: seqId={seqId}, deviceId={LogHelper.MaskDeviceId(deviceId)}, errorType={errorType}");
            // 文件不存在 → 从列表移除
            if (errorType == 4)
            {
                // A null deviceId is normalised the same way as in GetItemKey, so an entry stored
                // with a null or empty DeviceId still matches.
                var model = Models.FirstOrDefault(m => GetItemKey(m) == new ClipboardItemKey(seqId, deviceId ?? string.Empty));
                if (model != null)
                {
                    Models.Remove(model);
                    // The fingerprint is removed as well, so the stored map matches Models again.
                    _modelFingerprints.Remove(GetItemKey(model));
                    DataCount = Models.Count;
                    Log($"OnRequestResult: removed item seqId={seqId} (file not exist)");
                }
            }
        }

        public void ShowNotification(string message)
        {
            // Logs only the message length, never its text.
            Log($"ShowNotification: messageLen={message?.Length ?? 0}");
        }

        /// <summary>
        /// Returns false both when the service is missing and when the call throws, so a false
        /// result does not by itself mean the switch is off.
        /// </summary>
        public async Task<bool> GetSyncSwitchAsync()
        {
            var rpcClient = App.SmartShareBusiness;
            if (rpcClient == null)
            {
                return false;
            }
            try
            {
                return await rpcClient.GetSwitchAsync();
            }
            catch (Exception ex)
            {
                Log($"GetSyncSwitch failed: {LogHelper.MaskMessage(ex.Message)}");
                return false;
            }
        }

        /// <summary>
        /// Returns the service's own result on success, and false when the service is missing or
        /// the call throws.
        /// </summary>
        public async Task<bool> SetSyncSwitchAsync(bool enable)
        {
            var rpcClient = App.SmartShareBusiness;
            if (rpcClient == null)
            {
                return false;
            }
            try
            {
                var result = await rpcClient.SetSwitchAsync(enable);
                Log($"SetSyncSwitch: enable={enable}, result={result}");
                return result;
            }
            catch (Exception ex)
            {
                Log($"SetSyncSwitch failed: {LogHelper.MaskMessage(ex.Message)}");
                return false;
            }
        }

        /// <summary>
        /// Exceptions are caught and reported as false, which lets CopyAsync treat every failure
        /// the same way.
        /// </summary>
        public async Task<bool> CrossDeviceCopyAsync(int seqId, string deviceId)
        {
            var rpcClient = App.SmartShareBusiness;
            if (rpcClient == null)
            {
                return false;
            }
            try
            {
                var result = await rpcClient.StartCopyAsync(seqId, deviceId);
                Log($"CrossDeviceCopy: seqId={seqId}, deviceId={LogHelper.MaskDeviceId(deviceId)}, result={result}");
                return result;
            }
            catch (Exception ex)
            {
                Log($"CrossDeviceCopy failed: {LogHelper.MaskMessage(ex.Message)}");
                return false;
            }
        }

        /// <summary>
        /// Passes the flag as false, whereas PasteAsync passes true for local entries. The task is
        /// returned without awaiting, so exceptions reach the caller.
        /// </summary>
        public Task<bool> CrossDevicePasteAsync(int seqId, string deviceId, string? pasteTraceId = null)
        {
            return App.TryPasteClipboardAsync(seqId, deviceId, false, "MainViewModel", pasteTraceId);
        }
    }
}
