/*
 * Empty class closing the manager layer chain; it adds no members.
 */
using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Manager;

public abstract class WebSessionManager0Z: WebSessionManager07Conversions
{ }
