using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.Slack.Tests;

/// <summary>What a delivery does with Slack's answers, and the ledger that keeps an event to one post.</summary>
public sealed class DeliveryRulesTests
{
    [Theory]
    // Slack asks for a longer wait than the plugin waits in one delivery: the host is told to wait.
    [InlineData(429, "ratelimited", 30, NotificationDeliveryOutcome.RetryLater, "rate_limited")]
    [InlineData(200, """{"ok":false,"error":"channel_not_found"}""", null, NotificationDeliveryOutcome.Failed, "slack_channel_not_found")]
    [InlineData(200, """{"ok":false,"error":"invalid_auth"}""", null, NotificationDeliveryOutcome.Failed, "slack_invalid_auth")]
    // The message may already be in the channel, so it is not posted again.
    [InlineData(200, """{"ok":false,"error":"fatal_error"}""", null, NotificationDeliveryOutcome.Failed, "outcome_unknown")]
    [InlineData(200, "{not json", null, NotificationDeliveryOutcome.Failed, "unreadable_answer")]
    [InlineData(200, """{"ok":true}""", null, NotificationDeliveryOutcome.Failed, "unreadable_answer")]
    [InlineData(400, "", null, NotificationDeliveryOutcome.Failed, "refused")]
    public async Task Answers_that_end_the_delivery_at_once(int status, string body, int? retryAfter,
        NotificationDeliveryOutcome outcome, string reason)
    {
        var harness = new Harness(Harness.Bot);
        harness.Slack.Answer((HttpStatusCode)status, body, retryAfter is { } seconds ? TimeSpan.FromSeconds(seconds) : null);

        var result = await harness.DeliverAsync(Harness.Event());

        Assert.Single(harness.Slack.Calls);
        Assert.Equal((outcome, reason), (result.Outcome, result.Reason));
        Assert.Equal(retryAfter is { } wait ? TimeSpan.FromSeconds(wait) : null, result.RetryAfter);
    }

    [Fact]
    public async Task A_webhook_answer_other_than_ok_is_not_a_delivery()
    {
        var harness = new Harness(Harness.Webhook);
        harness.Slack.Answer(HttpStatusCode.OK, "okay").Answer(HttpStatusCode.NotFound, "no_service");

        var unreadable = await harness.DeliverAsync(Harness.Event("evt-1"));
        var refused = await harness.DeliverAsync(Harness.Event("evt-2"));

        Assert.Equal((NotificationDeliveryOutcome.Failed, "unreadable_answer"), (unreadable.Outcome, unreadable.Reason));
        Assert.Equal((NotificationDeliveryOutcome.Failed, "slack_no_service"), (refused.Outcome, refused.Reason));
    }

    [Fact]
    public async Task A_short_rate_limit_is_waited_out_and_the_message_sent()
    {
        var harness = new Harness(Harness.Webhook);
        harness.Slack.Answer(HttpStatusCode.TooManyRequests, "rate_limited", TimeSpan.FromSeconds(3))
            .Answer(HttpStatusCode.OK, "ok");
        var started = harness.Time.GetUtcNow();

        var result = await harness.DeliverAsync(Harness.Event());

        Assert.Equal(NotificationDeliveryOutcome.Delivered, result.Outcome);
        Assert.Equal(2, harness.Slack.Calls.Count);
        Assert.True(harness.Time.GetUtcNow() - started >= TimeSpan.FromSeconds(3));
    }

    [Fact]
    public async Task An_outage_is_tried_three_times_then_left_to_the_host_and_the_event_stays_open()
    {
        var harness = new Harness(Harness.Webhook);
        for (var i = 0; i < RetryDelays.MaxSendAttempts; i++)
            harness.Slack.Answer(HttpStatusCode.ServiceUnavailable, "");
        harness.Slack.Answer(HttpStatusCode.OK, "ok");

        var first = await harness.DeliverAsync(Harness.Event());
        var again = await harness.DeliverAsync(Harness.Event());

        Assert.Equal((NotificationDeliveryOutcome.RetryLater, "service_unavailable"), (first.Outcome, first.Reason));
        Assert.Equal(NotificationDeliveryOutcome.Delivered, again.Outcome);
        Assert.Equal(RetryDelays.MaxSendAttempts + 1, harness.Slack.Calls.Count);
    }

    [Fact]
    public async Task A_repeated_event_is_posted_once_per_destination()
    {
        var harness = new Harness(Harness.Webhook);
        harness.Slack.Answer(HttpStatusCode.OK, "ok").Answer(HttpStatusCode.OK, "ok");

        var first = await harness.DeliverAsync(Harness.Event("evt-1"));
        var repeat = await harness.DeliverAsync(Harness.Event("evt-1"));
        var other = await harness.DeliverAsync(Harness.Event("evt-2"));

        Assert.All(new[] { first, repeat, other }, result => Assert.Equal(NotificationDeliveryOutcome.Delivered, result.Outcome));
        Assert.Equal(2, harness.Slack.Calls.Count);
    }

    [Fact]
    public async Task A_held_lock_or_an_unusable_store_defers_without_posting()
    {
        var held = new Harness(Harness.Webhook);
        var identity = SlackDestination.Webhook(new Uri(Harness.WebhookUrl)).Identity;
        await held.Store.TryAddAsync(DeliveryKeys.Lock("evt-1", identity), "elsewhere", CancellationToken.None);
        var broken = new Harness(Harness.Webhook, new BrokenStore());

        var inProgress = await held.DeliverAsync(Harness.Event("evt-1"));
        var unavailable = await broken.DeliverAsync(Harness.Event("evt-1"));

        Assert.Equal((NotificationDeliveryOutcome.RetryLater, "delivery_in_progress"), (inProgress.Outcome, inProgress.Reason));
        Assert.Equal((NotificationDeliveryOutcome.RetryLater, "store_unavailable"), (unavailable.Outcome, unavailable.Reason));
        Assert.Empty(held.Slack.Calls);
        Assert.Empty(broken.Slack.Calls);
    }

    [Fact]
    public async Task Another_audience_is_declined_before_anything_is_sent()
    {
        var harness = new Harness(Harness.Webhook);

        var result = await harness.DeliverAsync(Harness.Event(audience: NotificationAudience.Operations));

        Assert.Equal((NotificationDeliveryOutcome.Failed, "audience_not_supported"), (result.Outcome, result.Reason));
        Assert.Empty(harness.Slack.Calls);
    }

    [Fact]
    public async Task Posted_text_has_the_credentials_redacted()
    {
        var harness = new Harness(Harness.Bot);
        harness.Slack.Answer(HttpStatusCode.OK, """{"ok":true,"ts":"1700000000.000100"}""");

        await harness.DeliverAsync(Harness.Event(text: "token " + Harness.BotToken));

        Assert.Contains("token [redacted]", harness.Slack.Calls[0].Body);
        Assert.DoesNotContain(Harness.BotToken, harness.Slack.Calls[0].Body);
    }

    sealed class BrokenStore : IPluginStore
    {
        public Task<string?> GetAsync(string key, CancellationToken ct) => throw new PluginStoreException("down");

        public Task<bool> TryAddAsync(string key, string value, CancellationToken ct) => throw new PluginStoreException("down");

        public Task RemoveAsync(string key, CancellationToken ct) => throw new PluginStoreException("down");
    }
}
