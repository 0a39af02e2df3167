namespace BRIVOTEC.Components.Data;

/// <summary>
/// Service name to look up and how many resolver hops the lookup may take.
/// </summary>
public class ServiceLookupParameters
{
    public string ServiceName;
    public int Depth = 1;
}
