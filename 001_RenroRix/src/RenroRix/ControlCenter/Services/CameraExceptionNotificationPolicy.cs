using RenroRix;
using System.Collections.Generic;
using System.Linq;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Describes how one post-connection driver exception should be surfaced to the user.
/// </summary>
internal sealed record CameraExceptionNotificationPresentation(
    string? IconFileName,
    CameraExceptionNotificationButton Button,
    bool OpensDeviceManager,
    int? TimeoutSeconds);

/// <summary>
/// Applies product-specific presentation rules for driver exception 3 and 21 notifications.
/// </summary>
internal static class CameraExceptionNotificationPolicy
{
    /// <summary>
    /// Uses the phone icon for no-stream exceptions while preserving the shared WebView icon
    /// resource convention used by system toasts.
    /// </summary>
    internal const string PhoneIconFileName = "clipboard_phone_gray.svg";

    /// <summary>
    /// Resolves the presentation for one T3 primary-channel exception.
    /// </summary>
    /// <param name="exceptionId">The driver exception identifier.</param>
    /// <returns>The notification presentation to use.</returns>
    internal static CameraExceptionNotificationPresentation Resolve(int exceptionId)
    {
        // Every id gets the phone icon and no timeout. Only 21 gets GotIt, and every other id, 3
        // included, gets Confirm. Only 3 opens Device Manager.
        return new CameraExceptionNotificationPresentation(
            PhoneIconFileName,
            exceptionId == 21
                ? CameraExceptionNotificationButton.GotIt
                : CameraExceptionNotificationButton.Confirm,
            exceptionId == 3,
            TimeoutSeconds: null);
    }
}
/// <summary>
/// Removes duplicate exception toasts within a bounded rolling time window.
/// </summary>
internal sealed class CameraExceptionToastDeduplicator
{
    private readonly TimeSpan _deduplicationWindow;
    private readonly Dictionary<CameraExceptionToastKey, DateTime> _lastShownAtUtc = new();

    /// <summary>
    /// Initializes a deduplicator with a positive suppression window.
    /// </summary>
    /// <param name="deduplicationWindow">The maximum interval between duplicate toasts.</param>
    public CameraExceptionToastDeduplicator(TimeSpan deduplicationWindow)
    {
        // A zero or negative window is rejected, since no difference could fall below it.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(deduplicationWindow, TimeSpan.Zero);
        _deduplicationWindow = deduplicationWindow;
    }

    /// <summary>
    /// Determines whether the occurrence must be suppressed as a duplicate.
    /// </summary>
    /// <param name="exceptionId">The driver exception identifier.</param>
    /// <param name="deviceName">The enumerated camera device name.</param>
    /// <param name="occurredAtUtc">The UTC occurrence time.</param>
    /// <returns><see langword="true"/> when an equivalent toast is still inside the window.</returns>
    public bool ShouldSuppress(int exceptionId, string? deviceName, DateTime occurredAtUtc)
    {
        // Null, empty and whitespace-only names share one key, and " cam " matches "cam". Matching
        // is otherwise ordinal and case-sensitive.
        var key = new CameraExceptionToastKey(exceptionId, deviceName?.Trim() ?? string.Empty);
        // An occurrence earlier than the stored time is never suppressed; it replaces the stored
        // time instead.
        if (_lastShownAtUtc.TryGetValue(key, out var previousToastAtUtc)
            && occurredAtUtc >= previousToastAtUtc
            && occurredAtUtc - previousToastAtUtc < _deduplicationWindow)
        {
            // Suppressed occurrences keep the stored time, so the window runs from the last shown
            // toast. With a 5 s window and repeats every 3 s, toasts show at 0 s and 6 s.
            return true;
        }

        _lastShownAtUtc[key] = occurredAtUtc;
        // Pruning runs only when a toast is shown and always keeps the current key.
        RemoveExpiredEntries(occurredAtUtc, key);
        return false;
    }

    private void RemoveExpiredEntries(DateTime occurredAtUtc, CameraExceptionToastKey currentKey)
    {
        // Entries stamped later than this occurrence are dropped too, along with those whose
        // window has elapsed.
        var expiredKeys = _lastShownAtUtc
            .Where(pair => pair.Key != currentKey
                           && (occurredAtUtc < pair.Value
                               || occurredAtUtc - pair.Value >= _deduplicationWindow))
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var expiredKey in expiredKeys)
        {
            _lastShownAtUtc.Remove(expiredKey);
        }
    }

    private readonly record struct CameraExceptionToastKey(int ExceptionId, string DeviceName);
}
