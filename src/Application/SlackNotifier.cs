using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Slack.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Slack.Application;

/// <summary>
/// Delivers one event to Slack: declines what the plan declines, keeps the ledger so an event is
/// posted once per destination, writes and cleans the text, and retries what Slack says may pass
/// (ADR-0017).
/// </summary>
internal sealed class SlackNotifier
{
    /// <summary>The text of the administrator's test message, written through the template.</summary>
    const string TestText = "Test message from Hostpanel: Slack notifications are set up.";

    readonly ISlackApi _client;
    readonly NotificationOptions _options;
    readonly IReadOnlyList<string> _secrets;
    readonly TimeProvider _time;
    readonly ILogger _logger;

    public SlackNotifier(ISlackApi client, NotificationOptions options, IReadOnlyList<string> secrets, TimeProvider time, ILogger logger)
    {
        _client = client;
        _options = options;
        _secrets = secrets;
        _time = time;
        _logger = logger;
    }

    public async Task<NotificationDeliveryResult> DeliverAsync(NotificationMessage message, IPluginStore store, CancellationToken ct)
    {
        var report = await ReportAsync(message, store, ct);

        // The event id and reason only: the text may carry what the customer wrote.
        if (report.Outcome is DeliveryOutcome.RetryLater or DeliveryOutcome.Failed)
            _logger.LogWarning("Slack did not deliver event {EventId}: {Reason}", message.EventId, report.Reason);

        return DeliveryResults.Of(report);
    }

    /// <summary>
    /// Posts the test message once, now: no ledger and no retries. A failure is thrown as
    /// <see cref="SlackApiException"/>.
    /// </summary>
    public Task<SentMessage> PostTestMessageAsync(CancellationToken ct)
        => _client.PostMessageAsync(Write(TestText, string.Empty, null), ct);

    async Task<DeliveryReport> ReportAsync(NotificationMessage message, IPluginStore store, CancellationToken ct)
    {
        if (DeliveryPlan.SkipReasonOf(message) is { } skip)
            return new DeliveryReport(DeliveryOutcome.Failed, Reason: skip);

        var destination = _client.Destination.Identity;
        var done = DeliveryKeys.Done(message.EventId, destination);
        var held = DeliveryKeys.Lock(message.EventId, destination);

        try
        {
            if (await store.GetAsync(done, ct) is not null)
                return new DeliveryReport(DeliveryOutcome.AlreadyDone);

            if (!await store.TryAddAsync(held, Now(), ct))
                return new DeliveryReport(DeliveryOutcome.RetryLater, Reason: FailureReasons.DeliveryInProgress);

            try
            {
                var report = await SendAsync(Write(message.Text, message.Number, message.Link), ct);

                if (report.Outcome == DeliveryOutcome.Sent)
                    await store.TryAddAsync(done, Now(), ct);

                return report;
            }
            finally
            {
                // Released even when the caller gave up, so the next delivery is not held off.
                await store.RemoveAsync(held, CancellationToken.None);
            }
        }
        catch (PluginStoreException)
        {
            return new DeliveryReport(DeliveryOutcome.RetryLater, Reason: FailureReasons.StoreUnavailable);
        }
    }

    /// <summary>
    /// At most <see cref="RetryDelays.MaxSendAttempts"/> attempts, waiting between them on the
    /// plugin's clock.
    /// </summary>
    async Task<DeliveryReport> SendAsync(string text, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await _client.PostMessageAsync(text, ct);
                return new DeliveryReport(DeliveryOutcome.Sent);
            }
            catch (SlackApiException exception) when (exception.IsRetryable)
            {
                var wait = attempt < RetryDelays.MaxSendAttempts ? RetryDelays.Before(attempt, exception.RetryAfter) : null;

                if (wait is null)
                    return new DeliveryReport(DeliveryOutcome.RetryLater, exception.RetryAfter, FailureReasons.Of(exception));

                await Task.Delay(wait.Value, _time, ct);
            }
            catch (SlackApiException exception)
            {
                return new DeliveryReport(DeliveryOutcome.Failed, Reason: FailureReasons.Of(exception));
            }
        }
    }

    string Write(string text, string number, Uri? link)
        => MessageSafety.Clean(MessageTemplate.Render(_options.Template, text, number, link), _secrets);

    string Now() => _time.GetUtcNow().ToString("O");
}
