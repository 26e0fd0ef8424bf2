/*
 * Holds at most one pending network-collaboration connect request and decides when it may be
 * dispatched. Store replaces the request and re-arms dispatch, but nothing is dispatched until
 * MarkInitialStateRestored has been called. DecideDispatch hands a request out at most once, and
 * only after the caller reports its device as known. Clear removes the request when the given
 * device and request ID match, and Reset also drops the restored flag. One lock guards all state,
 * while the device callback runs outside it.
 */
namespace RenroRix.Services.SmartShare;

/// <summary>
/// 协调 Pad 页 MSG 唤起服务前缓存的 Networking 指令：
/// 已认识设备可立即派发，未知设备继续保留 uniqueId 合并状态直到发现结束。
/// </summary>
internal readonly record struct PendingNetCollabConnectDispatchDecision(
    PendingNetCollabConnectRequest Request,
    bool ShouldDispatch,
    bool WaitingForDevice);

internal sealed class PendingNetCollabConnectCoordinator
{
    private readonly object _sync = new();
    private PendingNetCollabConnectRequest? _request;
    /// <summary>
    /// Set once the current request has been handed out; cleared when a new request is stored or
    /// the request is cleared.
    /// </summary>
    private bool _dispatched;
    private bool _initialStateRestored;

    internal bool Store(PendingNetCollabConnectRequest request)
    {
        lock (_sync)
        {
            // Launch URI 的权限重试可能重新注册同一 requestId。磁盘 replay
            // 在用户可见 MAIN_IN 成功前不会执行，因此这里可以安全忽略重复项。
            if (request.RequestId > 0 && _request == request)
            {
                return false;
            }

            _request = request;
            _dispatched = false;
            return true;
        }
    }

    internal void MarkInitialStateRestored()
    {
        lock (_sync)
        {
            _initialStateRestored = true;
        }
    }

    internal PendingNetCollabConnectDispatchDecision DecideDispatch(
        Func<string, bool> isDeviceKnown)
    {
        ArgumentNullException.ThrowIfNull(isDeviceKnown);

        PendingNetCollabConnectRequest request;
        lock (_sync)
        {
            // Returns default, with both flags false, before restore, after dispatch, or when
            // there is no request.
            if (!_initialStateRestored || _dispatched || _request is null)
            {
                return default;
            }

            request = _request;
        }

        // The device lookup runs outside the lock, so the callback never runs while _sync is held,
        // and the state may change in the meantime.
        if (!isDeviceKnown(request.DeviceId))
        {
            return new PendingNetCollabConnectDispatchDecision(
                request,
                ShouldDispatch: false,
                WaitingForDevice: true);
        }

        lock (_sync)
        {
            // Rechecks after the unlocked lookup: if another call already dispatched or the
            // request was replaced, this call does nothing.
            if (_dispatched || _request != request)
            {
                return default;
            }

            _dispatched = true;
            return new PendingNetCollabConnectDispatchDecision(
                request,
                ShouldDispatch: true,
                WaitingForDevice: false);
        }
    }

    internal long? GetRequestId(string deviceId)
    {
        PendingNetCollabConnectRequest? request;
        lock (_sync)
        {
            request = _request;
        }

        // Gives the request ID only when it is positive and the device ID matches exactly;
        // otherwise it returns null.
        return request is { RequestId: > 0 }
               && string.Equals(request.DeviceId, deviceId, StringComparison.Ordinal)
            ? request.RequestId
            : null;
    }

    /// <summary>
    /// A null or blank deviceId and a null requestId each skip their check, so Clear() with no
    /// arguments drops any request; returns false when nothing was removed.
    /// </summary>
    internal bool Clear(
        string? deviceId = null,
        long? requestId = null)
    {
        lock (_sync)
        {
            if (_request is null)
            {
                return false;
            }

            // requestId 是平台侧的一次性协商上下文；页面/设备事件必须是它的
            // 必要条件，不能被并发的父级引用判断绕过。
            if (!string.IsNullOrWhiteSpace(deviceId)
                && !string.Equals(_request.DeviceId, deviceId, StringComparison.Ordinal))
            {
                return false;
            }

            if (requestId.HasValue
                && _request.RequestId != requestId.Value)
            {
                return false;
            }

            _request = null;
            _dispatched = false;
            return true;
        }
    }

    internal void Reset()
    {
        lock (_sync)
        {
            _request = null;
            _dispatched = false;
            // Unlike Clear, this makes any later dispatch wait for MarkInitialStateRestored again.
            _initialStateRestored = false;
        }
    }
}
