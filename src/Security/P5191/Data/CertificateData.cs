/*
 * Holds a credential's format, encoded bytes, network name, verifier and timestamp for
 * serialization.
 */
using System;

namespace Security.P5191.Data
{
	internal class CertificateData
	{
		public CertificateFormat CertFormat;
		public byte[] CertData;
		public string NetworkName;
		public byte[] Verifier;
		public DateTime Timestamp;
	}
}
