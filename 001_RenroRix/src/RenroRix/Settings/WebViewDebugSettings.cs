using System;
using System.Collections;
using System.Globalization;

namespace RenroRix.Settings
{
    /// <summary>
    /// WebView2 debugging switches, read once from the process environment:
    /// <c>XPM2_WEBVIEW_CDP_PORT</c> (opens the DevTools protocol on 127.0.0.1 at that port),
    /// <c>XPM2_WEBVIEW_DEVTOOLS</c> and <c>XPM2_WEBVIEW_CONTEXT_MENU</c> (<c>1</c>/<c>true</c> to enable).
    /// </summary>
    internal sealed class WebViewDebugSettings
    {
        internal const string CdpPortVariable = "XPM2_WEBVIEW_CDP_PORT";
        internal const string DevToolsVariable = "XPM2_WEBVIEW_DEVTOOLS";
        internal const string ContextMenuVariable = "XPM2_WEBVIEW_CONTEXT_MENU";

        private static readonly Lazy<WebViewDebugSettings> _current =
            new(() => FromEnvironment(Environment.GetEnvironmentVariables()));

        public static WebViewDebugSettings Current => _current.Value;

        public bool CdpEnabled => CdpPort is not null;

        public int? CdpPort { get; private init; }

        public bool DevToolsEnabled { get; private init; }

        public bool ContextMenuEnabled { get; private init; }

        public string? AdditionalBrowserArguments => CdpPort is { } port
            ? $"--remote-debugging-address=127.0.0.1 --remote-debugging-port={port}"
            : null;

        internal static WebViewDebugSettings FromEnvironment(IDictionary variables)
        {
            int? port = int.TryParse(variables[CdpPortVariable] as string, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                && value is > 0 and <= 65535
                    ? value
                    : null;
            return new WebViewDebugSettings
            {
                CdpPort = port,
                DevToolsEnabled = IsOn(variables[DevToolsVariable] as string),
                ContextMenuEnabled = IsOn(variables[ContextMenuVariable] as string)
            };
        }

        private static bool IsOn(string? value)
            => value is not null && (value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
    }
}
