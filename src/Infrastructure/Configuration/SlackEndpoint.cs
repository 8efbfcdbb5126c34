using System;

namespace Renrelia.Hostpanel.Plugins.Slack.Infrastructure.Configuration;

/// <summary>
/// Where the plugin talks (ADR-0019, ADR-0020). An incoming webhook talks to its
/// own address; the Web API is always the vendor's.
/// </summary>
public static class SlackEndpoint
{
    /// <summary>Upper bound on the body of any single answer read.</summary>
    public const int MaxAnswerBytes = 64 * 1024; // 65536

    /// <summary>The Web API method that delivers to a channel (ADR-0019).</summary>
    public static readonly Uri PostMessage = new("https://slack.com/api/chat.postMessage");

    /// <summary>The Web API's credential check (ADR-0019).</summary>
    public static readonly Uri AuthTest = new("https://slack.com/api/auth.test");

    /// <summary>Per call. A slow send costs the dispatcher's worker for its length.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
}
