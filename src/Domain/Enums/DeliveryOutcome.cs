namespace Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;

/// <summary>
/// What became of one delivery.
/// </summary>
public enum DeliveryOutcome
{
    /// <summary>Slack has the message.</summary>
    Sent,

    /// <summary>The ledger shows the event already delivered here, so nothing was posted.</summary>
    AlreadyDone,

    /// <summary>Another attempt later may succeed.</summary>
    RetryLater,

    /// <summary>No attempt will succeed.</summary>
    Failed,
}
