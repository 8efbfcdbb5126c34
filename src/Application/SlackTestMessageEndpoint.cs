using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Endpoints;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Slack.Application;

/// <summary>
/// The administrator's test message (§17.3): one message posted now, and an answer that says how
/// it went.
/// </summary>
internal sealed class SlackTestMessageEndpoint
{
    /// <summary>Slack, the service behind the plugin, did not take the message.</summary>
    const int UpstreamFailed = 502;

    readonly SlackNotifier _notifier;
    readonly SlackPostingMode _mode;

    public SlackTestMessageEndpoint(SlackNotifier notifier, SlackPostingMode mode)
    {
        _notifier = notifier;
        _mode = mode;
    }

    public async Task<PluginReply> HandleAsync(CancellationToken ct)
    {
        try
        {
            var sent = await _notifier.PostTestMessageAsync(ct);

            return PluginReply.Ok(_mode == SlackPostingMode.IncomingWebhook
                ? "The test message went out through the incoming webhook."
                : $"The test message is in the channel, timestamp {sent.Timestamp}.");
        }
        catch (SlackApiException exception)
        {
            return PluginReply.Problem(UpstreamFailed, FailureReasons.Of(exception), exception.Message);
        }
    }
}
