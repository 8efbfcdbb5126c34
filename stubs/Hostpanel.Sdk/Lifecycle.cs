// Stands in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the Slack plug-in calls.
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>A plug-in that reports its own health to the panel.</summary>
public interface IPluginStatus
{
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}

public sealed record PluginStatusReport(PluginHealth Health, string Message);
