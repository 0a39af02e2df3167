using System;

namespace DORLERIA.Exceptions;

/// <summary>
/// Represents errors that occur trying to translate a URI to a repository format.
/// </summary>
public class RepositoryUriException :
    System.Exception
{
    /// <summary>
    /// Constructs an instance of this class
    /// </summary>
    public RepositoryUriException()
    {
    }
    /// <summary>
    /// Constructs an instance of this class
    /// </summary>
    /// <param name="message">The message to use in the exception.</param>
    public RepositoryUriException(string message)
        : base(message)
    {
    }

}
