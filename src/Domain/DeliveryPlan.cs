using System;
using Hostpanel.Sdk.Plugins.Notifications;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// What the channel does with its notifications, decided before it renders or
/// touches the network (ADR-0016).
/// </summary>
public static class DeliveryPlan
{
    /// <summary>
    /// The channel is about the customer's own subscription: notifications for
    /// any other audience are declined, so operations and diagnostics never
    /// reach a third party.
    /// </summary>
    public const string AudienceNotSupported = "audience_not_supported";

    /// <summary>
    /// The diagnostic reason for a message this channel declines, or <c>null</c>
    /// when it is sendable.
    /// </summary>
    public static string? SkipReasonOf(NotificationMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Only the Customer audience is sendable. Every other value, whatever it is, gets the
        // decline reason.
        return message.Audience == NotificationAudience.Customer ? null : AudienceNotSupported;
    }
}
