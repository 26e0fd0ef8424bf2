/*
 * Versioned tray settings object. Every flag defaults to true except WebDebugMark, which defaults
 * to false.
 */
namespace RenroRix.Settings
{
    public sealed class TraySettingsConfig
    {
        public int Version { get; set; } = 1;
        public bool WebDebugMark { get; set; }
        public bool DoubleClickActivateWindow { get; set; } = true;
        public bool ShowClipboardTrayBtn { get; set; } = true;
        public bool ShowIotWifiDisconnectTip { get; set; } = true;
        public bool ShowIotModuleError101Tip { get; set; } = true;
        public bool ShowIotModuleError102Tip { get; set; } = true;
    }
}
