/*
 * Shows a conflict prompt for one numbered request that has an expiry, and reports the user's
 * answer through DecisionRequested. Complete lets the caller close the prompt once that request is
 * settled. A request id of 0 means no active request, so payload parsing, decision forwarding and
 * Complete all reject it. If a different request arrives while a prompt is visible, the old
 * request is answered with false before the new prompt replaces it.
 */
using System;
using System.Text.Json;
using RenroRix.Popups.Views;

namespace RenroRix.Popups.Handlers;

public sealed class MiracastLanviRaConflictHandler : IPopupHandler
{
    private MiracastLanviRaConflictWindow? _window;
    private ulong _requestId;

    public PopupType Type => PopupType.MiracastLanviRaConflict;

    public event Action<ulong, bool>? DecisionRequested;

    public void Show(JsonElement? data)
    {
        if (!TryReadRequest(data, out ulong requestId, out long expiresInMs))
        {
            AppLog.Warn("Miracast LanviRa conflict popup ignored: invalid request payload");
            return;
        }

        if (_window is { IsVisible: true })
        {
            if (_requestId == requestId)
            {
                _window.Activate();
                return;
            }

            // Captured first because Close resets _requestId to 0.
            ulong previousRequestId = _requestId;
            Close();
            if (previousRequestId != 0)
            {
                DecisionRequested?.Invoke(previousRequestId, false);
            }
        }

        _requestId = requestId;
        // The expiry in milliseconds goes to the window constructor.
        MiracastLanviRaConflictWindow window = new(expiresInMs);
        window.DecisionMade += OnDecisionMade;
        window.Closed += OnWindowClosed;
        _window = window;
        window.Show();
        window.Activate();
    }

    public void Close()
    {
        MiracastLanviRaConflictWindow? window = _window;
        _window = null;
        _requestId = 0;
        if (window is null)
        {
            return;
        }

        window.DecisionMade -= OnDecisionMade;
        window.Closed -= OnWindowClosed;
        window.Dismiss();
    }

    /// <summary>
    /// Ignores 0 and ids other than the current request, so a late completion for an earlier
    /// request cannot close a newer prompt.
    /// </summary>
    public void Complete(ulong requestId)
    {
        if (requestId == 0 || requestId != _requestId)
        {
            return;
        }

        Close();
    }

    private void OnDecisionMade(bool confirmed)
    {
        ulong requestId = _requestId;
        if (requestId != 0)
        {
            DecisionRequested?.Invoke(requestId, confirmed);
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not MiracastLanviRaConflictWindow window)
        {
            return;
        }

        window.DecisionMade -= OnDecisionMade;
        window.Closed -= OnWindowClosed;
        if (!ReferenceEquals(_window, window))
        {
            return;
        }

        _window = null;
        _requestId = 0;
    }

    /// <summary>
    /// Both properties must exist and parse, and they must give a non-zero id and a positive
    /// expiry. {"requestId":"12","expiresInMs":30000} passes, while an expiresInMs of 0 or a
    /// requestId of 0 fails.
    /// </summary>
    private static bool TryReadRequest(JsonElement? data, out ulong requestId, out long expiresInMs)
    {
        requestId = 0;
        expiresInMs = 0;
        if (data is not { ValueKind: JsonValueKind.Object } root
            || !root.TryGetProperty("requestId", out JsonElement requestIdElement)
            || !root.TryGetProperty("expiresInMs", out JsonElement expiresInMsElement)
            || !TryReadUInt64(requestIdElement, out requestId)
            || !TryReadInt64(expiresInMsElement, out expiresInMs))
        {
            return false;
        }

        return requestId != 0 && expiresInMs > 0;
    }

    /// <summary>
    /// Accepts either a JSON number or a numeric string. The number -5 fails TryGetUInt64, and the
    /// string "abc" fails parsing.
    /// </summary>
    private static bool TryReadUInt64(JsonElement value, out ulong result)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => ulong.TryParse(value.GetString(), out result),
            JsonValueKind.Number => value.TryGetUInt64(out result),
            _ => SetResult(out result, false)
        };
    }

    private static bool TryReadInt64(JsonElement value, out long result)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(value.GetString(), out result),
            JsonValueKind.Number => value.TryGetInt64(out result),
            _ => SetResult(out result, false)
        };
    }

    /// <summary>
    /// Lets a switch arm both assign the out parameter and yield the return value.
    /// </summary>
    private static bool SetResult<T>(out T result, bool value)
    {
        result = default!;
        return value;
    }
}
