/*
 * Exception signalling that a binding already exists, carrying only a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class BindingExistsException : Exception
{
    public BindingExistsException(string message) : base(message)
    {
    }
}
