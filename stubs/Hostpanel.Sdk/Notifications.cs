// Stands in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the Slack plug-in calls.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Hostpanel.Sdk.Plugins.Notifications;

/// <summary>A plug-in that delivers the panel's notifications over its own channel.</summary>
public interface INotificationChannelPlugin
{
    Task<NotificationDeliveryResult> DeliverAsync(NotificationMessage message, CancellationToken ct);
}

/// <summary>Who a notification is meant for.</summary>
public enum NotificationAudience
{
    Customer,
    Operations,
}

/// <summary>One event to deliver: its id, its audience, and the values the message is written from.</summary>
public sealed record NotificationMessage(string EventId, NotificationAudience Audience, string Text, string Number, Uri? Link);

public enum NotificationDeliveryOutcome
{
    Delivered,
    RetryLater,
    Failed,
}

/// <summary>What the plug-in made of one delivery, as the host reads it.</summary>
public sealed record NotificationDeliveryResult(NotificationDeliveryOutcome Outcome, TimeSpan? RetryAfter, string? Reason)
{
    public static NotificationDeliveryResult Delivered() => new(NotificationDeliveryOutcome.Delivered, null, null);

    public static NotificationDeliveryResult RetryLater(TimeSpan? retryAfter, string? reason)
        => new(NotificationDeliveryOutcome.RetryLater, retryAfter, reason);

    public static NotificationDeliveryResult Failed(string reason) => new(NotificationDeliveryOutcome.Failed, null, reason);
}
