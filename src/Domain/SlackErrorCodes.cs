using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Renrelia.Hostpanel.Plugins.Slack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// How to treat a Slack Web API error code received with <c>ok: false</c> (§15.3).
/// </summary>
public static class SlackErrorCodes
{
    /// <summary>
    /// Only these four codes map to a kind other than Refused in KindOfWebApiError.
    /// </summary>
    public const string RateLimited = "ratelimited";
    /// <summary>
    /// service_unavailable maps to Unavailable, one of the two kinds IsRetryable accepts.
    /// </summary>
    public const string ServiceUnavailable = "service_unavailable";
    /// <summary>
    /// Both map to Uncertain, which IsRetryable excludes, because the message may already be in the
    /// channel.
    /// </summary>
    public const string FatalError = "fatal_error";
    public const string InternalError = "internal_error";

    /// <remarks>
    /// The most an error code may be. A body of any size may carry an <c>"error"</c> property, so the
    /// accepted length is capped.
    /// </remarks>
    private const int MaxLength = 50;

    /// <summary>Codes that no longer authenticate the token.</summary>
    private static readonly HashSet<string> AuthErrors = new(StringComparer.Ordinal)
    {
        "not_authed", "invalid_auth", "account_inactive", "token_revoked", "token_expired",
        "no_permission", "org_login_required", "ekm_access_denied", "missing_scope",
        "not_allowed_token_type"
    };

    /// <summary>
    /// Slack's codes are short machine identifiers of letters, digits and underscores. Only a code
    /// matching this is kept or recorded, because <c>error</c> arrives inside a body Hostpanel did not ask for.
    /// </summary>
    private static readonly Regex Shape = new("^[a-z0-9_]{1,50}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Whether <paramref name="value"/> is shaped like a machine identifier rather than prose, a URL,
    /// or a host name (§15.4, §19).
    /// </summary>
    public static bool IsErrorCode(string? value) =>
        value is not null && value.Length is > 0 and <= MaxLength && Shape.IsMatch(value);

    /// <summary>
    /// Exact, case-sensitive match, and null is false. None of these codes is among the four above,
    /// so KindOfWebApiError maps them to Refused.
    /// </summary>
    public static bool IsAuthError(string? value) =>
        value is not null && AuthErrors.Contains(value);

    /// <summary>
    /// Maps a Web API error code to the failure kind that decides the next move.
    /// </summary>
    public static SlackFailureKind KindOfWebApiError(string error) => error switch
    {
        RateLimited => SlackFailureKind.RateLimited,
        ServiceUnavailable => SlackFailureKind.Unavailable,
        FatalError or InternalError => SlackFailureKind.Uncertain,

        // Any other code is Slack refusing the request for a reason retrying does not change.
        _ => SlackFailureKind.Refused,
    };
}
