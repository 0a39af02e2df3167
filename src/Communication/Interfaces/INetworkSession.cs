/*
 * Network session with a byte array identifier and an untyped physical address.
 */
using System;

namespace Communication.Interfaces
{
    public interface INetworkSession : IServiceProvider
    {
        Byte[] SessionIdentifier { get; }
        Object PhysicalAddress { get; }
    }
}
