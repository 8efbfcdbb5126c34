using System;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// Shapes of the identifiers Slack returns, shared by the code that asks for them and the code
/// that stores them.
/// </summary>
public static class SlackIds
{
    /// <summary>
    /// The prefix every bot token starts with.
    /// </summary>
    public const string BotTokenPrefix = "xoxb-";

    // Channel IDs are a class letter + 8-20 more; G is what Slack assigns to legacy private
    // channels, kept so a channel set up years ago still matches.
    private static readonly Regex Channel = new(@"^[CGD][A-Z0-9]{8,20}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// The prefix plus 10 to 250 letters, digits or hyphens, so at least 15 characters in all.
    /// </summary>
    private static readonly Regex BotToken = new(@"^xoxb-[A-Za-z0-9-]{10,250}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Digits, a dot, then digits, e.g. "12345.678", with no sign, exponent or spaces.
    /// </summary>
    private static readonly Regex Timestamp = new(@"^[0-9]{1,12}\.[0-9]{1,8}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Case-sensitive: a lowercase identifier does not match.
    /// </summary>
    public static bool IsChannelId(string? value) => value is not null && Channel.IsMatch(value);

    public static bool IsBotToken(string? value) => value is not null && BotToken.IsMatch(value);

    public static bool IsMessageTimestamp(string? value) => value is not null && Timestamp.IsMatch(value);
}
