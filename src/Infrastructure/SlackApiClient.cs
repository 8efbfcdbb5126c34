using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Slack.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Slack.Infrastructure;

/// <summary>
/// Slack's two documented channels to a message: an incoming webhook and
/// chat.postMessage (ADR-0019).
///
/// Failures are raised with the code in their own vocabulary; the translation
/// into outcomes and diagnostic reasons belongs to the domain (ADR-0022).
///
/// The posting settings are configuration and need no restart to take effect,
/// so each call decides between the channels from its own options
/// (ADR-0024): what was saved is what is used.
/// </summary>
internal sealed class SlackApiClient : ISlackApi
{
    const string PostOperation = "post message";
    const string AuthOperation = "auth test";
    const string WebhookOk = "ok";
    const string JsonMediaType = "application/json";

    readonly HttpClient _http;
    readonly PluginHttp _pluginHttp;
    readonly SlackClientOptions _options;
    readonly TimeProvider _time;

    public SlackApiClient(HttpClient http, PluginHttp pluginHttp, SlackClientOptions options, TimeProvider time)
    {
        _http = http;
        _pluginHttp = pluginHttp;
        _options = options;
        _time = time;
    }

    public SlackDestination Destination => _options.Destination;

    /// <summary>
    /// The mode and its setting are checked together, so a mode whose setting is null throws rather
    /// than posting through the other channel.
    /// </summary>
    public Task<SentMessage> PostMessageAsync(string text, CancellationToken ct)
        => _options.Mode switch
        {
            SlackPostingMode.IncomingWebhook when _options.WebhookUrl is not null
                => PostToWebhookAsync(_options.WebhookUrl, text, ct),
            SlackPostingMode.BotToken when _options.BotToken is not null && _options.ChannelId is not null
                => PostWithBotAsync(_options.BotToken, _options.ChannelId, text, ct),
            _ => throw new InvalidOperationException("The Slack options do not match their posting mode.")
        };

    public async Task<bool> CheckCredentialsAsync(CancellationToken ct)
    {
        // Webhook mode has no credential call to make. It reports false without touching the
        // network rather than throwing.
        if (_options.Mode != SlackPostingMode.BotToken || _options.BotToken is not { } token)
            return false;

        using var request = new HttpRequestMessage(HttpMethod.Post, SlackEndpoint.AuthTest);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // SendAsync hands the response back open, so it is disposed here. A non-200 or an ok:false
        // answer throws from ReadWebApiAnswer, so reaching the return means the token was
        // accepted.
        var (status, answer, response) = await SendAsync(request, SlackEndpoint.AuthTest, AuthOperation, ct);
        using (response)
            ReadWebApiAnswer(status, answer, response, AuthOperation);

        return true;
    }

    /// <summary>
    /// An incoming webhook takes a JSON body too: the message is
    /// <c>{"text":"..."}</c> (ADR-0019).
    /// </summary>
    async Task<SentMessage> PostToWebhookAsync(Uri url, string text, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonBody(new SlackMessageWire { Text = text })
        };

        var (status, answer, response) = await SendAsync(request, url, PostOperation, ct);
        using (response)
        {
            // The webhook answers a plain-text status rather than the JSON shape
            // (ADR-0019): "ok" on success, and on a refusal a single error word.
            var plain = PlainTextOf(answer);

            // Status is checked before the body is compared. On a refusal the plain error word
            // becomes the error code, and Retry-After is read while the response is still
            // undisposed.
            if (status != HttpStatusCode.OK)
                throw new SlackApiException(PostOperation, KindOf(status), (int)status, plain, RetryAfterOf(response));

            // Only an exact, case-sensitive "ok" after trimming counts as sent. Any other 200 body
            // is unreadable, not a delivery. A webhook returns no timestamp, so the receipt
            // carries null.
            return string.Equals(plain, WebhookOk, StringComparison.Ordinal)
                ? new SentMessage(null)
                : throw new SlackApiException(PostOperation, SlackFailureKind.UnreadableAnswer, (int)status);
        }
    }

    /// <summary>
    /// chat.postMessage demands a JSON body with the bearer token in the Authorization
    /// header (ADR-0019) - the body does not carry the token.
    /// </summary>
    async Task<SentMessage> PostWithBotAsync(string token, string channel, string text, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, SlackEndpoint.PostMessage)
        {
            Content = JsonBody(new SlackMessageWire { Channel = channel, Text = text })
        };
        // The token goes only in this header, never into the serialized body.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var (status, answer, response) = await SendAsync(request, SlackEndpoint.PostMessage, PostOperation, ct);
        using (response)
        {
            var wire = ReadWebApiAnswer(status, answer, response, PostOperation);

            // A delivered message is acknowledged by its timestamp. Without one
            // there is no receipt, and pretending otherwise is worse than the
            // retry it buys.
            return SlackIds.IsMessageTimestamp(wire.Ts)
                ? new SentMessage(wire.Ts)
                : throw new SlackApiException(PostOperation, SlackFailureKind.UnreadableAnswer, (int)status);
        }
    }

    /// <summary>
    /// The Web API's answer is <c>{ok, error}</c>, and it means failure in the
    /// body as well as in the status.
    /// </summary>
    SlackWebApiAnswerWire ReadWebApiAnswer(HttpStatusCode status, byte[] answer, HttpResponseMessage response, string operation)
    {
        // The body of a non-200 answer may not be JSON. ErrorOf then yields a null code instead of
        // throwing.
        if (status != HttpStatusCode.OK)
            throw new SlackApiException(operation, KindOf(status), (int)status, ErrorOf(answer), RetryAfterOf(response));

        SlackWebApiAnswerWire? wire;
        try
        {
            wire = JsonSerializer.Deserialize<SlackWebApiAnswerWire>(answer);
        }
        catch (JsonException)
        {
            // A 200 whose body is not the documented shape is not a delivery we
            // can count on.
            throw new SlackApiException(operation, SlackFailureKind.UnreadableAnswer, (int)status);
        }

        if (wire is null)
            throw new SlackApiException(operation, SlackFailureKind.UnreadableAnswer, (int)status);

        // A 200 with ok:false is still a failure, and its error code decides the kind.
        return wire.Ok
            ? wire
            : throw new SlackApiException(operation, SlackErrorCodes.KindOfWebApiError(wire.Error), (int)status, wire.Error, RetryAfterOf(response));
    }

    /// <summary>
    /// Sends the call, and translates this channel's own ways of failing into
    /// the terms the domain works in.
    ///
    /// <para>The response is handed back open, together with its bounded body;
    /// the caller disposes it.</para>
    /// </summary>
    async Task<(HttpStatusCode Status, byte[] Answer, HttpResponseMessage Response)> SendAsync(HttpRequestMessage request, Uri address, string operation, CancellationToken ct)
    {
        HttpResponseMessage? response = null;
        try
        {
            response = await _pluginHttp.SendAsync(_http, request, SlackEndpoint.Timeout, ct);
            // The host check runs before the body is read, so no body is read from a response it
            // rejects.
            PluginHttp.EnsureFinalHost(response, address);

            var answer = await _pluginHttp.ReadBoundedAsync(response, SlackEndpoint.MaxAnswerBytes, SlackEndpoint.Timeout, ct);

            return (response.StatusCode, answer, response);
        }
        catch (PluginHttpException)
        {
            // The response is null when the send itself threw, hence the null-conditional.
            response?.Dispose();

            // Whether a message went out is unknown, so the outcome is
            // reported as uncertain.
            throw new SlackApiException(operation, SlackFailureKind.Uncertain);
        }
        catch
        {
            // Any other exception, cancellation included, passes through unchanged once the
            // response is released.
            response?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Serialized with the default options; the member names on the wire come
    /// from the wire type's own attributes.
    /// </summary>
    static StringContent JsonBody(SlackMessageWire message)
        => new(JsonSerializer.Serialize(message), Encoding.UTF8, JsonMediaType);

    /// <summary>
    /// Trimmed so that surrounding whitespace or a trailing newline does not spoil the ordinal "ok"
    /// match.
    /// </summary>
    static string PlainTextOf(byte[] answer)
        => Encoding.UTF8.GetString(answer).Trim();

    /// <summary>
    /// A body that is not JSON, or a JSON null, gives a null code. FailureReasons then reports the
    /// plain "refused".
    /// </summary>
    static string? ErrorOf(byte[] answer)
    {
        try
        {
            return JsonSerializer.Deserialize<SlackWebApiAnswerWire>(answer)?.Error;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 429 is the throttle, other 4xx the refused (bad_channel, not_in_channel,
    /// no_text, message_too_long, ...), 503 a service outage, anything else
    /// unsaid.
    /// </summary>
    static SlackFailureKind KindOf(HttpStatusCode status)
    {
        // Arms are tried in order, and 429 lies inside the 4xx range, so it must come before that
        // arm. Other 5xx, 3xx and non-200 2xx answers all count as uncertain.
        return (int)status switch
        {
            429 => SlackFailureKind.RateLimited,
            503 => SlackFailureKind.Unavailable,
            >= 400 and < 500 => SlackFailureKind.Refused,
            _ => SlackFailureKind.Uncertain
        };
    }

    /// <summary>
    /// Retry-After is Slack's "wait this long", on 429s and 503s alike. Both
    /// forms are honoured (ADR-0017).
    /// </summary>
    TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;

        if (retryAfter?.Delta is { } wait)
            return wait;

        if (retryAfter?.Date is { } moment)
        {
            // Example: a Date of 12:00:30 against a clock of 12:00:10 gives 20 seconds. A date
            // already past gives zero, never a negative wait.
            var waitUntil = moment - _time.GetUtcNow();

            return waitUntil > TimeSpan.Zero ? waitUntil : TimeSpan.Zero;
        }

        return null;
    }
}
