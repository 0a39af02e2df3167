using System;

namespace DORLERIA.Exceptions;

/// <summary>
/// Exception indicates the requested stream can't be accessed. The stream may
/// not exist, the search path being invalid, or the current user doesn't have
/// authority to access the resource.
/// </summary>
public class StreamNotFoundException :
    System.Exception
{
    /// <summary>
    /// Constructs an instance of this class
    /// </summary>
    /// <param name="message">The message to use in the exception.</param>
    public StreamNotFoundException(string message)
            : base(message)
    {
    }
}
