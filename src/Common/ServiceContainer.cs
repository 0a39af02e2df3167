/*
 * Holds bound objects in bind order. A type is resolved to the first object assignable to it; an
 * object that does not match but is itself a provider is asked in turn, so containers can nest.
 */
namespace Common;

using System;
using System.Collections.Generic;

/// <summary>
/// A service container
/// </summary>
public class ServiceContainer : IServiceProvider
{
    readonly List<object>_services = new();

    public void Bind(object service)
    {
        _services.Add(service);
    }

    public object? GetService(Type stype)
    {
        object? found = null;

        foreach (var service in _services)
        {
            // Earlier bindings win, and a nested provider is only asked when its own type does not
            // match. Returns null if nothing is found.
            if (stype.IsAssignableFrom(service.GetType()))
            {
                found = service;
            }
            else if (service is IServiceProvider sp)
            {
                found = sp.GetService(stype);                
            }

            if (null != found)
            {
                break;
            }
        }

        return found;
    }
}
