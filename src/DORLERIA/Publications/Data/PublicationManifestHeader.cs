/*
 * Collects the header fields of a publication manifest; ContentIndex is read through from the
 * attached record.
 */
#region Using directives

using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public sealed class PublicationManifestHeader
{
	public string URI;

	public string ContentType;

	/// <summary>
	/// Returns null when no Record is attached, instead of throwing.
	/// </summary>
	public string ContentIndex { get { return Record?.ContentIndex; } }

	public string Nonce;

	public List<string> Keywords;

	public byte[] EncodedLocator;

	public byte[] PublicationKey;

	public PublicationRecord Record;

	public byte[] ContentKey;

	public System.DateTime PublicationTime;

	public List<PublicationSignature> Signatures;

	public object Protection;

	public List<string> SourceRepositories;

	/// <summary>
	/// MemberwiseClone is shallow, so the clone shares the same lists, byte arrays and record;
	/// adding to Keywords on one copy changes the other.
	/// </summary>
	public PublicationManifestHeader Clone()
	{
		return (PublicationManifestHeader)MemberwiseClone();
	}
}
