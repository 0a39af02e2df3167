/*
 * One DNS server endpoint with its availability, priority, recorded errors and origins.
 */
using System;
using System.Collections.Generic;

namespace Communication.Client.DNS
{
    public interface IDnsServerEntry
    {
        double Availability { get; }
        System.Net.IPEndPoint EndPoint { get; }
        Boolean IsAvailable { get; }
        IEnumerable<Exception> Errors { get; }
        IEnumerable<Object> Origins { get; }
        int Priority { get; }
        /// <summary>
        /// The error parameter defaults to null, so callers may report without passing an
        /// exception.
        /// </summary>
        bool Report(Exception error = null);
    }
}
