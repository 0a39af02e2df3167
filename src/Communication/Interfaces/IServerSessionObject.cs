/*
 * Read-only session view: identifier, client endpoint, state object and 64-bit input and output
 * byte counts.
 */
using System;
using System.Net;

namespace Communication.Interfaces
{
    public interface IServerSessionObject
    {
        String ID { get; }
        EndPoint ClientEndPoint { get; }
        Object State { get; }
        Int64 InputBytes { get; }
        Int64 OutputBytes { get; }
    }
}
