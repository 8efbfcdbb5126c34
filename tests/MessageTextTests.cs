using System;
using Renrelia.Hostpanel.Plugins.Slack.Domain;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.Slack.Tests;

/// <summary>How a message's text is written from the template, escaped, and cleaned before it leaves.</summary>
public sealed class MessageTextTests
{
    [Theory]
    [InlineData("{number}: {text} ({link})", "a<b> & <!channel>", "INV-7", "INV-7: a&lt;b&gt; &amp; &lt;!channel&gt; (<https://panel.example/x?a=1&amp;b=%7C>)")]
    // A value holding a token is not expanded again.
    [InlineData("{text}", "{number}", "INV-7", "{number}")]
    [InlineData("  ", "paid", "INV-7", "paid <https://panel.example/x?a=1&amp;b=%7C>")]
    [InlineData("{number}", "paid", "", "paid")]
    public void Template_substitutes_escaped_values(string template, string text, string number, string expected)
    {
        var rendered = MessageTemplate.Render(template, text, number, new Uri("https://panel.example/x?a=1&b=|"));

        Assert.Equal(expected, rendered);
    }

    [Fact]
    public void Only_https_links_are_rendered()
    {
        Assert.Throws<ArgumentException>(() => MessageTemplate.Render("{link}", "t", "n", new Uri("http://panel.example/")));
    }

    [Theory]
    [InlineData("card 4111 1111 1111 1111 due", "card [redacted] due")]
    // An expiry beside the card does not hide it.
    [InlineData("card 4111 1111 1111 1111 12 due", "card [redacted] 12 due")]
    [InlineData("card 4111-1111-1111-1112 due", "card 4111-1111-1111-1112 due")]
    [InlineData("order 123456789012 due", "order 123456789012 due")]
    [InlineData("key s3cretvalue and short", "key [redacted] and short")]
    public void Clean_redacts_secrets_and_card_numbers(string body, string expected)
    {
        Assert.Equal(expected, MessageSafety.Clean(body, ["s3cretvalue", "short", null!]));
    }

    [Fact]
    public void Clean_caps_the_text_after_redaction()
    {
        var cleaned = MessageSafety.Clean(new string('x', 3980) + " s3cretvalue" + new string('y', 100), ["s3cretvalue"]);

        Assert.Equal(MessageSafety.MaxBodyLength, cleaned.Length);
        Assert.EndsWith(" [redacted]" + new string('y', 9), cleaned);
    }
}
