/*
 * Exception that carries only a message, passed unchanged to the base Exception.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class ServicePublicationException : Exception
{
	public ServicePublicationException(string message) : base(message)
	{
	}
}
