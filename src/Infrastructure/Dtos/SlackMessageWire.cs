using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Dtos;

/// <summary>
/// The message body sent to an incoming webhook or to chat.postMessage.
/// </summary>
internal sealed class SlackMessageWire
{
    /// <summary>The channel to post into. Left out for an incoming webhook.</summary>
    [JsonPropertyName("channel")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Channel { get; set; }

    /// <summary>
    /// The unfurl flags are always written, false unless set, so link and media previews are not
    /// requested.
    /// </summary>
    [JsonPropertyName("unfurl_links")]
    public bool UnfurlLinks { get; set; }

    [JsonPropertyName("unfurl_media")]
    public bool UnfurlMedia { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;
}
