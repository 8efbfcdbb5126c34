using System;
using System.Net.Http;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain.Exceptions;

/// <summary>
/// A Slack call that did not yield a delivered message.
/// </summary>
/// <param name="operation">The plugin operation name, e.g. <c>slack.deliver</c>.</param>
/// <param name="kind">What Slack said that decides the worker's next move.</param>
/// <param name="httpStatus">The HTTP status reached, if any.</param>
/// <param name="errorCode">Slack's short error code, for a safe diagnostic name.</param>
/// <param name="retryAfter">How long Slack asked the worker to wait, for rate limiting.</param>
public sealed class SlackApiException(
    string operation,
    SlackFailureKind kind,
    int? httpStatus = null,
    string? errorCode = null,
    TimeSpan? retryAfter = null)
    : Exception(Describe(operation, kind, httpStatus, SlackErrorCodes.IsErrorCode(errorCode) ? errorCode : null))
{
    public string Operation { get; } = operation;

    /// <summary>
    /// Kind alone decides IsRetryable: RateLimited and Unavailable retry, and Refused and Uncertain
    /// do not.
    /// </summary>
    public SlackFailureKind Kind { get; } = kind;

    /// <summary>
    /// Null means no HTTP answer was reached, and Describe renders it as "no answer".
    /// </summary>
    public int? HttpStatus { get; } = httpStatus;

    /// <summary>
    /// Only a code <see cref="SlackErrorCodes.IsErrorCode"/> accepts. The value is drawn from a body
    /// Hostpanel did not ask for (§15.4), so what is kept is Slack's own vocabulary.
    /// </summary>
    public string? ErrorCode { get; } = SlackErrorCodes.IsErrorCode(errorCode) ? errorCode : null;

    /// <summary>How long Slack asked the worker to wait, if it said.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;

    /// <summary>
    /// Whether another attempt can help. Rate limiting and a transient Slack fault only:
    /// a refusal is the destination's configuration, which no amount of retrying changes.
    /// </summary>
    public bool IsRetryable => Kind is SlackFailureKind.RateLimited or SlackFailureKind.Unavailable;

    /// <summary>
    /// A message an administrator reads: the operation, the failure kind, the HTTP status and Slack's
    /// error code — never a token, a webhook address, or a message body.
    /// </summary>
    private static string Describe(string operation, SlackFailureKind kind, int? httpStatus, string? errorCode)
    {
        // E.g. slack.deliver, RateLimited, 429 and "ratelimited" give "Slack slack.deliver failed
        // (RateLimited, HTTP 429, Slack error ratelimited)."
        var status = httpStatus is null ? "no answer" : $"HTTP {httpStatus}";
        // The code reaching here was already filtered by IsErrorCode, so a rejected code only
        // drops this suffix.
        var code = errorCode is null ? string.Empty : $", Slack error {errorCode}";

        return $"Slack {operation} failed ({kind}, {status}{code}).";
    }
}
