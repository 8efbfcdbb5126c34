using System;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;
using Hostpanel.Sdk.Plugins.Notifications;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// The one place the application's answer becomes the channel's contract value,
/// so the mapping is tested once rather than re-typed per call site.
/// </summary>
public static class DeliveryResults
{
    const string UnspecifiedFailure = "failed";

    /// <summary>
    /// One message reports one outcome - there is no per-recipient part to
    /// attribute.
    /// </summary>
    public static NotificationDeliveryResult Of(DeliveryReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // AlreadyDone counts as delivered, so a repeat of a finished event is neither retried nor
        // failed. A Failed report without a reason becomes "failed", and an unlisted outcome
        // throws.
        return report.Outcome switch
        {
            DeliveryOutcome.Sent or DeliveryOutcome.AlreadyDone => NotificationDeliveryResult.Delivered(),
            DeliveryOutcome.RetryLater => NotificationDeliveryResult.RetryLater(report.RetryAfter, report.Reason),
            DeliveryOutcome.Failed => NotificationDeliveryResult.Failed(report.Reason ?? UnspecifiedFailure),
            _ => throw new ArgumentOutOfRangeException(nameof(report), report.Outcome, "Unknown delivery outcome.")
        };
    }
}
