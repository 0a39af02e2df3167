/*
 * Holds a fixed array of the session, handler and virtual-path types used by HTTP communication.
 */
using System;

using Communication.Interfaces;
using Communication.Server.HTTP;

namespace Communication
{
	class HttpCommunicationTypeSet
	{
		private static readonly Type[] _types = {typeof(IWebHandlerProcessSession),
												 typeof(IHttpHandler),
												 typeof(IWebHandlerWithSessionSupport),
												 typeof(HttpVirtualPath)
												};
	}
}
