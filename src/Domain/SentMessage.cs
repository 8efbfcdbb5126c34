namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// A message that reached a Slack channel.
/// </summary>
/// <remarks>
/// <para>The timestamp is what keeps a resend from posting the message a second time: redelivery
/// is normal (§15.2), and <c>chat.update</c> addresses exactly one message.</para>
/// </remarks>
/// <param name="Timestamp">Slack's message identifier, valid only within its channel; null for an
/// incoming webhook, which returns none.</param>
public sealed record SentMessage(string? Timestamp);
