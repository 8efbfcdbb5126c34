using System;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// What the delivery stage made of one sending - the channel-shaped answer the
/// adapter turns into the framework's.
/// </summary>
/// <param name="Outcome">What became of the delivery.</param>
/// <param name="RetryAfter">The earliest next attempt, when the channel asked to wait.</param>
/// <param name="Reason">A machine-friendly reason suitable for logs.</param>
public sealed record DeliveryReport(DeliveryOutcome Outcome, TimeSpan? RetryAfter = null, string? Reason = null);
