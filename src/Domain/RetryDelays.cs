using System;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// How long a delivery worker waits before trying the same Slack message again.
/// </summary>
/// <remarks>
/// <para>Pure schedule, no randomness, no clock, so it stays deterministic to test.</para>
/// </remarks>
public static class RetryDelays
{
    /// <summary>The wait after the first failed attempt.</summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(1);

    /// <summary>The delay stops doubling above this.</summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The most attempts one message is ever given, including the first (§15.7).
    /// </summary>
    public const int MaxSendAttempts = 3;

    /// <summary>
    /// A server that names how long to wait wins over the computed delay when it is longer; a
    /// requested wait above <see cref="MaxDelay"/> yields no retry delay at all.
    /// </summary>
    /// <param name="retry">The number of the failed attempt, so the first retry is <c>1</c>.</param>
    public static TimeSpan? Before(int retry, TimeSpan? retryAfter)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(retry, 1);

        // A null retryAfter compares false here and falls through to the computed delay.
        if (retryAfter > MaxDelay)
        {
            return null;
        }

        // The shift is capped at 16 so it can never overflow; past that the delay is capped anyway.
        var shifted = InitialDelay.Ticks << Math.Min(retry - 1, 16);
        // Retry 1 waits 1 s, retry 2 waits 2 s, retry 3 waits 4 s, and retry 4 and later wait 5 s.
        var computed = TimeSpan.FromTicks(Math.Min(shifted, MaxDelay.Ticks));

        // retryAfter only lengthens the wait: retry 1 with 3 s requested waits 3 s.
        return retryAfter is { } requested && requested > computed ? requested : computed;
    }
}
