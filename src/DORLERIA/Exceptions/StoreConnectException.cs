using System;

namespace DORLERIA.Exceptions;

/// <summary>
/// Represents errors that occur trying to connect to a store.
/// </summary>
public class StoreConnectException :
    System.Exception
{
    /// <summary>
    /// Constructs an instance of this class
    /// </summary>
    public StoreConnectException(string message, Exception inner = null)
        : base(message, inner)
    {
    }

}
