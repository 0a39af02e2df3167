/*
 * Builds route keys: metric 7 with address A gives "007:A", and a null address gives "007:".
 */
namespace BRIVOTEC.Network.Abstract;

internal static class ILogicalRouteExtensions
{
    public static string GetKey(this ILogicalRoute route)
    {
        return route.Metric.ToString("D3") + ":" + route.AdapterAddress?.ToString();
    }
}
