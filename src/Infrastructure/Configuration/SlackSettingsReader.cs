using System;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Microsoft.Extensions.Configuration;

namespace Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Configuration;

/// <summary>
/// Reads the plugin's settings (ADR-0002), constructed directly with the
/// host's own configuration.
///
/// Exactly one way of reaching the channel is configured (ADR-0019): an
/// incoming webhook, or a bot token with the channel it posts into.
/// </summary>
public sealed class SlackSettingsReader
{
    const string PluginId = "slack";

    readonly IConfiguration _configuration;

    public SlackSettingsReader(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        _configuration = configuration;
    }

    /// <summary>
    /// Reads how the plugin posts, keeping the settings as configured: what was
    /// saved is what is used (ADR-0024).
    /// </summary>
    public SlackClientOptions ReadClient()
    {
        // Every value is trimmed, and blank or whitespace-only counts as unset.
        var webhookUrl = Integration(SlackConfigKeys.WebhookUrl);
        var botToken = Integration(SlackConfigKeys.BotToken);
        var channelId = Integration(SlackConfigKeys.ChannelId);

        // Two filled ways of reaching the channel is an ambiguous configuration,
        // refused rather than guessed between.
        if (webhookUrl is not null && botToken is not null)
            throw Invalid("Set either an incoming webhook address or a bot token, not both.");

        // A channel id set alongside a webhook is never read, because only the bot branch looks at
        // it.
        if (botToken is not null)
        {
            if (!SlackIds.IsBotToken(botToken))
                throw Invalid("The bot token is not a bot token (xoxb-...).");

            // A bot token reaches nothing without a channel to post into, and
            // the channel must be an id rather than a name.
            if (channelId is null || !SlackIds.IsChannelId(channelId))
                throw Invalid("A bot token needs a channel id such as C0123456789.");

            // The check above proves channelId non-null here.
            return SlackClientOptions.ForBot(botToken, channelId);
        }

        if (webhookUrl is not null)
        {
            // A successful parse with a null result is refused the same as a failed parse.
            if (!SlackWebhookUrls.TryParse(webhookUrl, out var webhook) || webhook is null)
                throw Invalid("The incoming webhook address is not an https://hooks.slack.com/services/... address.");

            return SlackClientOptions.ForWebhook(webhook);
        }

        throw Invalid("Set an incoming webhook address, or a bot token and a channel id.");
    }

    /// <summary>
    /// The message body template (ADR-0016). No cap here: Slack's
    /// 4000-character ceiling is enforced at the point of send.
    /// </summary>
    public NotificationOptions ReadNotifications()
        => new(Integration(SlackConfigKeys.MessageTemplate));

    static InvalidOperationException Invalid(string message)
        => new($"Slack: {message}");

    string? Integration(string key)
    {
        // Example: the key bot_token is read from "integration:slack:bot_token".
        var value = _configuration[$"integration:{PluginId}:{key}"];

        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
