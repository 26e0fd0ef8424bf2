using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using RenroRix.ControlCenter.Localization;

namespace RenroRix.ControlCenter.Models;

/// <summary>
/// 性能模式选项 ViewModel，供 UI 绑定。
/// </summary>
public sealed partial class PerformanceModeOption : ObservableObject
{
    public PerformanceModeOption(PerformanceModeValue value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    /// <summary>
    /// 性能模式枚举值。
    /// </summary>
    public PerformanceModeValue Value { get; }

    /// <summary>
    /// 展示名称。
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// 是否已选中。
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// 用驱动上报的选中状态收敛当前 UI，避免把临时请求误当成最终状态。
    /// </summary>
    public void ApplySelected(bool isSelected)
    {
        // The generated setter raises no change for an equal value. Raise it here anyway, so that
        // bound controls re-read the state the driver reported even when it has not changed.
        if (IsSelected == isSelected)
        {
            OnPropertyChanged(nameof(IsSelected));
            return;
        }

        IsSelected = isSelected;
    }
}
