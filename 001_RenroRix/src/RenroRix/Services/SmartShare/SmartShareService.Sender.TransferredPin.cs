/*
 * Declares the records that keep pinned devices per account, each device holding its ID, its name
 * and an optional type.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace RenroRix.Services.SmartShare;

/// <summary>账号相关快照只保存跨 xp2p 重建仍有含义的身份事实。</summary>
internal sealed record PinnedDeviceSnapshot(
    string DeviceId,
    string Name,
    int? DeviceType = null);

internal sealed record AccountPinnedDevicesSnapshot(
    // null 表示该快照的归属账号不能被可靠证明；不要把它降级为匿名层。
    string? AccountId,
    IReadOnlyList<PinnedDeviceSnapshot> Devices);
