/*
 * Immutable records for a popup's identity, text, icon, buttons and optional checkbox; buttons and
 * the checkbox share one shape of text, action string and style.
 */
namespace RenroRix.Interop;

public sealed record BratelixPcHostPopupRequest(
    string PluginName,
    string Id,
    string Title,
    string Content,
    string Context,
    BratelixPcHostPopupIconType IconType,
    IReadOnlyList<BratelixPcHostPopupButton> Buttons,
    BratelixPcHostPopupCheckBox? CheckBox);

public sealed record BratelixPcHostPopupButton(
    string Text,
    string Action,
    BratelixPcHostPopupButtonStyle Style);

public sealed record BratelixPcHostPopupCheckBox(
    string Text,
    string Action,
    BratelixPcHostPopupButtonStyle Style);
