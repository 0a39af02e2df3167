using System;

namespace Communication.Exceptions
{
    /// <summary>
    /// A request header line or request line that does not follow HTTP/1.1; the connection is
    /// closed.
    /// </summary>
    public class HttpHeaderFormatException : Exception
    {
        public HttpHeaderFormatException(string message)
        :   base(message) { }

        /// <summary>
        /// The code tells which header rule was broken (1: two CRs without LF, 3: empty request
        /// line, 4: line too long).
        /// </summary>
        public HttpHeaderFormatException(int code)
        :   base("HTTP header format error (" + code + ").") { }
    }

    /// <summary>
    /// No handler mapping matches the request path; answered with status 404.
    /// </summary>
    public class UriNotMappedException : Exception
    {
        public UriNotMappedException(string uri)
        :   base("HTTP path " + uri + " is not mapped.") { }
    }

    /// <summary>
    /// The server answers 503 to a request it has no room for.
    /// </summary>
    public class ServerBusyException : Exception
    {
    }

    public class HttpContextTerminatedException : Exception
    {
        public HttpContextTerminatedException(string message)
        :   base(message) { }
    }

    public class HttpServerConfigurationException : Exception
    {
        public HttpServerConfigurationException(string message, Exception inner = null)
        :   base(message, inner) { }
    }

    public class HttpServerErrorException : Exception
    {
        public HttpServerErrorException(string message)
        :   base(message) { }
    }

    public class HttpServerTerminatedException : Exception
    {
        public HttpServerTerminatedException(string message)
        :   base(message) { }
    }

    public class HttpServerTimeoutException : Exception
    {
        public HttpServerTimeoutException(string message)
        :   base(message) { }
    }

    public class ServerSecurityException : Exception
    {
        public ServerSecurityException(string message, Exception inner = null)
        :   base(message, inner) { }
    }

    public class WebSocketServerException : Exception
    {
        public WebSocketServerException(string message)
        :   base(message) { }
    }
}
