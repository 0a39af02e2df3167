namespace Common;

using System;

/// <summary>
/// IServiceProvider extensions.
/// </summary>
public static class ServiceProviderExtensions
{
    /// <summary>
    /// Try and get the given service from the provider. This returns null on
    /// failure.
    /// </summary>
    /// <typeparam name="T">The type of the service to retrieve</typeparam>
    /// <param name="sp">Service provider to get from</param>
    /// <returns>The service, or null</returns>
    public static T? TryGetService<T>(this IServiceProvider sp) where T : class => TryGetService(sp, out T? t) ? t : null;

    /// <summary>
    /// Try and get the given service from the provider. This call will
    /// return false and t will be null if the service is not found. 
    /// </summary>
    /// <typeparam name="T">The type of the service to retrieve</typeparam>
    /// <param name="sp">Service provider to get from</param>
    /// <param name="result">The service, or null</param>
    /// <returns>
    /// False if the service is not found.
    /// </returns>
    public static bool TryGetService<T>(this IServiceProvider sp, out T result) where T : class
    {
        result = null!;
        if (null != sp)
        {
            if (sp.GetService(typeof(T)) is T t)
            {
                result = t;
            }
        }
        return null != result;
    }


    /// <summary>
    /// Get the given service from the provider. Raises an exception
    /// if it is not found. The exception message will give the requested type.
    /// </summary>
    /// <typeparam name="T">The type of the service to retrieve</typeparam>
    /// <param name="sp">Service provider to get from</param>
    /// <returns>The service</returns>
    public static T GetService<T>(this IServiceProvider sp) where T : class
    {
        _ = (null == sp) ? throw new ArgumentNullException() : 0;

        // Lookup failure is reported as ArgumentException naming both the type and the provider.
        _ = !TryGetService<T>(sp, out T? result) ? throw new ArgumentException("E2140-06: service [" + typeof(T).FullName + "] not found on [" + sp.GetType().FullName + "].") : 0;

        return result;
    }

    /// <summary>
    /// Gets the given service from the provider. Raises an exception
    /// if it is not found. The exception message will give the requested type.
    /// </summary>
    /// <typeparam name="T">The type of the service to retrieve</typeparam>
    /// <param name="sp">Service provider to get from</param>
    /// <param name="result">The service</param>
    public static void GetService<T>(this IServiceProvider sp, out T result) where T : class
    {
        // Unlike the returning overload, a null provider yields a NullReferenceException from
        // sp.GetType when building the message.
        _ = !TryGetService<T>(sp, out result) ? throw new ArgumentException("E2124-24: service [" + typeof(T).FullName + "] was not found on [" + sp.GetType().FullName + "].") : 0;
    }
}
