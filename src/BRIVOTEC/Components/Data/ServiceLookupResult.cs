using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Components.Data;

/// <summary>
/// Endpoints found for a service name; empty when the resolvers know none.
/// </summary>
public class ServiceLookupResult
{
    public string ServiceName;
    public List<ServiceEndpointDescriptor> Endpoints;
}
