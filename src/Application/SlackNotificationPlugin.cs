using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Slack.Infrastructure;
using Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Slack.Application;

/// <summary>
/// Posts Hostpanel events into a Slack channel. §15.
/// </summary>
public sealed class SlackNotificationPlugin : IPluginEndpoints, IPluginStatus, INotificationChannelPlugin
{
    public const string PluginId = "slack";
    public const string TestRoute = "/test";

    private readonly SlackSettingsReader _settings;

    /// <summary>
    /// The plugin's state scope — hostpanel.md §14.17.
    /// </summary>
    private readonly IPluginStore _store;

    private readonly ILogger<SlackNotificationPlugin> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    /// <summary>
    /// Uses the named <c>slack</c> HTTP client and the system clock.
    /// </summary>
    public SlackNotificationPlugin(
        IConfiguration configuration, ILogger<SlackNotificationPlugin> logger,
        IHttpClientFactory httpClientFactory, IPluginStore store)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId),
            TimeProvider.System, store)
    {
    }

    /// <summary>
    /// <paramref name="store"/> is the scope the delivery writes to.
    /// </summary>
    internal SlackNotificationPlugin(IConfiguration configuration, ILogger<SlackNotificationPlugin> logger,
        HttpClient httpClient, TimeProvider time, IPluginStore store)
    {
        // Every dependency is required, so a missing one fails at construction rather than at the
        // first delivery.
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(store);

        // Settings are read through this reader on every delivery, test and status call, not once
        // here.
        _settings = new SlackSettingsReader(configuration);
        _logger = logger;
        _http = httpClient;
        _time = time;
        _store = store;
    }

    /// <summary>
    /// Delivers an event to the configured destination (§15.2).
    /// </summary>
    /// <remarks>
    /// When no destination can be read from configuration, nothing is posted and the delivery is
    /// asked to be retried later.
    /// </remarks>
    public async Task<NotificationDeliveryResult> DeliverAsync(NotificationMessage message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);

        SlackNotifier notifier;

        // Only InvalidOperationException is caught, the failure CreateNotifier documents for
        // unreadable settings. The delivery below is outside this try.
        try
        {
            notifier = CreateNotifier(out _);
        }
        catch (InvalidOperationException exception)
        {
            _logger.LogWarning("Slack posted nothing for event {EventId}: {Reason}", message.EventId, exception.Message);
            // RetryLater rather than a final failure, so the event waits for configuration. The
            // log carries the event id and reason, not the message.
            return NotificationDeliveryResult.RetryLater(null, FailureReasons.NotConfigured);
        }

        return await notifier.DeliverAsync(message, _store, ct);
    }

    /// <summary>
    /// Handles the administrator's test-message route; every other route answers not found (§17.3).
    /// </summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Only an admin POST to /test is handled. Any other area, method or route, GET /test
        // included, gets 404.
        if (call is { Area: PluginArea.Admin, Method: PluginRouteMethod.Post, Route: TestRoute })
        {
            SlackNotifier notifier;
            SlackPostingMode mode;

            try
            {
                // If CreateNotifier throws, mode stays unassigned, but that path returns before
                // mode is read.
                notifier = CreateNotifier(out mode);
            }
            catch (InvalidOperationException exception)
            {
                // 409: the request is well formed, but the plugin is not configured yet.
                return PluginReply.Problem(409, FailureReasons.NotConfigured, exception.Message);
            }

            var endpoint = new SlackTestMessageEndpoint(notifier, mode);
            return await endpoint.HandleAsync(ct);
        }

        return PluginReply.Problem(404, "route_not_found");
    }

    /// <summary>
    /// Checks the bot token with Slack; a webhook-only configuration is reported healthy because
    /// Slack checks a webhook only when a message is posted (§17.20, §19).
    /// </summary>
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        SlackApiClient client;

        try
        {
            // Only client settings are read, so notification settings play no part in the status.
            client = CreateClient(_settings.ReadClient());
        }
        catch (InvalidOperationException exception)
        {
            return new PluginStatusReport(PluginHealth.Degraded, exception.Message);
        }

        try
        {
            // True means Slack accepted the bot token. False gets the webhook message and is still
            // reported healthy.
            return await client.CheckCredentialsAsync(ct)
                ? new PluginStatusReport(PluginHealth.Healthy, "Slack accepted the bot token.")
                : new PluginStatusReport(PluginHealth.Healthy,
                    "The incoming webhook address is well formed. Slack checks it only when a message is posted: send a test message.");
        }
        catch (SlackApiException exception) when (SlackErrorCodes.IsAuthError(exception.ErrorCode))
        {
            // This filtered catch must stay above the general one, or auth failures would fall to
            // it. They get a fixed text instead of the exception's.
            return new PluginStatusReport(PluginHealth.Degraded, "Slack refused the bot token.");
        }
        catch (SlackApiException exception)
        {
            return new PluginStatusReport(PluginHealth.Degraded, exception.Message);
        }
    }

    /// <summary>
    /// One place owns the options→client wiring.
    /// </summary>
    private SlackApiClient CreateClient(SlackClientOptions options)
    {
        return new SlackApiClient(_http, new PluginHttp(_time), options, _time);
    }

    /// <summary>
    /// Builds a notifier from the current settings; throws <see cref="InvalidOperationException"/>
    /// when they cannot be read.
    /// </summary>
    private SlackNotifier CreateNotifier(out SlackPostingMode mode)
    {
        var options = _settings.ReadClient();
        // Assigned before the notifier is built, so the test endpoint gets the same mode the
        // client was built with.
        mode = options.Mode;

        return new SlackNotifier(CreateClient(options), _settings.ReadNotifications(),
            options.Secrets, _time, _logger);
    }
}
