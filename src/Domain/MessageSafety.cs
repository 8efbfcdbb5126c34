using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// Final redaction of the text about to leave the host (ADR-0016), and the
/// size limit Slack enforces. Pure, so both are tested on their own.
/// </summary>
public static class MessageSafety
{
    /// <summary>
    /// Slack's limit on a message's text - 4000 characters. Measured in
    /// UTF-16 code units.
    /// </summary>
    public const int MaxBodyLength = 4000;

    /// <summary>The token that replaces a redacted value.</summary>
    public const string Redacted = "[redacted]";

    /// <summary>Shorter than this and substitution could mangle unrelated text.</summary>
    const int MinSecretLength = 8;

    // The length range of a card number. A shorter run of digits is an amount
    // or a date, and common; one this long and checksum-valid is the thing itself.
    const int MinCardDigits = 13;
    const int MaxCardDigits = 19;

    // A single space or hyphen may stand between two digits: `4111 1111 1111 1111`
    // is the same card, `4111-1111-1111-1111` alike. Bounded, with a timeout, so
    // a long text cannot make the scan run away.
    static readonly Regex DigitRun = new(@"(?<![0-9])[0-9](?:[ -]?[0-9]){12,18}(?![0-9])",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Removes secrets from the body, then keeps the answer within the
    /// character limit (ADR-0022, ADR-0025).
    ///
    /// <para>Secrets shorter than <see cref="MinSecretLength"/> are skipped.</para>
    ///
    /// <para>The card-number test is the Luhn mod-10 check over the digits of a
    /// run of <see cref="MinCardDigits"/>..<see cref="MaxCardDigits"/> digits,
    /// whatever formatting presented them. A run that fails whole may hold a card
    /// beside other digits, such as `4111 1111 1111 1111 12`: its longest part cut
    /// at a space or hyphen that passes is redacted, and the digits around it stay.</para>
    /// </summary>
    public static string Clean(string body, IEnumerable<string> secrets)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(secrets);

        var cleaned = body;

        foreach (var secret in secrets)
        {
            if (secret is null || secret.Length < MinSecretLength)
                continue;

            // Secrets are replaced first and case-sensitively, so digits inside a secret are gone
            // before the card scan sees them.
            cleaned = cleaned.Replace(secret, Redacted, StringComparison.Ordinal);
        }

        // The pattern admits 13 to 19 digits, and the digit lookarounds keep it from matching
        // inside a longer digit run. If the 200 ms timeout is exceeded, Replace throws
        // RegexMatchTimeoutException out of Clean.
        cleaned = DigitRun.Replace(cleaned, match => RedactCard(match.Value));

        // The cap applies last, so the length change from redaction is counted. Example: a
        // 4010-character result keeps its first 4000 code units.
        return cleaned.Length <= MaxBodyLength ? cleaned : cleaned[..MaxBodyLength];
    }

    // Redacts the run if it is a card, else its longest part cut at a space or
    // hyphen that is one, so an expiry or an amount written beside a card
    // cannot hide it.
    static string RedactCard(string run)
    {
        for (var length = run.Length; length >= MinCardDigits; length--)
        {
            for (var start = 0; start + length <= run.Length; start++)
            {
                var end = start + length;

                if ((start == 0 || !char.IsAsciiDigit(run[start - 1]))
                    && (end == run.Length || !char.IsAsciiDigit(run[end]))
                    && IsCardNumber(run[start..end]))
                    return run[..start] + Redacted + run[end..];
            }
        }

        return run;
    }

    // The Luhn check: double every second digit from the right, fold any
    // doubled value above nine back, and a card's sum is divisible by ten.
    static bool IsCardNumber(string run)
    {
        // Only the digits are measured, so a formatted run is exactly as long
        // or as short as a bare one.
        var digits = new StringBuilder(run.Length);

        foreach (var character in run)
        {
            if (char.IsAsciiDigit(character))
                digits.Append(character);
        }

        if (digits.Length is < MinCardDigits or > MaxCardDigits)
            return false;

        var sum = 0;
        var doubleIt = false;

        // Example: for 4111111111111111 the leading 4 doubles to 8, seven doubled ones give 14 and
        // eight plain ones give 8. The total is 30, so it passes.
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var digit = digits[i] - '0';

            if (doubleIt)
            {
                digit *= 2;

                // Subtracting nine equals adding the doubled value's two digits: 7 doubles to 14,
                // which becomes 5, the same as 1 + 4.
                if (digit > 9)
                    digit -= 9;
            }

            sum += digit;
            doubleIt = !doubleIt;
        }

        return sum % 10 == 0;
    }
}
