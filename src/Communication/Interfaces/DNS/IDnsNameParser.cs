/*
 * Converts a domain name string into its encoded byte form for DNS messages.
 */
using System;

namespace Communication.Interfaces.DNS
{
    [Common.ObjectFactoryAttribute]
    public interface IDnsNameParser
    {
        Byte[] EncodeName(String argument);
    }
}
