/*
 * Sealed request records carry single string fields, bound to the JSON keys "mode" and "theme"
 * through System.Text.Json property-name attributes.
 */
using System.Text.Json.Serialization;

namespace RenroRix.WebView;

internal sealed record SetThemeModeRequest(
    [property: JsonPropertyName("mode")] string Mode
);

internal sealed record SetThemeRequest(
    [property: JsonPropertyName("theme")] string Theme
);
