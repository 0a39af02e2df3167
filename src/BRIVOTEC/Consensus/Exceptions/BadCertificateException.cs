/*
 * Plain exception carrying a message, raised for a rejected certificate.
 */
using System;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Exceptions;

internal class BadCertificateException : Exception
{
    public BadCertificateException(string message) : base(message)
    {
    }
}
