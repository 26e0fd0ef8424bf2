/*
 * Produces two JavaScript snippets that hide the page's #root element while privacy acceptance is
 * pending. Both make sure a single style element with a fixed id holds the hiding rule, then add
 * or remove a marker class on the html element. CreateBootstrapScript handles a document with no
 * root element yet by watching mutations until one appears. CreateApplyScript expects a root
 * element and re-applies the current state.
 */
namespace RenroRix.WebView;

/// <summary>
/// Keeps the native composition layer hidden until the frontend verifies that it can
/// safely render the appropriate content for the current privacy-acceptance state.
/// </summary>
internal static class PrivacyContentVisibilityGate
{
    internal const string PendingClassName = "xpm-privacy-pending";
    internal const string StyleElementId = "xpm-privacy-gate-style";
    /// <summary>
    /// The rule matches only while the html element carries the pending class, so removing the
    /// class shows #root again.
    /// </summary>
    internal const string HiddenRootStyle =
        "html." + PendingClassName + " #root{visibility:hidden!important}";

    internal static string CreateBootstrapScript(bool privacyAccepted)
    {
        // Inserted as a bare JS boolean literal: accepted gives false, which removes the class.
        string privacyPending = privacyAccepted ? "false" : "true";
        // The $$ raw string keeps single braces as literal JS, while double braces interpolate the
        // C# values.
        return $$"""
        (() => {
            const privacyPending = {{privacyPending}};
            const applyPrivacyGate = () => {
                const root = document.documentElement;
                if (!root) return false;

                let style = document.getElementById('{{StyleElementId}}');
                if (!style) {
                    style = document.createElement('style');
                    style.id = '{{StyleElementId}}';
                    style.textContent = '{{HiddenRootStyle}}';
                    (document.head || root).appendChild(style);
                }

                root.classList.toggle('{{PendingClassName}}', privacyPending);
                return true;
            };

            if (!applyPrivacyGate()) {
                const observer = new MutationObserver(() => {
                    if (applyPrivacyGate()) observer.disconnect();
                });
                observer.observe(document, { childList: true, subtree: true });
            }
        })();
        """;
    }

    internal static string CreateApplyScript(bool privacyAccepted)
    {
        string privacyPending = privacyAccepted ? "false" : "true";
        // Reusing the style element by id keeps repeated calls from adding duplicates; with no
        // documentElement, the script does nothing.
        return $$"""
        (() => {
            const root = document.documentElement;
            if (!root) return;

            let style = document.getElementById('{{StyleElementId}}');
            if (!style) {
                style = document.createElement('style');
                style.id = '{{StyleElementId}}';
                style.textContent = '{{HiddenRootStyle}}';
                (document.head || root).appendChild(style);
            }

            root.classList.toggle('{{PendingClassName}}', {{privacyPending}});
        })();
        """;
    }
}
