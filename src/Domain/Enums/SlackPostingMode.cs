namespace Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;

/// <summary>
/// Which of Slack's two channels to a message the plugin posts through (ADR-0019).
/// </summary>
public enum SlackPostingMode
{
    /// <summary>An incoming webhook, whose address is its own destination.</summary>
    IncomingWebhook,

    /// <summary>chat.postMessage with a bot token, into a channel.</summary>
    BotToken,
}
