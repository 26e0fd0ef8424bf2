/*
 * Tracks a device's synergy state as combinable bit flags, a sub-work status per flag, and the
 * on-screen app. SetSubWorkState keeps flags and sub-statuses in step: a non-Normal status sets
 * the flag and stores one pair for it, while Normal clears the flag and drops its pair. So
 * GetSubWorkState reports Normal for any flag without a stored pair.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenroRix.ControlCenter.Models;

public partial class DeviceSynergyStage : ObservableObject
{
    /// <summary>
    /// 设备状态
    /// </summary>
    [ObservableProperty] private DeviceSynergyState _state;

    // 存储子状态的字典
    [ObservableProperty] private ObservableCollection<KeyValuePair<DeviceSynergyState, DeviceSubWorkState>> _subWorkStates
        = new();

    /// <summary>
    /// 投屏应用
    /// </summary>
    [ObservableProperty] private OnScreenApp _onScreenApp = new();

    /// <summary>
    /// 添加状态
    /// </summary>
    /// <param name="state"></param>
    public void SetState(DeviceSynergyState state)
    {
        // Bitwise OR adds the given bits and keeps the others; for example, A set on a State of B
        // gives A|B.
        State |= state;
    }

    /// <summary>
    /// 移除状态
    /// </summary>
    /// <param name="state"></param>
    public void ClearState(DeviceSynergyState state)
    {
        // Only the given bits are cleared, and the pair lookup matches the exact key, so a
        // combined value finds only a pair stored under that same combination.
        State &= ~state;
        // 清除对应的子工作状态
        var subWorkState = SubWorkStates.FirstOrDefault(item => item.Key == state);
        if (!subWorkState.Equals(default(KeyValuePair<DeviceSynergyState, DeviceSubWorkState>)))
        {
            SubWorkStates.Remove(subWorkState);
        }
    }

    /// <summary>
    /// 检查是否包含某个状态
    /// </summary>
    /// <param name="testState"></param>
    /// <returns></returns>
    public bool HasState(DeviceSynergyState testState)
    {
        // Every bit of testState must be set, not just one of them; a testState of zero always
        // matches.
        return (State & testState) == testState;
    }

    /// <summary>
    /// 获取子工作状态
    /// </summary>
    /// <param name="state"></param>
    /// <returns></returns>
    public DeviceSubWorkState GetSubWorkState(DeviceSynergyState state)
    {
        var subWorkState = SubWorkStates.FirstOrDefault(item => item.Key == state);
        return subWorkState.Equals(default(KeyValuePair<DeviceSynergyState, DeviceSubWorkState>))
            ? DeviceSubWorkState.Normal
            : subWorkState.Value;
    }

    /// <summary>
    /// 设置子工作状态
    /// </summary>
    /// <param name="state"></param>
    /// <param name="subState"></param>
    public void SetSubWorkState(DeviceSynergyState state, DeviceSubWorkState subState)
    {
        // Normal is never stored; it clears the flag and removes its pair instead.
        if (subState == DeviceSubWorkState.Normal)
        {
            // 清除状态
            ClearState(state);
            return;
        }

        SetState(state);
        // Removing the old pair first keeps one pair per key; the new pair goes at the end of the
        // list.
        var existingState = SubWorkStates.FirstOrDefault(item => item.Key == state);
        if (!existingState.Equals(default(KeyValuePair<DeviceSynergyState, DeviceSubWorkState>)))
        {
            SubWorkStates.Remove(existingState);
        }

        SubWorkStates.Add(new KeyValuePair<DeviceSynergyState, DeviceSubWorkState>(state, subState));
    }

    public void ReplaceFrom(DeviceSynergyStage source)
    {
        // Values are copied into the existing app object and collection rather than replacing
        // them, so anything bound to these instances sees the new values.
        State = source.State;
        OnScreenApp.Name = source.OnScreenApp.Name;
        OnScreenApp.Icon = source.OnScreenApp.Icon;

        SubWorkStates.Clear();
        foreach (var subWorkState in source.SubWorkStates)
            SubWorkStates.Add(subWorkState);
    }
}
