using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Dtos;

/// <summary>
/// The Web API's answer shape: <c>{ok, error, ts}</c>.
/// </summary>
internal sealed class SlackWebApiAnswerWire
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Null whenever the answer has no ts. Only the bot post path reads it.
    /// </summary>
    [JsonPropertyName("ts")]
    public string? Ts { get; set; }
}
