using System;
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Owns the optimistic-update window for the microphone mode.
///
/// A user toggle is applied immediately and the window stays open until the
/// matching report, the response, or the failsafe window settles it.
/// </summary>
internal sealed class PendingMicSetArbiter
{
    /// <summary>Failsafe window after which a pending set is dropped.</summary>
    internal static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Grace window after the target arrives. A matching report is held
    /// (bounded), not trusted immediately, so a stale report of the old mode
    /// cannot flip the toggle back.
    /// </summary>
    internal static readonly TimeSpan AbsorbWindow = TimeSpan.FromMilliseconds(500);

    private readonly Func<DateTime> _utcNow;
    private readonly object _lock = new();
    private long _latestSeq;
    private int? _pendingRpcMode;
    private DateTime _deadlineUtc;
    private bool _absorbArmed;

    /// <summary>Test hook: inject a clock. Default is real UTC.</summary>
    internal PendingMicSetArbiter(Func<DateTime>? utcNow = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Starts (or restarts) the window for a new target. Returns the sequence
    /// number the caller must present back to <see cref="TryClear"/> so an older
    /// request cannot clear a newer one on completion.
    /// </summary>
    internal long Begin(int rpcMode)
    {
        lock (_lock)
        {
            // Every Begin bumps the sequence, so any number handed out earlier stops being owned
            // and can no longer clear.
            _latestSeq++;
            _pendingRpcMode = rpcMode;
            // A restarted window waits for a fresh match before the shorter absorb deadline
            // applies.
            _absorbArmed = false;
            // A set begun at time t settles by t + 3 s unless a matching report arms the absorb
            // window first.
            _deadlineUtc = _utcNow() + SettleWindow;
            return _latestSeq;
        }
    }

    /// <summary>True when <paramref name="seq"/> is still the newest in-flight set.</summary>
    internal bool Owns(long seq)
    {
        lock (_lock)
        {
            return _latestSeq == seq;
        }
    }

    /// <summary>
    /// All-or-nothing clear. A request clears the pending state only when it is
    /// still the newest one, so an older response cannot drop a newer optimistic
    /// update.
    /// </summary>
    internal void TryClear(long seq)
    {
        lock (_lock)
        {
            if (_latestSeq != seq)
            {
                return;
            }

            // The sequence counter is left alone so later Begin calls keep issuing higher numbers.
            _pendingRpcMode = null;
            _absorbArmed = false;
        }
    }

    /// <summary>
    /// Decides whether a mic report should be ignored because it conflicts
    /// with a mode the user changed that is still in flight.
    /// </summary>
    internal bool ShouldSuppressMicReport(int? reportedRpcMode)
    {
        lock (_lock)
        {
            if (_pendingRpcMode is not int pending)
            {
                return false;
            }

            var now = _utcNow();
            // Expiry is only noticed here; past the deadline the pending target is dropped and the
            // report passes through.
            if (now > _deadlineUtc)
            {
                _pendingRpcMode = null;
                _absorbArmed = false;
                return false;
            }

            var reportMatchesTarget =
                reportedRpcMode is int actual &&
                NoiseSuppressionPresentationPolicy.MicReportMatchesPendingTarget(pending, actual);

            if (reportMatchesTarget)
            {
                // Hold the matching report briefly instead of clearing on the
                // first match, so a following stale report cannot bounce the
                // toggle straight back (bounded).
                if (!_absorbArmed)
                {
                    _absorbArmed = true;
                    _deadlineUtc = now + AbsorbWindow;
                }

                return false;
            }

            // A missing or non-matching report while the window is open is left to the
            // presentation policy.
            return NoiseSuppressionPresentationPolicy.ShouldSuppressPendingMicReport(true, false);
        }
    }
}
