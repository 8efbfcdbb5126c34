namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <param name="Template">How each message is written; empty uses the default template.</param>
public sealed record NotificationOptions(string Template);
