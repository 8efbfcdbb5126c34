using System;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// The machine-friendly reasons this plugin reports, in one place.
///
/// <para>They become framework delivery results and, through the dispatcher,
/// what the delivery history's error column shows. <c>no_text</c>,
/// <c>message_too_long</c> and the rest are Slack's own vocabulary, so
/// they pass through unchanged behind a prefix rather than being renamed.</para>
/// </summary>
public static class FailureReasons
{
    /// <summary>
    /// Retryable. Also the shared boundary's local "rate gate saturated" - the
    /// same answer whichever window ran out (ADR-0022).
    /// </summary>
    public const string RateLimited = "rate_limited";

    /// <summary>Retryable.</summary>
    public const string ServiceUnavailable = "service_unavailable";

    /// <summary>Whether the message went out is not known (ADR-0016).</summary>
    public const string OutcomeUnknown = "outcome_unknown";

    /// <summary>Slack answered 200 with a body that is not its documented shape.</summary>
    public const string UnreadableAnswer = "unreadable_answer";

    /// <summary>Permanent. Used when a refusal carries no error code.</summary>
    public const string Refused = "refused";

    /// <summary>An identical payload is already arriving - the shared boundary's reason (ADR-0022).</summary>
    public const string DeliveryInProgress = "delivery_in_progress";

    /// <summary>The plugin reports this itself, from the notification path (ADR-0024).</summary>
    public const string NotConfigured = "not_configured";

    /// <summary>The delivery history is unavailable, so the attempt is abandoned (ADR-0004).</summary>
    public const string StoreUnavailable = "store_unavailable";

    /// <summary>
    /// Prefix for Slack's own error codes, so they never collide with the
    /// framework's own reason vocabulary.
    /// </summary>
    const string RefusalPrefix = "slack_";

    /// <summary>The diagnostic reason for a failure this channel raised.</summary>
    public static string Of(SlackApiException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // Only Refused carries Slack's code into the reason, e.g. not_in_channel becomes
        // slack_not_in_channel. A refusal with a null code becomes "refused". The other kinds drop
        // any code.
        return failure.Kind switch
        {
            SlackFailureKind.RateLimited => RateLimited,
            SlackFailureKind.Unavailable => ServiceUnavailable,
            SlackFailureKind.Uncertain => OutcomeUnknown,
            SlackFailureKind.UnreadableAnswer => UnreadableAnswer,
            SlackFailureKind.Refused => failure.ErrorCode is { } code ? RefusalPrefix + code : Refused,
            _ => throw new ArgumentOutOfRangeException(nameof(failure), failure.Kind, "Unknown failure kind.")
        };
    }
}
