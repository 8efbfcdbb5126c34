using System;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// Renders the panel administrator's message template (§15.5).
/// </summary>
public static class MessageTemplate
{
    public const string TextToken = "{text}";
    public const string NumberToken = "{number}";
    public const string LinkToken = "{link}";

    /// <summary>Used when the administrator leaves the template empty.</summary>
    public const string Default = "{text} {link}";

    /// <summary>
    /// Exactly the three tokens, matched in one pass.
    /// </summary>
    private static readonly Regex Token = new(@"\{(?:text|number|link)\}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Substitutes the escaped text and number and the rendered link into the template. An empty
    /// template falls back to <see cref="Default"/>, and an empty result falls back to the escaped text.
    /// </summary>
    public static string Render(string template, string text, string number, Uri? link)
    {
        // The template may hold tokens, but the text may not be null; a null number or link only
        // renders as empty.
        ArgumentNullException.ThrowIfNull(text);

        var escapedText = SlackText.Escape(text);
        var escapedNumber = number is null ? string.Empty : SlackText.Escape(number);
        var renderedLink = link is null ? string.Empty : SlackText.Link(link);

        // A whitespace-only template counts as empty and also uses Default.
        var resolved = string.IsNullOrWhiteSpace(template) ? Default : template;

        // One pass over the template: a substituted value that itself contains "{text}" is not
        // scanned again, so input cannot add a token.
        var line = Token.Replace(resolved, match => match.Value switch
        {
            TextToken => escapedText,
            NumberToken => escapedNumber,
            LinkToken => renderedLink,

            // Unreachable: the pattern names the same three tokens as this switch.
            _ => throw new InvalidOperationException("The pattern matched a token the template does not define."),
        }).Trim();

        // E.g. template "{link}" with a null link renders empty, so the escaped text is sent
        // instead.
        return line.Length == 0 ? escapedText : line;
    }
}
