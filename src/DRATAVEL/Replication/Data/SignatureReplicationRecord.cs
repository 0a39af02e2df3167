/*
 * Data record for one signature: attach and signing times, algorithm OID, method, signature bytes,
 * key identifier, public-key info and size, certificate type and certificate content key.
 */
using System;

namespace DRATAVEL.Replication.Data
{
    public class SignatureReplicationRecord : ReplicationRecord
    {
		public DateTime AttachTime;

		public DateTime SignatureTime;

		public string AlgorithmOID;

		public int SignatureMethod;

		public byte[] SignatureData;

		public string KeyIdentifier;

		public byte[] PublicKeyInfo;

		public int KeyBitSize;

		public string CertificateType;

		public byte[] CertificateContentKey;
    }
}
