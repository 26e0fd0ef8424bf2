/*
 * Builds and maintains the control center's function buttons: a catalog of every known function,
 * the list of buttons the user has added, and the grouped list of buttons still available to add.
 * BuildButtonCatalog must run before the other methods, because they all check `_buttonCatalog`,
 * `_buttonCatalogOrder`, `_defaultAddedTypes` and `_controlCenterFunctionConfig`. A saved layout
 * is parsed, padded to at least eight buttons and turned into `SingleFunctionModels`, reusing
 * existing model instances so their state survives. Edit mode works on that collection directly,
 * keeps a snapshot for cancel, and writes the result to `_buttonLayoutStore` when editing
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Logging;
using RenroRix.WebView;
using RenroRix.Resources;

namespace RenroRix.ControlCenter.ViewModels;

public partial class ControlCenterViewModel : ObservableObject, IDisposable
{
    private void BuildButtonCatalog()
    {
        // All three collections are reset, so calling this again rebuilds the catalog from scratch
        // for the current device model.
        _buttonCatalog.Clear();
        _buttonCatalogOrder.Clear();
        _defaultAddedTypes.Clear();
        _controlCenterFunctionConfig = DeviceModelConfig.GetControlCenterFunctionConfig(PerformanceModeModelProvider.CurrentModel);

        // The installation state is queried only while it is still null; later rebuilds reuse the
        // cached value.
        if (_elteriaInstallationState is not { })
        {
            _elteriaInstallationState = _elteriaInstallationService.GetInstallationState();
        }

        var elteriaAppDescription = _elteriaInstallationState == ElteriaInstallationState.SuperElteria
            ? GetStringResource("Func_ElteriaAppSuper", "超级小爱")
            : GetStringResource("Func_ElteriaAppLegacy", "小爱同学");
        var isElteriaInstalled = _elteriaInstallationState != ElteriaInstallationState.NotInstalled;

        // Registration order becomes `_buttonCatalogOrder`, which sets the order of the available
        // list and of padding in EnsureMinimumAddedButtons.
        AddCatalog(FunctionType.LanviRa, Strings.Func_LanviRa, LanviRaCommand,
            addedByDefault: true, enable: true,
            contextMenuItems: CreateInterconnectSettingsMenu(WebIntent.InterconnectLanviRaSettings));
        AddCatalog(FunctionType.Miracast, Strings.Func_CastScreen, CastscreenCommand, addedByDefault: true);
        AddCatalog(FunctionType.SmartShareDesktop, Strings.Func_SmartShareDesktop, SmartShareDesktopCommand, addedByDefault: true,
            contextMenuItems: CreateInterconnectSettingsMenu(WebIntent.InterconnectSmartDesktopSettings));
        AddCatalog(FunctionType.HotSpotShare, Strings.Func_HotSpotShare, HotSpotShareCommand, addedByDefault: true);
        AddCatalog(FunctionType.KeyboardMouseShare, Strings.Func_KeyboardMouseShare, KeyboardMouseShareCommand, addedByDefault: true,
            contextMenuItems: CreateInterconnectSettingsMenu(WebIntent.InterconnectPadShareSettings));
        AddCatalog(FunctionType.Clipboard, Strings.Func_Clipboard, ClipboardCommand, addedByDefault: true,
            contextMenuItems: CreateInterconnectSettingsMenu(WebIntent.OpenSettingClipboard));
        AddCatalog(FunctionType.NoiseReduction, Strings.Func_MeetingNoiseReduction, NoiseReductionCommand, addedByDefault: false);
        AddCatalog(FunctionType.SubtitleTranscription, Strings.Func_SubtitleTranscriptionFull, SubtitleTranscriptionCommand, addedByDefault: true);
        AddCatalog(FunctionType.PortraitCenter, Strings.Func_PortraitCenter, PortraitCenterCommand, addedByDefault: _portraitCenterService.IsSupported);
        // Both of these functions are left out of the catalog when the app is not installed, so
        // saved layouts that name them are dropped during parsing.
        if (isElteriaInstalled)
        {
            AddCatalog(FunctionType.ElteriaApp, elteriaAppDescription, ElteriaAppCommand, addedByDefault: true);
            AddCatalog(FunctionType.BratelixAISearch, Strings.Func_BratelixAISearch, BratelixAISearchCommand, addedByDefault: true);
        }
        AddCatalog(FunctionType.ScreenTouch, Strings.Func_ScreenTouch, ScreenTouchCommand, addedByDefault: true);
        AddCatalog(FunctionType.EyeProtection, Strings.Func_EyeProtection, EyeProtectionCommand, addedByDefault: true);
        AddCatalog(FunctionType.Calc, Strings.Func_Calculator, CalcCommand, addedByDefault: false);
        AddCatalog(FunctionType.Notebook, Strings.Func_Notepad, NotebookCommand, addedByDefault: false);
        AddCatalog(FunctionType.ScreenShot, Strings.Func_ScreenShot, ScreenShotCommand, addedByDefault: false);
        AddCatalog(FunctionType.TaskManager, Strings.Func_TaskManager, TaskManagerCommand, addedByDefault: false);
        AddCatalog(FunctionType.Recorder, Strings.Func_Recorder, RecorderCommand, addedByDefault: false);
        AddCatalog(FunctionType.Magnifier, Strings.Func_Magnifier, MagnifierCommand, addedByDefault: false);
        AddCatalog(FunctionType.LiveCaption, Strings.Func_LiveCaption, LiveCaptionCommand, addedByDefault: false);
        AddCatalog(FunctionType.SystemOptimization, Strings.Func_SystemOptimization, SystemOptimizationCommand, addedByDefault: false);
        AddCatalog(FunctionType.SystemAccelerate, Strings.Func_SystemAccelerate, SystemAccelerateCommand, addedByDefault: false);
        AddCatalog(FunctionType.PcCleaner, Strings.Func_PcCleaner, PcCleanerCommand, addedByDefault: false);
        // The default list is rebuilt here from the model config. The result is DefaultFunctions
        // filtered to catalog entries, plus PortraitCenter when the service supports it, in
        // catalog order; the addedByDefault flags passed above do not decide it.
        var defaultTypes = _controlCenterFunctionConfig.DefaultFunctions
            .Where(_buttonCatalog.ContainsKey)
            .ToHashSet();
        if (_portraitCenterService.IsSupported)
        {
            defaultTypes.Add(FunctionType.PortraitCenter);
        }

        _defaultAddedTypes.Clear();
        _defaultAddedTypes.AddRange(_buttonCatalogOrder.Where(defaultTypes.Contains));
    }

    private List<ContextMenuItem> CreateInterconnectSettingsMenu(WebIntent intent)
    {
        // Each call builds a new one-item menu whose Settings entry opens the interconnect page
        // for the given intent.
        return new(1)
        {
            new(
                Strings.Settings,
                new AsyncRelayCommand(() => OpenInterconnectSettingsAsync(intent)))
        };
    }

    private void AddCatalog(FunctionType type, string description, ICommand command, bool addedByDefault, bool enable = true, string disabledTip = null, List<ContextMenuItem> contextMenuItems = null)
    {
        // The first registration of a type wins, and later calls with the same type are ignored.
        if (_buttonCatalog.ContainsKey(type))
        {
            return;
        }

        _buttonCatalog[type] = new(type, description, command, enable, disabledTip, contextMenuItems);
        _buttonCatalogOrder.Add(type);
        if (addedByDefault)
        {
            _defaultAddedTypes.Add(type);
        }
    }

    private List<FunctionType> LoadPersistedLayoutOrDefault()
    {
        try
        {
            var config = _buttonLayoutStore.Load();
            var types = ParseLayout(config?.AddedButtons);
            // Only a non-empty parsed layout is padded. With no file, an empty list or only
            // unrecognised keys, a copy of the defaults is returned unpadded.
            return types.Count > 0 ? EnsureMinimumAddedButtons(types) : _defaultAddedTypes.ToList();
        }
        catch (Exception ex)
        {
            // Any load or parse exception falls back to the defaults rather than stopping startup.
            _log.Warn(ex, "Load button layout failed, fallback to default layout");
            return _defaultAddedTypes.ToList();
        }
    }

    private List<FunctionType> ParseLayout(IEnumerable<string> buttonKeys)
    {
        // A null key list yields an empty list, which the caller treats as "use defaults".
        if (buttonKeys is not { } keys)
        {
            return [];
        }

        List<FunctionType> types = [];
        HashSet<FunctionType> seenTypes = [];
        foreach (var key in keys)
        {
            // Matching is case-sensitive. Enum.TryParse also accepts numeric strings, so the
            // catalog check is what rejects undefined values. seenTypes.Add keeps only the first
            // occurrence of a repeated key.
            if (Enum.TryParse(key, ignoreCase: false, out FunctionType type)
                && _buttonCatalog.ContainsKey(type)
                && IsFunctionSupported(type)
                && seenTypes.Add(type))
            {
                types.Add(type);
            }
        }

        return types;
    }

    private List<FunctionType> EnsureMinimumAddedButtons(List<FunctionType> types)
    {
        // Filtering again allows callers to pass unvalidated lists, such as the live button
        // collection.
        var resolved = types
            .Where(type => _buttonCatalog.ContainsKey(type) && IsFunctionSupported(type))
            .Distinct()
            .ToList();

        // Padding draws first from the defaults, then from the whole catalog, until there are
        // eight buttons. For example, five saved buttons plus three defaults not yet present gives
        // eight. A list already at eight or more is never trimmed.
        foreach (var type in _defaultAddedTypes)
        {
            if (resolved.Count >= 8)
            {
                break;
            }

            if (!resolved.Contains(type))
            {
                resolved.Add(type);
            }
        }

        foreach (var type in _buttonCatalogOrder)
        {
            if (resolved.Count >= 8)
            {
                break;
            }

            if (!resolved.Contains(type))
            {
                resolved.Add(type);
            }
        }

        return resolved;
    }

    private void ApplyAddedButtonTypes(IEnumerable<FunctionType> addedTypes)
    {
        // The old instances are kept by type so that buttons that stay in the layout keep their
        // opened/enabled state. GroupBy/First tolerates duplicate types.
        var previousModels = SingleFunctionModels.GroupBy(x => x.FuncType).ToDictionary(g => g.Key, g => g.First());
        SingleFunctionModels.Clear();
        _functionLookup.Clear();

        foreach (var type in addedTypes)
        {
            // Types that are unknown or unsupported on this device are skipped silently.
            if (!_buttonCatalog.ContainsKey(type) || !IsFunctionSupported(type))
            {
                continue;
            }

            FunctionSingleCommandModel model;
            if (previousModels.TryGetValue(type, out var previousModel))
            {
                model = previousModel;
            }
            else if (_removedButtonStates.Remove(type, out var removedModel))
            {
                model = removedModel;
            }
            else
            {
                model = CreateButtonModel(type);
            }

            SingleFunctionModels.Add(model);
            _functionLookup[type] = model;
        }
    }

    private FunctionSingleCommandModel CreateButtonModel(FunctionType type)
    {
        var descriptor = _buttonCatalog[type];
        // A fresh model is created on every call. The descriptor's context menu list is assigned
        // by reference, so it is shared by all models of that type.
        var model = new FunctionSingleCommandModel(descriptor.Description, descriptor.Type, descriptor.Command)
        {
            Enable = descriptor.Enable,
            DisabledTip = descriptor.DisabledTip
        };

        if (descriptor.ContextMenuItems is not null)
        {
            model.ContextMenuItems = descriptor.ContextMenuItems;
        }

        return model;
    }

    private void RefreshAvailableButtons()
    {
        // The available list is rebuilt completely. Its models are new instances used only to show
        // and choose a type; AddButton reads just their FuncType.
        AvailableFunctionModels.Clear();
        AvailableFunctionGroups.Clear();

        var deviceGroup = new FunctionGroupModel("设备互联");
        var appGroup = new FunctionGroupModel("应用工具");
        var systemGroup = new FunctionGroupModel("系统工具");
        var selectedTypes = SingleFunctionModels.Select(x => x.FuncType).ToHashSet();

        foreach (var type in _buttonCatalogOrder)
        {
            // Types already added, or not supported on this device, are never offered.
            if (!IsFunctionSupported(type) || selectedTypes.Contains(type))
            {
                continue;
            }

            var model = CreateButtonModel(type);
            AvailableFunctionModels.Add(model);
            GetAvailableGroup(type, deviceGroup, appGroup, systemGroup).Items.Add(model);
        }

        // Groups are added in the fixed order device, app, system, and empty groups are left out.
        AddGroupIfNotEmpty(deviceGroup);
        AddGroupIfNotEmpty(appGroup);
        AddGroupIfNotEmpty(systemGroup);
        NotifyAvailableButtonsChanged();
    }

    private void NotifyAvailableButtonsChanged()
    {
        OnPropertyChanged(nameof(HasAvailableButtons));
        OnPropertyChanged(nameof(ShowAvailableGroups));
        OnPropertyChanged(nameof(ShowAvailableEmptyState));
    }

    private void AddGroupIfNotEmpty(FunctionGroupModel group)
    {
        if (group.HasItems)
        {
            AvailableFunctionGroups.Add(group);
        }
    }

    private bool IsFunctionSupported(FunctionType type)
    {
        // These two functions depend only on whether the app is installed, not on the model
        // config.
        if (type is FunctionType.ElteriaApp or FunctionType.BratelixAISearch)
        {
            return _elteriaInstallationState != ElteriaInstallationState.NotInstalled;
        }

        // Noise reduction is decided by the model table. Every other type is supported if the
        // config lists it, and PortraitCenter is also supported whenever the service reports
        // support.
        return type == FunctionType.NoiseReduction
            ? IsNoiseReductionSupportedForCurrentModel
            : _controlCenterFunctionConfig.Supports(type)
              || (type == FunctionType.PortraitCenter && _portraitCenterService.IsSupported);
    }

    private static bool IsNoiseReductionSupportedForCurrentModel =>
        DeviceModelConfig.IsNoiseReductionSupported(PerformanceModeModelProvider.CurrentModel);

    private async Task LoadPortraitCenterStateAsync()
    {
        if (!IsFunctionSupported(FunctionType.PortraitCenter))
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the button updates below
            // run where the awaiting code started.
            var state = await _portraitCenterService.GetStateAsync().ConfigureAwait(true);
            // The button is disabled unless support is explicitly true and an enabled value was
            // reported. A null for either counts as unavailable.
            if (state.IsSupported != true || state.IsEnabled is not { } enabled)
            {
                SetFunctionButtonEnable(FunctionType.PortraitCenter, false);
                return;
            }

            SetFunctionButtonEnable(FunctionType.PortraitCenter, true);
            ApplyPortraitCenterState(enabled);
        }
        catch (Exception ex)
        {
            // On failure only the masked message is logged, and the button keeps whatever state it
            // already had.
            _log.Warn("PortraitCenter initial state failed: " + AppLog.MaskMessage(ex.Message));
        }
    }

    private void OnPortraitCenterStateChanged(bool enabled)
    {
        if (_disposed)
        {
            return;
        }

        // Events raised off the UI thread are re-posted to the dispatcher. The re-posted call
        // checks `_disposed` again. With no Application the update runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => OnPortraitCenterStateChanged(enabled)));
            return;
        }

        SetFunctionButtonEnable(FunctionType.PortraitCenter, true);
        ApplyPortraitCenterState(enabled);
    }

    private void ApplyPortraitCenterState(bool enabled)
    {
        if (enabled)
        {
            SetFunctionButtonOpened(FunctionType.PortraitCenter);
        }
        else
        {
            SetFunctionButtonClosed(FunctionType.PortraitCenter);
        }
    }

    private void RestorePortraitCenterState(bool opened)
    {
        ApplyPortraitCenterState(opened);
    }

    private static FunctionGroupModel GetAvailableGroup(
        FunctionType type,
        FunctionGroupModel deviceGroup,
        FunctionGroupModel appGroup,
        FunctionGroupModel systemGroup)
    {
        // Any type not listed in the first two arms, such as Calc, TaskManager or PcCleaner, falls
        // into the system group.
        return type switch
        {
            // 设备互联
            FunctionType.Miracast or FunctionType.LanviRa or FunctionType.SmartShareDesktop or
                FunctionType.HotSpotShare or FunctionType.KeyboardMouseShare or FunctionType.Clipboard => deviceGroup,

            // 应用工具
            FunctionType.ElteriaApp or FunctionType.PortraitCenter or FunctionType.NoiseReduction or
                FunctionType.SubtitleTranscription or FunctionType.BratelixAISearch or FunctionType.EyeProtection or
                FunctionType.ScreenTouch => appGroup,

            // 系统工具
            _ => systemGroup
        };
    }

    private void RefreshCanRemoveButtons()
    {
        // Removal is allowed only above eight buttons, so editing cannot go below the minimum that
        // EnsureMinimumAddedButtons pads to.
        CanRemoveButtons = SingleFunctionModels.Count > 8;
    }

    private List<FunctionType> SnapshotAddedTypes()
    {
        return SingleFunctionModels.Select(x => x.FuncType).ToList();
    }

    private void OnFunctionCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshCanRemoveButtons();
        // A Move only reorders buttons and leaves membership unchanged, so the available list is
        // rebuilt only on add, remove, replace or reset.
        if (e.Action != NotifyCollectionChangedAction.Move)
        {
            RefreshAvailableButtons();
        }
    }

    private void OnAvailableFunctionCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        NotifyAvailableButtonsChanged();
    }

    [RelayCommand]
    private void EnterEdit()
    {
        if (IsEditing)
        {
            return;
        }

        // The snapshot is the layout CancelEdit restores. A second EnterEdit while editing returns
        // early and does not overwrite it.
        _editSnapshot = SnapshotAddedTypes();
        IsEditing = true;
        RefreshAvailableButtons();
        RefreshCanRemoveButtons();
    }

    [RelayCommand]
    private async Task CompleteEditAsync()
    {
        if (!IsEditing)
        {
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The edited layout is padded and validated. It is re-applied only when the count changed,
        // so an unchanged list keeps its current instances and order.
        var types = EnsureMinimumAddedButtons(SnapshotAddedTypes());
        if (types.Count != SingleFunctionModels.Count)
        {
            ApplyAddedButtonTypes(types);
        }

        var config = new ButtonLayoutConfig
        {
            Version = 2,
            AddedButtons = types.Select(x => x.ToString()).ToList()
        };

        // Edit mode ends before the save is awaited, so the UI does not wait on disk. If the save
        // fails, the error is only logged and the on-screen layout stays as edited.
        _editSnapshot = [];
        IsEditing = false;
        _log.Info($"CompleteEdit: UI exited edit mode, buttons={config.AddedButtons.Count}, elapsed={sw.ElapsedMilliseconds}ms");

        var saveSw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await _buttonLayoutStore.SaveAsync(config).ConfigureAwait(true);
            _log.Info($"CompleteEdit: layout saved, elapsed={saveSw.ElapsedMilliseconds}ms, total={sw.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"Save button layout failed, elapsed={saveSw.ElapsedMilliseconds}ms, total={sw.ElapsedMilliseconds}ms");
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        if (!IsEditing)
        {
            return;
        }

        // An empty snapshot falls back to the defaults. Buttons removed during the edit come back
        // as their saved instances through `_removedButtonStates`.
        ApplyAddedButtonTypes(_editSnapshot.Count > 0 ? _editSnapshot : _defaultAddedTypes);
        RefreshAvailableButtons();
        _editSnapshot = [];
        IsEditing = false;
    }

    [RelayCommand]
    private void AddButton(FunctionSingleCommandModel model)
    {
        if (!IsEditing || model is null)
        {
            return;
        }

        // Types are compared rather than instances, because the argument comes from the available
        // list and is never the same object as an added button.
        if (SingleFunctionModels.Any(x => x.FuncType == model.FuncType))
        {
            return;
        }

        FunctionSingleCommandModel newModel;
        if (_removedButtonStates.Remove(model.FuncType, out var removedModel))
        {
            newModel = removedModel;
        }
        else
        {
            newModel = CreateButtonModel(model.FuncType);
        }

        SingleFunctionModels.Add(newModel);
        _functionLookup[newModel.FuncType] = newModel;
    }

    [RelayCommand]
    private void RemoveButton(FunctionSingleCommandModel model)
    {
        if (!IsEditing || model is null)
        {
            return;
        }

        if (!CanRemoveButtons)
        {
            return;
        }

        // The added instance is found by type so the stateful model, not the caller's copy, is
        // stored for reuse and removed from the collection.
        var existing = SingleFunctionModels.FirstOrDefault(x => x.FuncType == model.FuncType);
        if (existing is null)
        {
            return;
        }

        _removedButtonStates[existing.FuncType] = existing;
        SingleFunctionModels.Remove(existing);
    }

    public void MoveButton(
        FunctionSingleCommandModel source,
        FunctionSingleCommandModel target)
    {
        if (!IsEditing || source is null || target is null)
        {
            return;
        }

        if (source.FuncType == target.FuncType)
        {
            return;
        }

        // IndexOf matches instances, so source and target must be the actual objects in
        // `SingleFunctionModels`.
        var sourceIndex = SingleFunctionModels.IndexOf(source);
        var targetIndex = SingleFunctionModels.IndexOf(target);

        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }

        // ObservableCollection.Move removes the item and inserts it at the target index. For
        // example, in [A,B,C,D], moving A (0) onto C (2) gives [B,C,A,D].
        SingleFunctionModels.Move(sourceIndex, targetIndex);
    }


    private void RequestHideControlCenter(FunctionType type)
    {
        _log.Debug($"Requesting control center hide before entry action: type={type}");
        // The event is raised only when it has subscribers. The control center is asked to hide
        // before the entry action runs.
        HideControlCenterRequested?.Invoke();
    }

    private void OpenWindowsProcess(FunctionType type, string exeName)
    {
        RequestHideControlCenter(type);
        try
        {
            // With shell execution the name is resolved by the shell, so a bare executable name
            // can be started without a full path. Start failures are logged and not rethrown.
            Process.Start(new ProcessStartInfo(exeName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to start " + exeName);
        }
    }

    private static System.Windows.Media.ImageSource LoadSvg(string fileName, string theme = "Dark")
    {
        // The theme defaults to "Dark", and the path is built by SvgIconConverter from the file
        // name and theme.
        return SvgIconConverter.LoadFromPath(SvgIconConverter.GetIconPath(fileName, theme));
    }

    private static System.Windows.Media.ImageSource TryLoadSvg(string fileName, string theme)
    {
        var path = SvgIconConverter.GetIconPath(fileName, theme);
        // The file is checked first, so a missing themed icon returns null instead of reaching the
        // loader.
        return File.Exists(path) ? SvgIconConverter.LoadFromPath(path) : null;
    }
}
