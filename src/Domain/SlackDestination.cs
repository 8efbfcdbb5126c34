using System;
using System.Security.Cryptography;
using System.Text;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// Where one event is going, fixed as either a webhook <i>or</i> a channel but never both.
/// </summary>
public sealed class SlackDestination
{
    /// <summary>
    /// Private so that only Webhook and Channel build one, each fixing exactly one mode.
    /// </summary>
    private SlackDestination(SlackPostingMode mode, string identity)
    {
        Mode = mode;
        Identity = identity;
    }

    /// <summary>Which Slack method reaches this destination.</summary>
    public SlackPostingMode Mode { get; }

    /// <summary>
    /// The destination's identity, never its content.
    /// </summary>
    /// <remarks>
    /// For a webhook this is a digest of the URL rather than the URL, because the webhook's last
    /// path segment is the credential that authorises posting to that channel with no bot token at
    /// all. A channel identifier is neither content nor a credential.
    /// </remarks>
    public string Identity { get; }

    public static SlackDestination Webhook(Uri webhookUrl)
    {
        ArgumentNullException.ThrowIfNull(webhookUrl);

        // The hash is over Uri's normalised AbsoluteUri, in lowercase hex, so the identity is a
        // stable 64-character string.
        var digest = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(webhookUrl.AbsoluteUri))).ToLowerInvariant();

        return new SlackDestination(SlackPostingMode.IncomingWebhook, "webhook:" + digest);
    }

    public static SlackDestination Channel(string channelId)
    {
        ArgumentException.ThrowIfNullOrEmpty(channelId);
        // The "webhook:" and "channel:" prefixes keep the two kinds of identity from ever being
        // equal.
        return new SlackDestination(SlackPostingMode.BotToken, "channel:" + channelId);
    }
}
