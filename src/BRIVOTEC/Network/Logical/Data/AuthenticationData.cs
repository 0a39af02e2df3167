/*
 * Mutable holder pairing a sequence number with a session identifier's bytes.
 */
namespace BRIVOTEC.Network.Logical.Data;

public class AuthenticationData
    {
        public long SequenceNumber;
        public byte[] SessionIdentifier;

        public AuthenticationData()
        {

        }
    }
