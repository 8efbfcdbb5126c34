// Stands in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the Slack plug-in calls.
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plug-in that answers routes of its own in the panel.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One request to a plug-in route.</summary>
public sealed record PluginCall(PluginArea Area, PluginRouteMethod Method, string Route);

/// <summary>The plug-in's answer: an HTTP status, and a problem code on failure, with a detail.</summary>
public sealed record PluginReply(int Status, string? Code, string? Detail)
{
    public static PluginReply Ok(string? detail = null) => new(200, null, detail);

    public static PluginReply Problem(int status, string code, string? detail = null) => new(status, code, detail);
}
