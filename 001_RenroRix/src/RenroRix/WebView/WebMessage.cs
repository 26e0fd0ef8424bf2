/*
 * Defines the shapes of the JSON messages exchanged with the web page. The JsonPropertyName
 * attributes fix the wire names, so the C# property names can differ from them, for example
 * CUserId maps to "cuser_id".
 */
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace RenroRix.WebView;

public class JsRequest
{
    [JsonPropertyName("method")]
    public string Method { get; set; } = "";

    [JsonPropertyName("params")]
    public object? Params { get; set; }
}

public class JsMessage
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// null! only silences nullable warnings; the value stays null until deserialization or an
    /// assignment sets it.
    /// </summary>
    [JsonPropertyName("request")]
    public JsRequest Request { get; set; } = null!;

    /// <summary>
    /// The type is nullable, so a missing "persistent" field can be told apart from an explicit
    /// false.
    /// </summary>
    [JsonPropertyName("persistent")]
    public bool? Persistent { get; set; }
}

public class JsQuery
{
    [JsonPropertyName("mode")]
    public QueryMode Mode { get; set; }

    [JsonPropertyName("data")]
    public JsMessage Data { get; set; } = null!;
}

public struct JsCookieResponse
{
    [JsonPropertyName("cuser_id")]
    public string CUserId { get; set; }

    [JsonPropertyName("service_token")]
    public string ServiceToken { get; set; }
}

public struct JsResponse
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    /// <summary>
    /// Response is typed as object, so its JSON shape depends on the runtime type of the value
    /// stored in it.
    /// </summary>
    [JsonPropertyName("response")]
    public object? Response { get; set; }
}

public struct JsResponseContext
{
    [JsonPropertyName("code")]
    public long Code { get; set; }

    [JsonPropertyName("data")]
    public JsonObject Data { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }
}
