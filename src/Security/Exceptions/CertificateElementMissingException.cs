/*
 * Exception that carries only a message, for a missing certificate element.
 */
namespace Security.Exceptions;

using System;

public class CertificateElementMissingException : Exception
{
    public CertificateElementMissingException(string message): base(message)
    {
    }
}
