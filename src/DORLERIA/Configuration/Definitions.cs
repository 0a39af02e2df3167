/*
 * String constants: the XML namespace URI used for change sets and two content-type strings for
 * encrypted key material.
 */
using DORLERIA.Interfaces;
using DORLERIA.Changes;
using Common;

namespace DORLERIA.Configuration
{
	public static class Definitions
	{
		public const string ChangeSetNamespaceURI = "quasadex:dorleria";
		public const string EncryptedChainKeyContentType = "x-quasadex/key-icyve43t";
		public const string EncryptedSignatureKey = "x-quasadex/key-ipgtchui";
	}
}
