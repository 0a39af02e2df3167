/*
 * Symmetric protection method type tagged with its BER serialization identifier; it declares no
 * fields, methods or key handling of its own.
 */
using System.Security.Cryptography;
using Common;
using Serialization.BER;
using Security.Serialization;
using Security.Exceptions;
using Security.Interfaces;

namespace Security.Methods.Symmetric
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.AesCbcHmacSha256ProtectionMethod)]
    public class AesCbcHmacSha256ProtectionMethod : SymmetricProtectionMethod { }
}
