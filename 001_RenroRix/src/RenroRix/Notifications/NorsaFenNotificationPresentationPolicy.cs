/*
 * Turns a dialog type and a device name into display data for one notification: title, content,
 * icon, button texts, action mode and timeout. Resolve reads every text through the caller's
 * getResource delegate by key. VerifyPin alone gets Verify mode, a left button and a 60-second
 * timeout. Every other type gets Information mode with a single right button, and a timeout of
 * either 5 seconds or null.
 */
using System;
using SmartShare = RenroRix.Services.SmartShare;

namespace RenroRix.Notifications
{
    /// <summary>
    /// Verify pairs a left action button with a cancel button; Information offers only one
    /// acknowledging button.
    /// </summary>
    internal enum NorsaFenNotificationActionMode
    {
        Information,
        Verify
    }

    /// <summary>
    /// LeftButtonText is null whenever ActionMode is Information; TimeoutSeconds is null for the
    /// types that Resolve lists as having no timeout value.
    /// </summary>
    internal sealed record NorsaFenNotificationPresentation(
        string Title,
        string Content,
        string Icon,
        string? LeftButtonText,
        string RightButtonText,
        NorsaFenNotificationActionMode ActionMode,
        int? TimeoutSeconds);

    internal static class NorsaFenNotificationPresentationPolicy
    {
        /// <summary>
        /// A pack URI to the application's own icon, used for every presentation regardless of
        /// type.
        /// </summary>
        internal const string LegacyManagerIcon = "pack://application:,,,/Assets/AppIcon.ico";

        internal static NorsaFenNotificationPresentation Resolve(
            SmartShare.NorsaFenDialogType type,
            string deviceName,
            Func<string, string> getResource)
        {
            // deviceName is not checked; only the lookup delegate is required.
            ArgumentNullException.ThrowIfNull(getResource);

            // AuthTipPhonePin and AuthTipPcPin share one key pair, and AuthRiskTimeout and
            // AuthRiskChange share a title key with different content keys. Any unlisted type
            // yields null keys.
            var (titleKey, contentKey) = type switch
            {
                SmartShare.NorsaFenDialogType.Authing => ("NorsaFen_AuthingTitle", "NorsaFen_AuthingContent"),
                SmartShare.NorsaFenDialogType.AuthReject => ("NorsaFen_AuthRejectTitle", "NorsaFen_AuthRejectContent"),
                SmartShare.NorsaFenDialogType.AuthFail => ("NorsaFen_AuthFailTitle", "NorsaFen_AuthFailContent"),
                SmartShare.NorsaFenDialogType.AuthFailPin => ("NorsaFen_AuthFailPinTitle", "NorsaFen_AuthFailPinContent"),
                SmartShare.NorsaFenDialogType.AuthTipPhonePin or
                    SmartShare.NorsaFenDialogType.AuthTipPcPin => ("NorsaFen_AuthTipPinTitle", "NorsaFen_AuthTipPinContent"),
                SmartShare.NorsaFenDialogType.VerifyPin => ("NorsaFen_VerifyPinTitle", "NorsaFen_VerifyPinContent"),
                SmartShare.NorsaFenDialogType.AuthGuide => ("NorsaFen_AuthGuideTitle", "NorsaFen_AuthGuideContent"),
                SmartShare.NorsaFenDialogType.AuthRiskTimeout => ("NorsaFen_AuthRiskTitle", "NorsaFen_AuthRiskTimeoutContent"),
                SmartShare.NorsaFenDialogType.AuthRiskChange => ("NorsaFen_AuthRiskTitle", "NorsaFen_AuthRiskChangeContent"),
                SmartShare.NorsaFenDialogType.VerifyFailed => ("NorsaFen_VerifyFailedTitle", "NorsaFen_VerifyFailedContent"),
                SmartShare.NorsaFenDialogType.AuthAISearch => ("NorsaFen_AuthAISearchTitle", "NorsaFen_AuthAISearchContent"),
                _ => ((string?)null, (string?)null)
            };

            var actionMode = type == SmartShare.NorsaFenDialogType.VerifyPin
                ? NorsaFenNotificationActionMode.Verify
                : NorsaFenNotificationActionMode.Information;
            // VerifyPin maps to 60 and the five listed types map to null. Everything else,
            // including types with no text keys, falls to 5; for example, AuthReject resolves to 5
            // seconds.
            var timeout = type switch
            {
                SmartShare.NorsaFenDialogType.VerifyPin => (int?)60,
                SmartShare.NorsaFenDialogType.Authing or
                    SmartShare.NorsaFenDialogType.AuthRiskTimeout or
                    SmartShare.NorsaFenDialogType.AuthRiskChange or
                    SmartShare.NorsaFenDialogType.VerifyFailed or
                    SmartShare.NorsaFenDialogType.AuthAISearch => null,
                _ => (int?)5
            };

            // Each content resource is used as a composite format string with deviceName as
            // argument {0}. A type with null keys ends with an empty title and empty content,
            // because formatting an empty string gives an empty string.
            return new NorsaFenNotificationPresentation(
                Title: titleKey is null ? string.Empty : getResource(titleKey),
                Content: string.Format(contentKey is null ? string.Empty : getResource(contentKey), deviceName),
                Icon: LegacyManagerIcon,
                LeftButtonText: actionMode == NorsaFenNotificationActionMode.Verify ? getResource("NorsaFen_GoVerify") : null,
                RightButtonText: actionMode == NorsaFenNotificationActionMode.Verify
                    ? getResource("NorsaFen_Cancel")
                    : getResource("NorsaFen_GotIt"),
                ActionMode: actionMode,
                TimeoutSeconds: timeout);
        }
    }
}
