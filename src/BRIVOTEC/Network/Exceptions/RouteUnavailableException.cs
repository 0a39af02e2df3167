/*
 * Exception for an unavailable route, carrying only a message text.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class RouteUnavailableException: Exception
{
    public RouteUnavailableException(string message) : base(message)
    {

    }
}
