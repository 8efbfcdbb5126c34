using System;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// Rendering a value as Slack mrkdwn text: escaping, and constructing safe links.
/// </summary>
/// <remarks>
/// <para>What is carried in from a message body or the administrator's template is never placed in mrkdwn
/// as-is. Slack reads <c>&lt;</c> and <c>&gt;</c> as the opening of a link, mention or channel
/// reference and <c>&amp;</c> as the opening of an entity, so text containing
/// <c>&lt;!channel&gt;</c> would become an @channel page (§15.5, §19). Escaping is the answer rather
/// than rejecting the field.</para>
/// </remarks>
public static class SlackText
{
    /// <summary>
    /// Only the three characters Slack's mrkdwn parser gives special meaning.
    /// </summary>
    public static string Escape(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var escaped = new StringBuilder(value.Length);

        foreach (var character in value)
        {
            // One pass per character, so the '&' an escape emits is never escaped again: "a<b&"
            // becomes "a&lt;b&amp;".
            escaped.Append(character switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                _ => character.ToString(),
            });
        }

        return escaped.ToString();
    }

    /// <summary>
    /// A Slack mrkdwn auto-link (<c>&lt;url&gt;</c>) with the characters Slack parses as control
    /// neutralised.
    /// </summary>
    /// <remarks>
    /// <para>The URL position is the one place the parser reads <c>&lt;</c>, <c>&gt;</c>, <c>|</c> and
    /// <c>&amp;</c> as syntax rather than text, so <see cref="Escape"/> cannot apply there. Those
    /// characters are percent-encoded or entity-escaped instead.</para>
    /// <para>Only absolute <c>https</c> addresses are accepted.</para>
    /// </remarks>
    public static string Link(Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // IsAbsoluteUri is checked first because Scheme throws on a relative Uri. Uri lowercases
        // the scheme, so "HTTPS" passes, while http throws.
        if (!address.IsAbsoluteUri || address.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException(
                "A link is an absolute https address.", nameof(address));
        }

        // `<`, `>` and `|` inside a link are markup to Slack, so they are percent-encoded.
        var value = address.AbsoluteUri
            .Replace("|", "%7C", StringComparison.Ordinal)
            .Replace("<", "%3C", StringComparison.Ordinal)
            .Replace(">", "%3E", StringComparison.Ordinal)

            // A raw '&' opens an entity in Slack mrkdwn.
            .Replace("&", "&amp;", StringComparison.Ordinal);

        // With '<' and '>' encoded inside, the only angle brackets are these two, so the value
        // cannot close the link early or open a mention.
        return "<" + value + ">";
    }
}
