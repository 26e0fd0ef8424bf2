using System.ComponentModel;
using System.Text.Json.Serialization;

namespace RenroRix.Themes;

/// <summary>
/// App theme enumeration. Values match the WebView2 bridge string used by
/// <c>app.js</c> when reporting the current theme to JavaScript consumers.
/// JSON form is the enum identifier ("Light" / "Dark" / "System") so the
/// persisted <c>theme.json</c> reads naturally and a binary upgrade with
/// renumbered enumerators does not silently flip stored values.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ThemeType>))]
public enum ThemeType
{
    /// <summary>
    /// Renaming a member changes its JSON string, so theme.json files written with the old name
    /// would no longer match. Keep each Description with its member.
    /// </summary>
    [Description("app.theme.light")]
    Light,
    [Description("app.theme.dark")]
    Dark,
    [Description("app.theme.system")]
    System
}
