using System;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// Recognises a Slack incoming-webhook address by its own shape (§15.1, §22.3).
/// </summary>
/// <remarks>
/// <para>A webhook address carries no separate credential: the secret is its last path
/// segment (§22.3). Checking the shape here is what lets the plugin treat that address as
/// the credential rather than as an ordinary URL it could log.</para>
/// </remarks>
public static class SlackWebhookUrls
{
    /// <summary>
    /// Exactly three non-empty segments, and nothing else.
    /// </summary>
    // Bounded segments keep the match cheap.
    private static readonly Regex Path = new(
        @"^/services/[A-Za-z0-9]{1,64}/[A-Za-z0-9]{1,64}/[A-Za-z0-9]{1,128}$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>Slack's own webhook host.</summary>
    public const string Host = "hooks.slack.com";

    /// <summary>
    /// Non-throwing read of administrator-supplied text, applying the same checks as <see cref="IsValid"/>.
    /// </summary>
    public static bool TryParse(string? text, out Uri? url)
    {
        // url is null on every false return.
        url = null;

        // Surrounding whitespace is trimmed, and a relative address fails here.
        if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var candidate))
        {
            return false;
        }

        if (!IsValid(candidate))
        {
            return false;
        }

        url = candidate;
        return true;
    }

    /// <summary>
    /// Whether an address is a complete Slack incoming-webhook URL: https, Slack's host on its
    /// default port, no userinfo, query or fragment, and the webhook path shape.
    /// </summary>
    public static bool IsValid(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        // IsAbsoluteUri must come first, because Host, IsDefaultPort and the rest throw on a
        // relative Uri. An explicit ":443" still counts as the default port. The path is matched
        // in escaped form, so a percent-encoded character fails.
        return url.IsAbsoluteUri
            && url.Scheme == Uri.UriSchemeHttps
            && string.Equals(url.Host, Host, StringComparison.OrdinalIgnoreCase)
            && url.IsDefaultPort
            && url.UserInfo.Length == 0
            && url.Query.Length == 0
            && url.Fragment.Length == 0
            && Path.IsMatch(url.AbsolutePath);
    }

    /// <summary>
    /// The path's last segment — the credential.
    /// </summary>
    public static string SecretOf(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        var path = url.AbsolutePath;
        // AbsolutePath always starts with '/', so slash is never -1. An address IsValid accepts
        // has a non-empty last segment, while a path ending in '/' gives an empty string.
        var slash = path.LastIndexOf('/');

        return path[(slash + 1)..];
    }
}
