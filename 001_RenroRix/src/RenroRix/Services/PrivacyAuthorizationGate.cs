namespace RenroRix.Services;

/// <summary>
/// Who may change the privacy agreement: only the trusted web origin, an acceptance only while the consent
/// window of the current page is open, and one withdrawal at a time (which the user may still cancel).
/// </summary>
internal sealed class PrivacyAuthorizationGate
{
    private readonly object _sync = new();
    private string? _trustedOrigin;
    private bool _consentWindowOpen;
    private bool _withdrawing;
    private bool _withdrawalCancelled;

    public void SetTrustedOrigin(string? origin)
    {
        lock (_sync)
        {
            _trustedOrigin = ToOrigin(origin);
        }
    }

    public bool IsTrustedSource(string? source)
    {
        var origin = ToOrigin(source);
        lock (_sync)
        {
            return origin != null && string.Equals(origin, _trustedOrigin, StringComparison.OrdinalIgnoreCase);
        }
    }

    public void OpenInitialConsentWindow()
    {
        lock (_sync)
        {
            _consentWindowOpen = true;
        }
    }

    public void ResetNavigation()
    {
        lock (_sync)
        {
            _consentWindowOpen = false;
        }
    }

    /// <summary>A withdrawal or a repeated acceptance needs the trusted origin; a first answer also the consent window.</summary>
    public bool TryAuthorizeUpdate(string? source, bool accepted, bool currentlyAccepted)
    {
        if (!IsTrustedSource(source))
        {
            return false;
        }

        lock (_sync)
        {
            if (currentlyAccepted)
            {
                return true;
            }

            var authorized = _consentWindowOpen;
            if (authorized && accepted)
            {
                _consentWindowOpen = false;
            }

            return authorized;
        }
    }

    public bool TryBeginWithdrawal()
    {
        lock (_sync)
        {
            if (_withdrawing)
            {
                return false;
            }

            _withdrawing = true;
            _withdrawalCancelled = false;
            return true;
        }
    }

    public bool CancelWithdrawal()
    {
        lock (_sync)
        {
            if (!_withdrawing)
            {
                return false;
            }

            _withdrawalCancelled = true;
            return true;
        }
    }

    /// <summary>True when the user cancelled the withdrawal meanwhile: the agreement is to be restored.</summary>
    public bool CompleteWithdrawal()
    {
        lock (_sync)
        {
            return _withdrawing && _withdrawalCancelled;
        }
    }

    public void EndWithdrawal()
    {
        lock (_sync)
        {
            _withdrawing = false;
            _withdrawalCancelled = false;
        }
    }

    internal static string FormatSourceForLog(string? source)
    {
        return string.IsNullOrEmpty(source) ? "<none>" : ToOrigin(source) ?? "<invalid>";
    }

    private static string? ToOrigin(string? uri)
    {
        return Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && !string.IsNullOrEmpty(parsed.Host)
            ? parsed.GetLeftPart(UriPartial.Authority)
            : null;
    }
}
