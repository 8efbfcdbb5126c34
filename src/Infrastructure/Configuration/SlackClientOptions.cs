using System;
using System.Collections.Generic;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Configuration;

/// <summary>
/// Everything the client needs to reach the destination. Once read it is kept
/// as-is: the posting settings are configuration and need no restart to take
/// effect (ADR-0024), so each send re-reads them rather than caching one
/// reader's answer.
///
/// <para>Exactly one posting setting is set - the factories guarantee it. An
/// incoming webhook is its own destination; a bot token needs a channel to
/// post into (ADR-0019).</para>
/// </summary>
public sealed class SlackClientOptions
{
    /// <summary>
    /// Private, so only ForWebhook and ForBot build options, and a webhook and a bot token are
    /// never both set. Secrets keeps null entries for the unset setting; Clean skips nulls and
    /// anything under eight characters.
    /// </summary>
    SlackClientOptions(Uri? webhookUrl, string? botToken, string? channelId, SlackDestination destination)
    {
        WebhookUrl = webhookUrl;
        BotToken = botToken;
        ChannelId = channelId;
        // Destination is passed in rather than derived here, so Mode follows whatever the factory
        // chose.
        Destination = destination;
    }

    /// <summary>The incoming webhook address. Null in bot mode.</summary>
    public Uri? WebhookUrl { get; }

    /// <summary>The bot token. Null in webhook mode.</summary>
    public string? BotToken { get; }

    /// <summary>
    /// The channel a bot token posts into. Null in webhook mode, where the
    /// webhook's own address is the destination.
    /// </summary>
    public string? ChannelId { get; }

    /// <summary>
    /// Where messages go and how they are told apart in diagnostics - the
    /// destination tag, and the delivery history's destination field (ADR-0025).
    /// </summary>
    public SlackDestination Destination { get; }

    /// <summary>The mode the destination encodes (ADR-0019).</summary>
    public SlackPostingMode Mode => Destination.Mode;

    /// <summary>
    /// Every value worth masking in an error that names this plugin:
    /// the webhook's own address, its secret part, and the bot token.
    /// Either posting setting may be unset, in which case its entries are null.
    /// </summary>
    public IReadOnlyList<string> Secrets
        => [WebhookUrl?.AbsoluteUri, WebhookUrl is null ? null : SlackWebhookUrls.SecretOf(WebhookUrl), BotToken];

    /// <summary>Posting through an incoming webhook (ADR-0019).</summary>
    public static SlackClientOptions ForWebhook(Uri webhookUrl)
        => new(webhookUrl, null, null, SlackDestination.Webhook(webhookUrl));

    /// <summary>Posting through the Web API with a bot token (ADR-0019).</summary>
    public static SlackClientOptions ForBot(string botToken, string channelId)
        => new(null, botToken, channelId, SlackDestination.Channel(channelId));
}
