/*
 * Exception types for DNS name resolution, configuration, timeout and communication failures; each
 * one only passes its message to Exception.
 */
using System;

namespace Communication.Client.DNS.Exceptions
{
    public class DnsNameResolutionException : Exception
    {
        /// <summary>
        /// The inner exception is optional and defaults to null; when given, it keeps the
        /// underlying cause.
        /// </summary>
        public DnsNameResolutionException(string message, Exception inner = null)
        :   base(message, inner) { }
    }

    public class DnsConfigurationUnavailableException : Exception
    {
        public DnsConfigurationUnavailableException(string message)
        :   base(message) { }
    }

    public class DnsTimeoutException : Exception
    {
        public DnsTimeoutException(string message)
        :   base(message) { }
    }

    public class DnsCommunicationException : Exception
    {
        public DnsCommunicationException(string message, Exception inner = null)
        :   base(message, inner) { }
    }
}
