// Stands in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the Slack plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PluginArea
{
    Admin,
    Customer,
}

public enum PluginRouteMethod
{
    Get,
    Post,
}

public enum PluginHealth
{
    Healthy,
    Degraded,
}
