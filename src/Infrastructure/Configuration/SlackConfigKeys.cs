using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Configuration;

/// <summary>
/// The configuration keys this plugin reads, in one place.
/// </summary>
public static class SlackConfigKeys
{
    /// <summary>The bot token of a Slack app, for the Web API (<c>xoxb-...</c>).</summary>
    public const string BotToken = "bot_token";

    /// <summary>The channel a bot token posts into.</summary>
    public const string ChannelId = "channel_id";

    /// <summary>The incoming webhook address to post through, instead of the bot.</summary>
    public const string WebhookUrl = "webhook_url";

    /// <summary>The message body template (ADR-0016).</summary>
    public const string MessageTemplate = "message_template";

    /// <summary>Every key.</summary>
    public static IReadOnlyList<string> All { get; } = [WebhookUrl, BotToken, ChannelId, MessageTemplate];
}
