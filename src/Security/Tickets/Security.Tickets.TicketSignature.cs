/*
 * Signature entry of a ticket: the signer's key ID and the signature bytes. TicketValidator uses
 * these to find the signer's principal and to verify the to-be-signed data.
 */
using Common;
using Security.Interfaces.KeyStores;
using Serialization.BER;
using System.Security.Cryptography;
using Security.Exceptions;
using Security.Interfaces.Principals;

namespace Security.Tickets
{
    [Security.Serialization.BERProtocolSerialization(SecuritySerializationIdentifier.TicketSignature)]
    public class TicketSignature
    {
        [global::Serialization.BERSerialization(1)]
        public string Signer;

        [global::Serialization.BERSerialization(2)]
        public byte[] VerifyData;
    }
}
