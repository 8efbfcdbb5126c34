using System.Threading;
using System.Threading.Tasks;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Slack.Application.Interfaces;

/// <summary>
/// Slack as the notifier sees it: one destination, and the two calls made to it. Failures are
/// raised as <see cref="SlackApiException"/>.
/// </summary>
internal interface ISlackApi
{
    /// <summary>Where messages go; its identity keys the delivery ledger.</summary>
    SlackDestination Destination { get; }

    /// <summary>Posts the text as it is, once.</summary>
    Task<SentMessage> PostMessageAsync(string text, CancellationToken ct);

    /// <summary>
    /// True when Slack accepted the bot token; false when there is no credential call to make.
    /// </summary>
    Task<bool> CheckCredentialsAsync(CancellationToken ct);
}
