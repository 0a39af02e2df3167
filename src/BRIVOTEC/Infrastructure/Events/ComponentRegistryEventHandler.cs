
namespace BRIVOTEC.Infrastructure.Events;

/// <summary>
/// Identifies the code providing the reason why an event was triggered an a component registry
/// </summary>
public enum ComponentRegistryEventCode
{
    /// <summary>
    /// This event indicates that a component has been added to a component registry
    /// </summary>
    Added = 0,
    /// <summary>
    /// This event indicates that a component has been removed from a component registry
    /// </summary>
    Removed = 1
}

/// <summary>
/// Delegate for handling events that can occur on component registry addition or removal of any instance type and derivation that inherits from the core interface that is already
/// provided to the component registry instance. 
/// </summary>
public delegate void ComponentRegistryEventHandler(object sender, ComponentRegistryEventArgs args);
