namespace Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;

/// <summary>
/// What a failed Slack delivery means, which alone decides whether another attempt helps (§15.10).
/// </summary>
public enum SlackFailureKind
{
    /// <summary>Slack refused the request and was specific about why: a rejected token,
    /// deactivated or restricted destination, a removed bot, a missing scope, or a body
    /// Slack cannot parse as a message.</summary>
    Refused,

    /// <summary>Slack answered HTTP 429. Retry no sooner than it directs.</summary>
    RateLimited,

    /// <summary>Slack could not service the request. Retryable.</summary>
    Unavailable,

    /// <summary>Slack reported a fault while handling the request. The delivery may or may not
    /// have reached the channel, so retrying can duplicate it (§15.3).</summary>
    Uncertain,

    /// <summary>Slack answered 200 with a body that is not its documented shape, so the delivery
    /// cannot be counted on. Not retried.</summary>
    UnreadableAnswer,
}
